/*
 * One page of excavated entries with the paging data returned alongside it: page size and number,
 * total pages and results, and whether a previous or next page exists.
 */
namespace BDOLib.RestTypes
{
	using System.Collections.Generic;
	public class ExcavatedKeos
	{
		public List<ItemExcavated> Items
		{
			get;
			set;
		}
		public int PageSize
		{
			get;
			set;
		}
		public int PageNumber
		{
			get;
			set;
		}
		public int TotalPagesNumber
		{
			get;
			set;
		}
		public int TotalResultNumber
		{
			get;
			set;
		}
		public bool HasPreviousPage
		{
			get;
			set;
		}
		public bool HasNextPage
		{
			get;
			set;
		}
	}
}
