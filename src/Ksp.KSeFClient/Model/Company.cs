using System.Xml.Serialization;

namespace Ksp.KSeFClient.Model
{
    public class Company
    {
        [XmlElement("Nip")]
        public required string TaxId { get; init; }

        /// <summary>
        /// Required int, so a missing element deserializes as zero rather than failing.
        /// </summary>
        [XmlElement("Nrf")]
        public required int Nrf { get; init; }

        [XmlElement("Akcja")]
        public required string Action { get; init; }

        /// <summary>
        /// Optional; when null the element is omitted and no lower date bound is sent.
        /// </summary>
        [XmlElement("od_daty")]
        public DateTime? DateFrom { get; init; }

        [XmlElement("do_daty")]
        public DateTime? DateTo { get; init; }

        /// <summary>
        /// Null omits the element, which is distinct from an explicit false.
        /// </summary>
        [XmlElement("offline")]
        public bool? Offline { get; init; }

        /// <summary>
        /// Drogi dostępu do katalogu dla plików xml
        /// </summary>
        [XmlElement("path_xml")]
        public required string PathXml { get; init; }

        /// <summary>
        /// Drogi dostępu do katalogu dla plików log
        /// </summary>
        [XmlElement("path_log")]
        public required string PathLog { get; init; }
    }
}
