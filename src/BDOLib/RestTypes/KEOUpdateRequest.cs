/*
 * Update body: every create field plus the KeoId of the card to change.
 */
namespace BDOLib.RestTypes
{
	public class KEOUpdateRequest : KEOCreateInput
	{
		public string KeoId
		{
			get;
			set;
		}
	}
}
