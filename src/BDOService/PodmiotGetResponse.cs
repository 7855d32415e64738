/*
 * Holds one company record with identifiers, name, country and address fields.
 * SaveTxtFileForJsonRequest writes each of its twelve fields as a name line followed by a value
 * line.
 */
namespace BDOService
{
    public class PodmiotGetResponse
    {
        public string companyId { get; set; }
        public string registrationNumber { get; set; }
        public string name { get; set; }
        public string nip { get; set; }
        public string nipEu { get; set; }
        public string pesel { get; set; }
        public string country { get; set; }
        public string address { get; set; }
        public string buildingNumber { get; set; }
        public string localNumber { get; set; }
        public string postalCode { get; set; }
        public string teryt { get; set; }
    }
}
