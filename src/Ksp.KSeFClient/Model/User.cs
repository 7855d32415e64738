/*
 * An XML user entry with Id, Klucz, Crt and Serwer elements. Password is marked XmlIgnore, so it
 * is never written to or read from the XML.
 */
using System.Xml.Serialization;

namespace Ksp.KSeFClient.Model
{
    public class User
    {
        [XmlElement("Id")]
        public required string Id { get; init; }

        [XmlElement("Klucz")]
        public required string Key { get; init; }

        [XmlIgnore]
        public string? Password { get; set; }

        [XmlElement("Crt")]
        public required string Certificate { get; init; }

        [XmlElement("Serwer")]
        public required string Environment { get; init; }
    }
}
