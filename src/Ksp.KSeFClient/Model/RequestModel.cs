/*
 * An XML request Body with a User element followed by one Firma element per company.
 */
using System.Xml.Serialization;

namespace Ksp.KSeFClient.Model
{
    [XmlRoot("Body")]
    public class RequestModel
    {
        [XmlElement("User")]
        public required User User { get; init; }

        [XmlElement("Firma")]
        public required List<Company> Companies { get; init; } = [];
    }
}
