/*
 * An XML Body that answers a download run, with the date and time taken from CurrentDate plus
 * optional remarks and error text.
 */
using System.Xml.Serialization;

namespace Ksp.KSeFClient.Model
{
    [XmlRoot("Body")]
    public class EndDownloadResponseModel
    {
        [XmlIgnore]
        public DateTime CurrentDate { get; set; }

        /// <summary>
        /// The getter formats CurrentDate and the setter ignores its input, so deserializing leaves
        /// CurrentDate at its default.
        /// </summary>
        [XmlElement("Data")]
        public string Date { get => CurrentDate.ToString("yyyy-MM-dd"); set { } }

        [XmlElement("Time")]
        public string Time { get => CurrentDate.ToString("HH:mm"); set { } }

        [XmlElement("Uwagi")]
        public string? Remarks { get; set; }

        [XmlElement("Err")]
        public string? ErrorMessage { get; set; }
    }
}
