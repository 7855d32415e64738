/*
 * Plain property holders for data exchanged with a REST service, with no behavior of their own.
 * KeoAddEntryPrzyjeteRequest and KeoAddEntryPrzyjeteResponse describe one collected entry.
 * CollectedEntryResp bundles a paged CollectedKeos list of Item records with a collectedSum and a
 * KeoDto record.
 */
using System.Collections.Generic;

namespace BDOLib.RestTypes
{
    public class KeoAddEntryPrzyjeteRequest
    {
        public string KeoId { get; set; }
        public string KpoId { get; set; }
        public string CollectedDate { get; set; }
        /// <summary>
        /// The request carries the mass as float, while the response carries it as decimal and Item
        /// as double, so the same mass can show small rounding differences between these types.
        /// </summary>
        public float CollectedMass { get; set; }
        public string CollectionWay { get; set; }
    }


    public class KeoAddEntryPrzyjeteResponse
    {
        public string KeoCollectedId { get; set; }
        public string KeoId { get; set; }
        public string KpoId { get; set; }
        public string CollectedDate { get; set; }
        public decimal CollectedMass { get; set; }
        public string CollectionWay { get; set; }
        /// <summary>
        /// Msg and Status are filled only on the response side and report the outcome of the add.
        /// </summary>
        public string Msg { get; set; }
        public bool Status { get; set; }
    }


    public class CollectedKeos
    {
        public bool hasNextPage { get; set; }
        public bool hasPreviousPage { get; set; }
        /// <summary>
        /// items holds a single page; the counters and flags beside it describe where that page
        /// sits in the full result.
        /// </summary>
        public List<Item> items { get; set; }
        public int pageNumber { get; set; }
        public int pageSize { get; set; }
        public int totalPagesNumber { get; set; }
        public int totalResultNumber { get; set; }
    }

    public class Item
    {
        public string collectedDate { get; set; }
        public double collectedMass { get; set; }
        public string collectionWay { get; set; }
        public string createdByUser { get; set; }
        /// <summary>
        /// These three members are typed object, so they take whatever JSON value arrives,
        /// including null, without a fixed shape.
        /// </summary>
        public object installationName { get; set; }
        public string keoCollectedId { get; set; }
        public object kpoCardNumber { get; set; }
        public object kpokCardNumber { get; set; }
    }

    public class KeoDto
    {
        public bool canBeDeleted { get; set; }
        public string cardNumber { get; set; }
        public string createdByUserId { get; set; }
        public bool hazardousWasteReclassification { get; set; }
        public string hazardousWasteReclassificationDescription { get; set; }
        public bool isNeutralization { get; set; }
        public bool isSalvage { get; set; }
        public bool isWasteCollecting { get; set; }
        public bool isWasteGenerating { get; set; }
        public string keoId { get; set; }
        public bool wasteCodeExtended { get; set; }
        public object wasteCodeExtendedDescription { get; set; }
        public int wasteCodeId { get; set; }
        public double wasteMass { get; set; }
        public int year { get; set; }
    }

    public class CollectedEntryResp
    {
        public CollectedKeos collectedKeos { get; set; }
        public double collectedSum { get; set; }
        public KeoDto keoDto { get; set; }
    }
}
