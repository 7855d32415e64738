/*
 * Response body for a card's forwarded entries: the card, one page of entries, and the
 * CountryWasteMass and AbroadWasteMass totals.
 */
namespace BDOLib.RestTypes
{
	public class ForwardedEntryResp
	{
		public KeoDto KeoDto
		{
			get;
			set;
		}
		public ForwardedForwardedKeos ForwardedForwardedKeos
		{
			get;
			set;
		}
		public int CountryWasteMass
		{
			get;
			set;
		}
		public int AbroadWasteMass
		{
			get;
			set;
		}
	}
}
