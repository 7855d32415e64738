/*
 * Collects the results of one KEO request into a single object, with one list per operation. Each
 * entry carries the id it concerns, a Status flag and a Msg. The object also holds lookups for
 * companies, sites (EUP) and waste codes, with a top-level Msg for the request as a whole. Callers
 * fill only the lists that match the action they ran.
 */
using System.Collections.Generic;

namespace BDOLib.OutputTypes
{
    public class KEOJsonOutput
    {
        /// <summary>
        /// All lists start empty except EupList and WasteCodeList, so results can be added without
        /// null checks. Those two stay null until they are assigned.
        /// </summary>
        public KEOJsonOutput()
        {
            NewKeo = new List<NewKeoOutput>();
            DeleteKeo = new List<DeleteKeoOutput>();
            UpdateKeo = new List<UpdateKeoOutput>();
            VerifyKeo = new List<KeoVerifyOutput>();
            AddEntryPrzyjete = new List<BDOLib.RestTypes.KeoAddEntryPrzyjeteResponse>();
            DeleteKeoEntryPrzyjete = new List<DeleteEntryPrzyjeteOutput>();
            Companies = new List<BDOService.PodmiotGetResponse>();
            EupListByCompanyId = new List<BDOService.UpsByCompanyIdResponse>();
        }
        public List<NewKeoOutput> NewKeo { get; set; }
        public List<BDOService.EupItem> EupList { get; set; }
        public List<BDOService.UpsByCompanyIdResponse> EupListByCompanyId { get; set; }
        public List<BDOLib.RestTypes.WasteCodeListElement> WasteCodeList { get; set; }
        public string Msg { get; set; }
        public List<DeleteKeoOutput> DeleteKeo { get; set; }
        public List<UpdateKeoOutput> UpdateKeo { get; set; }
        public List<KeoVerifyOutput> VerifyKeo { get; set; }
        public List<BDOLib.RestTypes.KeoAddEntryPrzyjeteResponse> AddEntryPrzyjete { get; set; }
        public List<DeleteEntryPrzyjeteOutput> DeleteKeoEntryPrzyjete { get; set; }
        public List<BDOService.PodmiotGetResponse> Companies { get; set; }
    }

    public class NewKeoOutput
    {
        /// <summary>
        /// Pairs with the TmpId on an input NewKeo, so a result can be matched to the item that
        /// asked for it.
        /// </summary>
        public string TmpId { get; set; }
        public bool Status { get; set; }
        public string Msg { get; set; }
        public string KeoId { get; set; }
        public string CardNumber { get; set; }
    }

    public class DeleteKeoOutput
    {
        public string KeoId { get; set; }
        public string Msg { get; set; }
        public bool Status { get; set; }
    }

    public class UpdateKeoOutput
    {
        public string KeoId { get; set; }
        public string TmpId { get; set; }
        public string Msg { get; set; }
        public bool Status { get; set; }
    }

    public class KeoVerifyOutput
    {
        /// <summary>
        /// A KEO search item in the same shape a search returns, filled when verification finds the
        /// card.
        /// </summary>
        public BDOLib.RestTypes.KEOSearchItem Item { get; set; }
    	public bool Status { get; set; }
        public string Msg { get; set; }
    }

    public class DeleteEntryPrzyjeteOutput
    {
        public string KeoCollectedId { get; set; }
        public bool Status { get; set; }
        public string Msg { get; set; }
    }
}
