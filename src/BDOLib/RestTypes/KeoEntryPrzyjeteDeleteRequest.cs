/*
 * Request body naming the collected entry to delete.
 */
namespace BDOLib.RestTypes
{
	public class KeoEntryPrzyjeteDeleteRequest
	{
		public string KeoCollectedId
		{
			get;
			set;
		}
	}
}
