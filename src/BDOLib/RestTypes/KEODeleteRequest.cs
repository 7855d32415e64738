/*
 * Request body naming the KEO card to delete.
 */
namespace BDOLib.RestTypes
{
	public class KEODeleteRequest
	{
		public string KeoId
		{
			get;
			set;
		}
	}
}
