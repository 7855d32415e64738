/*
 * Holds input values with no logic of its own: client credentials, address parts, carrier and
 * recipient tax numbers, waste and transport details, a file type and an id.
 */
using BDOLib.Lib;

namespace BDOService
{
    class NewKpoInputData
    {
        public string clientId { get; set; }

        public string clientSecret { get; set; }

        public string province { get; set; }

        public string district { get; set; }

        public string commune { get; set; }

        public string locality { get; set; }

        public string street { get; set; }

        public string buildingNumber { get; set; }

        public string localNumber { get; set; }

        public string przewoznikNip { get; set; }

        public string odbiorcaNip { get; set; }

        public string wasteCode { get; set; }

        public string wasteProcessCode { get; set; }

        public string carNumber { get; set; }

        /// <summary>
        /// The mass is the only numeric value here; the other fields are text.
        /// </summary>
        public double wasteMass { get; set; }

        /// <summary>
        /// The planned time is kept as text, so its format is not checked here.
        /// </summary>
        public string plannedTransportTime { get; set; }

        public string info { get; set; }
        public BdoFileType fileType { get; set; }

        public string kpoId { get; set; }
    }
}
