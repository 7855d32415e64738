/*
 * Edit body for an accepted entry: the add request's fields plus KeoCollectedId naming the entry.
 */
namespace BDOLib.RestTypes
{
	internal class KeoEditEntryPrzyjeteRequest : KeoAddEntryPrzyjeteRequest
	{
		public string KeoCollectedId
		{
			get;
			set;
		}
	}
}
