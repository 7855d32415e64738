/*
 * Request bodies for paged searches. KEOSearchRequest finds cards by Year, WasteCode and
 * CardNumber, and KEOEntrySearchRequest lists the entries of one card by KeoId. Both share the
 * same nested pagination shape of order plus page.
 */
namespace BDOLib.RestTypes
{
	using System;
	public class KEOSearchRequest
	{
		/// <summary>
		/// Defaults to ascending order with an empty column name and page index 0 of up to 1000
		/// items. A caller that sets only the filters gets that single page, so later results need
		/// Index raised.
		/// </summary>
		public KEOSearchRequest()
		{
			this.PaginationParameters = new PaginationParametersClass();
			this.PaginationParameters.Order = new OrderClass();
			this.PaginationParameters.Order.IsAscending = true;
			this.PaginationParameters.Order.OrderColumn = "";
			this.PaginationParameters.Page = new PageClass();
			this.PaginationParameters.Page.Index = 0;
			this.PaginationParameters.Page.Size = 1000;
		}
		public int Year
		{
			get;
			set;
		}
		public PaginationParametersClass PaginationParameters
		{
			get;
			set;
		}
		public string WasteCode
		{
			get;
			set;
		}
		public string CardNumber
		{
			get;
			set;
		}
	}

	public class KEOEntrySearchRequest
	{
		/// <summary>
		/// Same defaults as the card search, except the page holds up to 500 items.
		/// </summary>
		public KEOEntrySearchRequest()
		{
			this.PaginationParameters = new PaginationParametersClass();
			this.PaginationParameters.Order = new OrderClass();
			this.PaginationParameters.Order.IsAscending = true;
			this.PaginationParameters.Order.OrderColumn = "";
			this.PaginationParameters.Page = new PageClass();
			this.PaginationParameters.Page.Index = 0;
			this.PaginationParameters.Page.Size = 500;
		}
		public PaginationParametersClass PaginationParameters
		{
			get;
			set;
		}
		public string KeoId
		{
			get;
			set;
		}
	}
	public class PaginationParametersClass
	{
		public OrderClass Order
		{
			get;
			set;
		}
		public PageClass Page
		{
			get;
			set;
		}
	}
	public class OrderClass
	{
		public bool IsAscending
		{
			get;
			set;
		}
		public string OrderColumn
		{
			get;
			set;
		}
	}
	public class PageClass
	{
		public int Index
		{
			get;
			set;
		}
		public int Size
		{
			get;
			set;
		}
	}
}
