/*
 * One excavated entry: its id, the excavated mass as a whole number, the creating user, the date,
 * and the installation name.
 */
namespace BDOLib.RestTypes
{
	using System;
	public class ItemExcavated
	{
		public string KeoExcavatedId
		{
			get;
			set;
		}
		public int WasteMassExcavated
		{
			get;
			set;
		}
		public string CreatedByUser
		{
			get;
			set;
		}
		public DateTime ExcavatedDate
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
