using Ksp.KSeFClient.Model;
using System.Xml.Serialization;

namespace Ksp.KSeFClient.Utils
{
    public static class Common
    {
        /// <summary>
        /// Reads the request file as a RequestModel; null when it can't be read as one.
        /// </summary>
        public static RequestModel? GetRequestModel(string path)
        {
            try
            {
                using var stream = File.OpenRead(path);
                return (RequestModel?)new XmlSerializer(typeof(RequestModel)).Deserialize(stream);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
