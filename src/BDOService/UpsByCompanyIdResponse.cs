/*
 * Holds one record of a by-company listing. Its nine fields match the nine name/value pairs
 * written for each EupListByCompanyId item.
 */
namespace BDOService
{
    public class UpsByCompanyIdResponse
    {
        public string eupId { get; set; }
        public string companyId { get; set; }
        public string registrationNumber { get; set; }
        public string name { get; set; }
        public string address { get; set; }
        public string buildingNumber { get; set; }
        public string localNumber { get; set; }
        public string postalCode { get; set; }
        public string teryt { get; set; }
    }
}
