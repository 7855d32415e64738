/*
 * An XML Body that answers a send run. It holds the date and time from CurrentDate, remarks, and
 * one entry per file with its name, optional OK status, error text and KSeF number.
 */
using System.Xml.Serialization;

namespace Ksp.KSeFClient.Model
{
    [XmlRoot("Body")]
    public class EndSendResponseModel
    {
        [XmlIgnore]
        public DateTime CurrentDate { get; set; }

        [XmlElement("Data")]
        public string Date { get => CurrentDate.ToString("yyyy-MM-dd"); set { } }

        [XmlElement("Time")]
        public string Time { get => CurrentDate.ToString("HH:mm"); set { } }

        [XmlElement("Uwagi")]
        public string? Remarks { get; set; }

        /// <summary>
        /// XmlElement on a list writes each item as a repeated Plik element directly under Body,
        /// with no wrapping element.
        /// </summary>
        [XmlElement("Plik")]
        public List<FileInfo> Files { get; set; }
    }

    public class FileInfo
    {
        [XmlElement("Nazwa")]
        public required string Name { get; set; }

        [XmlElement("OK")]
        public int? Status { get; set; } = null;

        [XmlElement("Err")]
        public string? ErrorMessage { get; set; }

        [XmlElement("NrKsef")]
        public string? KsefNumber { get; set; }
    }
}
