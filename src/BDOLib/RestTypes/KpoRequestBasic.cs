/*
 * Shared, non-instantiable base for KPO request bodies. It holds the carrier and receiver company
 * ids, the receiver's site, the waste code, the vehicle, the mass as a double, the planned
 * transport time and the process id. It also holds certificate and box numbers, extra info, and
 * the extended-code and reclassification fields. Names are in lower camel case.
 */
namespace BDOLib.RestTypes
{
	internal abstract class KPORequestBasic
	{
		public string carrierCompanyId
		{
			get;
			set;
		}
		public string receiverCompanyId
		{
			get;
			set;
		}
		public string receiverEupId
		{
			get;
			set;
		}
		public int wasteCodeId
		{
			get;
			set;
		}
		public string vehicleRegNumber
		{
			get;
			set;
		}
		public double wasteMass
		{
			get;
			set;
		}
		public string plannedTransportTime
		{
			get;
			set;
		}
		public string wasteProcessId
		{
			get;
			set;
		}
		public string certificateNumberAndBoxNumbers
		{
			get;
			set;
		}
		public string additionalInfo
		{
			get;
			set;
		}
		public bool wasteCodeExtended
		{
			get;
			set;
		}
		public string wasteCodeExtendedDescription
		{
			get;
			set;
		}
		public bool hazardousWasteReclassification
		{
			get;
			set;
		}
		public string hazardousWasteReclassificationDescription
		{
			get;
			set;
		}
	}
}
