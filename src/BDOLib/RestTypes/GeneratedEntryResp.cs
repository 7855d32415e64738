/*
 * Response body for a card's generated entries: the card, one page of entries, and two mass sums.
 */
namespace BDOLib.RestTypes
{
	public class GeneratedEntryResp
	{
		public KeoDto KeoDto
		{
			get;
			set;
		}
		public GeneratedKeos GeneratedKeos
		{
			get;
			set;
		}
		public int WasteMassServicesSum
		{
			get;
			set;
		}
		public int WasteMassSum
		{
			get;
			set;
		}
	}
}
