/*
 * Response body for a card's excavated entries: the card, one page of entries, and their mass sum.
 */
namespace BDOLib.RestTypes
{
	public class ExcavatedEntryResp
	{
		public KeoDto KeoDto
		{
			get;
			set;
		}
		public ExcavatedKeos ExcavatedKeos
		{
			get;
			set;
		}
		public int WasteMassExcavatedSum
		{
			get;
			set;
		}
	}
}
