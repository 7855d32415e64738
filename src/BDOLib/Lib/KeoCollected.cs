/*
 * Two shapes for a collected entry on a KEO card, the insert form and the update form. The update
 * form adds KeoCollectedId to pick the entry being changed. Mass is a decimal here.
 */
namespace BDOLib.Lib
{
	public class KeoCollectedInsert
	{
		public string CollectedDate { get; set; }
		public decimal CollectedMass { get; set; }
		public string CollectionWay { get; set; }
		public string KeoId { get; set; }
		public string KpoId { get; set; }
	}
	public class KeoCollectedUpdate
	{
		public string KeoCollectedId { get; set; }
		public string CollectedDate { get; set; }
		public decimal CollectedMass { get; set; }
		public string CollectionWay { get; set; }
		public string KeoId { get; set; }
		public string KpoId { get; set; }
	}
}
