/*
 * One page of KEO search results with its paging data. Unlike the other page types here, its
 * members use lower camel case.
 */
namespace BDOLib.RestTypes
{
	using System.Collections.Generic;
	public class KEOSearchResponse
	{
		public int pageSize
		{
			get;
			set;
		}
		public int pageNumber
		{
			get;
			set;
		}
		public int totalPagesNumber
		{
			get;
			set;
		}
		public int totalResultNumber
		{
			get;
			set;
		}
		public bool hasPreviousPage
		{
			get;
			set;
		}
		public bool hasNextPage
		{
			get;
			set;
		}
		public List<KEOSearchItem> items
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Also serves as KeoVerifyOutput.Item, so a verify result returns the card in this shape.
	/// </summary>
	public class KEOSearchItem
	{
		public string keoId
		{
			get;
			set;
		}
		public int year
		{
			get;
			set;
		}
		public string cardNumber
		{
			get;
			set;
		}
		public string wasteCode
		{
			get;
			set;
		}
		public string createdByUser
		{
			get;
			set;
		}
		public bool canBeDeleted
		{
			get;
			set;
		}
		public bool wasteCodeExtended
		{
			get;
			set;
		}
		public string wasteCodeExtendedDescription
		{
			get;
			set;
		}
		public bool hazardousWasteReclassification
		{
			get;
			set;
		}
		public string hazardousWasteReclassificationDescription
		{
			get;
			set;
		}
	}
}
