/*
 * Request body for creating a KEO card: a waste code id, four activity flags, and the mass as a
 * double. Optional extended-code and hazardous-reclassification flags come with their
 * descriptions, along with an installation name. KEOUpdateRequest inherits all of these fields.
 */
namespace BDOLib.RestTypes
{
	public class KEOCreateInput
	{
		public int WasteCodeId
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
		public double WasteMass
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
		public string InstallationName
		{
			get;
			set;
		}
	}
}
