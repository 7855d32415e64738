/*
 * Card returned after a create call. It gives the new KeoId and CardNumber, the creating user id
 * and the year, and echoes the waste code id, activity flags, mass, extended-code and
 * reclassification fields from the request. CanBeDeleted reports whether the card may be deleted.
 */
namespace BDOLib.RestTypes
{
	public class KEOCreateOutput
	{
		public string KeoId
		{
			get;
			set;
		}
		public int WasteCodeId
		{
			get;
			set;
		}
		public string CardNumber
		{
			get;
			set;
		}
		public string CreatedByUserId
		{
			get;
			set;
		}
		public bool IsWasteGenerating
		{
			get;
			set;
		}
		public bool IsWasteCollecting
		{
			get;
			set;
		}
		public bool IsSalvage
		{
			get;
			set;
		}
		public bool IsNeutralization
		{
			get;
			set;
		}
		public int Year
		{
			get;
			set;
		}
		public double WasteMass
		{
			get;
			set;
		}
		public bool CanBeDeleted
		{
			get;
			set;
		}
		public bool WasteCodeExtended
		{
			get;
			set;
		}
		public string WasteCodeExtendedDescription
		{
			get;
			set;
		}
		public bool HazardousWasteReclassification
		{
			get;
			set;
		}
		public string HazardousWasteReclassificationDescription
		{
			get;
			set;
		}
	}
}
