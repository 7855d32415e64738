/*
 * Waste code list result. Each element carries an id, creation date, code, description, dangerous
 * and deleted flags, a level and an optional parentId.
 */
namespace BDOLib.RestTypes
{
	using System.Collections.Generic;

	public class WasteCodeListResult
	{
		public List<WasteCodeListElement> WasteCodeList { get; set; }
	}
	public class WasteCodeListElement
	{
		public int wasteCodeId { get; set; }
		public string dateCreated { get; set; }
		public string code { get; set; }
		public string description { get; set; }
		public bool isDangerous { get; set; }
		public bool deleted { get; set; }
		public int level { get; set; }
		public int? parentId { get; set; }
	}
}
