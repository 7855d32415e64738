/*
 * Response body for a card's treated entries. TreatedEntryResp wraps the card, a TreatedKeos page
 * of ItemTreated rows and per-kind mass sums. Each row records the treated mass, the process code
 * and name, and flags for its recovery or neutralization kind. It also records the PCB content,
 * the creator, dates, the installation, LossOfWasteStatus and a type.
 */
namespace BDOLib.RestTypes
{
	using System;
	using System.Collections.Generic;
	public class ItemTreated
	{
		public string KeoTreatedId
		{
			get;
			set;
		}
		public int TreatedWasteMass
		{
			get;
			set;
		}
		public string WasteProcess
		{
			get;
			set;
		}
		public string WasteProcessName
		{
			get;
			set;
		}
		/// <summary>
		/// These four flags and IsNeutralization below match, one for one, the five sums on
		/// TreatedEntryResp.
		/// </summary>
		public bool IsRecycle
		{
			get;
			set;
		}
		public bool IsFillingUpDisadvantagedAreas
		{
			get;
			set;
		}
		public bool IsPreparationForReUse
		{
			get;
			set;
		}
		public bool IsAnotherRecoveryProcess
		{
			get;
			set;
		}
		public bool IsNeutralization
		{
			get;
			set;
		}
		public int PcbContent
		{
			get;
			set;
		}
		public string CreatedByUser
		{
			get;
			set;
		}
		public DateTime CreatedAt
		{
			get;
			set;
		}
		public DateTime WasteRecycleTime
		{
			get;
			set;
		}
		public string InstallationName
		{
			get;
			set;
		}
		public bool LossOfWasteStatus
		{
			get;
			set;
		}
		public int MassInTonnes
		{
			get;
			set;
		}
		public string Type
		{
			get;
			set;
		}
	}

	public class TreatedEntryResp
	{
		public KeoDto KeoDto
		{
			get;
			set;
		}
		public TreatedKeos TreatedKeos
		{
			get;
			set;
		}
		/// <summary>
		/// One sum per kind flag on ItemTreated: recycle, preparation for re-use, filling up
		/// disadvantaged areas, another recovery process, and neutralization.
		/// </summary>
		public int RecycleSum
		{
			get;
			set;
		}
		public int PreparationForReUseSum
		{
			get;
			set;
		}
		public int FillingUpDisadvantagedAreasSum
		{
			get;
			set;
		}
		public int AnotherRecoveryProcessSum
		{
			get;
			set;
		}
		public int NeutralizationSum
		{
			get;
			set;
		}
	}

	public class TreatedKeos
	{
		public List<ItemTreated> Items
		{
			get;
			set;
		}
		public int PageSize
		{
			get;
			set;
		}
		public int PageNumber
		{
			get;
			set;
		}
		public int TotalPagesNumber
		{
			get;
			set;
		}
		public int TotalResultNumber
		{
			get;
			set;
		}
		public bool HasPreviousPage
		{
			get;
			set;
		}
		public bool HasNextPage
		{
			get;
			set;
		}
	}
}
