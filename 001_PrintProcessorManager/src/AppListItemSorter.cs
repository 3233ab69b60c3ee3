#region

using System;
using System.Collections;
using System.Windows.Forms;

#endregion

namespace PrintProcessorManager
{
	/// <summary>
	/// Orders the main window's list by the text of one column. Texts that are both whole numbers
	/// (the pages column) are compared as numbers, so 10 comes after 9.
	/// </summary>
	public class AppListItemSorter : IComparer
	{
		private int sortColumn = 0;
		private SortOrder order = SortOrder.Ascending;

		public int SortColumn
		{
			get { return sortColumn; }
			set { sortColumn = value; }
		}

		public SortOrder Order
		{
			get { return order; }
			set { order = value; }
		}

		public int Compare(object x, object y)
		{
			if (order == SortOrder.None)
			{
				return 0;
			}
			string textX = columnText((ListViewItem) x);
			string textY = columnText((ListViewItem) y);

			int result;
			int numberX, numberY;
			if (int.TryParse(textX, out numberX) && int.TryParse(textY, out numberY))
			{
				result = numberX.CompareTo(numberY);
			}
			else
			{
				result = string.Compare(textX, textY, StringComparison.CurrentCultureIgnoreCase);
			}
			return order == SortOrder.Descending ? -result : result;
		}

		private string columnText(ListViewItem item)
		{
			return sortColumn < item.SubItems.Count ? item.SubItems[sortColumn].Text : "";
		}
	}
}
