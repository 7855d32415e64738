/*
 * One forwarded entry: its id, the collection and transport dates, a whole-number mass, the KPO
 * and KPOK card numbers, the transfer way, and the creating user.
 */
namespace BDOLib.RestTypes
{
	using System;
	public class ItemForwarded
	{
		public string KeoForwardedId
		{
			get;
			set;
		}
		public DateTime WasteCollectionDate
		{
			get;
			set;
		}
		public int WasteMass
		{
			get;
			set;
		}
		public string CardNumberKpo
		{
			get;
			set;
		}
		public string CardNumberKpok
		{
			get;
			set;
		}
		public string TransferWay
		{
			get;
			set;
		}
		public DateTime TransportDate
		{
			get;
			set;
		}
		public string CreatedByUser
		{
			get;
			set;
		}
	}
}
