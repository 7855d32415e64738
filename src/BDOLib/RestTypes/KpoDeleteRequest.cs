/*
 * Request body naming the KPO card to delete.
 */
namespace BDOLib.RestTypes
{
	internal class KPODeleteRequest
	{
		public string kpoId
		{
			get;
			set;
		}
	}
}
