/*
 * KPO update body: every base field plus the kpoId of the card to change.
 */
namespace BDOLib.RestTypes
{
	internal class KPOUpdateRequest : KPORequestBasic
	{
		public string kpoId
		{
			get;
			set;
		}
	}
}
