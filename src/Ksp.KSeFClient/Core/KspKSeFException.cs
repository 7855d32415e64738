/*
 * An application-specific exception that derives from ApplicationException and may carry a
 * message.
 */
namespace Ksp.KSeFClient.Core
{
    public class KspKSeFException : ApplicationException
    {
        public KspKSeFException()
        {
        }
        public KspKSeFException(string message)
           : base(message)
        {
        }
    }
}
