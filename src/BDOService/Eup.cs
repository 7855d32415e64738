/*
 * Plain data shapes for a paged listing. Each EupItem carries identifiers, a name, address parts,
 * an HTML form of the address and an active flag. EupResponse wraps one page of these items with
 * page size, page number and total counters.
 */
using System.Collections.Generic;

namespace BDOService
{
    public class EupItem
    {
        public string eupId { get; set; }
        public string companyId { get; set; }
        public string name { get; set; }
        public string identificationNumber { get; set; }
        public string province { get; set; }
        public string district { get; set; }
        public string commune { get; set; }
        public string locality { get; set; }
        public string street { get; set; }
        public string buildingNumber { get; set; }
        public string localNumber { get; set; }
        public string addressHtml { get; set; }
        public bool isActive { get; set; }
    }

    public class EupResponse
    {
        public int pageSize { get; set; }
        public int pageNumber { get; set; }
        public int totalPagesNumber { get; set; }
        public int totalResultNumber { get; set; }
        public bool hasPreviousPage { get; set; }
        public bool hasNextPage { get; set; }
        /// <summary>
        /// Holds only the current page; hasNextPage and hasPreviousPage tell whether further pages
        /// exist.
        /// </summary>
        public List<EupItem> items { get; set; }
    }
}
