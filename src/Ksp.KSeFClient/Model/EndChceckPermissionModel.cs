/*
 * An XML Body that reports a permission check. It renders the date and time from CurrentDate and
 * carries remarks, error text, and the WyslijFaktury and PobierzFaktury flags.
 */
using System.Xml.Serialization;

namespace Ksp.KSeFClient.Model
{
    [XmlRoot("Body")]
    public class EndChceckPermissionModel
    {
        [XmlIgnore]
        public DateTime CurrentDate { get; set; }

        /// <summary>
        /// Data and Time are derived from CurrentDate with the yyyy-MM-dd and HH:mm formats. Their
        /// empty setters exist because XmlSerializer writes only read/write properties, so values
        /// read from XML are discarded.
        /// </summary>
        [XmlElement("Data")]
        public string Date { get => CurrentDate.ToString("yyyy-MM-dd"); set { } }

        [XmlElement("Time")]
        public string Time { get => CurrentDate.ToString("HH:mm"); set { } }

        [XmlElement("Uwagi")]
        public  string? Remarks { get; set; }

        [XmlElement("Err")]
        public string? ErrorMessage { get; set; }

        [XmlElement("WyslijFaktury")]
        public bool SendInvoices { get; set; }


        [XmlElement("PobierzFaktury")]
        public bool ReadInvoices { get; set; }
    }
}
