/*
 * One generated entry: its id and installation name, masses with and without the installation, a
 * flag for waste from services, the creating user, and the manufacture date.
 */
namespace BDOLib.RestTypes
{
	using System;
	public class ItemGenerated
	{
		public string KeoGeneratedId
		{
			get;
			set;
		}
		public string InstallationName
		{
			get;
			set;
		}
		public int WasteMassInstallation
		{
			get;
			set;
		}
		public int WasteMassExcludingInstallation
		{
			get;
			set;
		}
		public bool WasteFromServices
		{
			get;
			set;
		}
		public string CreatedByUser
		{
			get;
			set;
		}
		public DateTime ManufactureDate
		{
			get;
			set;
		}
	}
}
