// stand-in for the host platform: Kingdee.BOS.Core.List.PlugIn.Args
using System;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.List.PlugIn.Args
{
    /// <summary>The list query's filter and order, as plug-ins prepare them before the query runs.</summary>
    public class FilterArgs : EventArgs
    {
        public FilterArgs(string filterString, string sortString)
        {
            FilterString = filterString;
            SortString = sortString;
        }

        /// <summary>The SQL condition of the list query; blank for none.</summary>
        public string FilterString { get; set; } = string.Empty;
        /// <summary>The order of the list query (SQL order-by items); blank for none.</summary>
        public string SortString { get; set; } = string.Empty;

        /// <summary>Adds a condition to <see cref="FilterString"/> with AND.</summary>
        public void AppendQueryFilter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return;
            }
            FilterString = string.IsNullOrWhiteSpace(FilterString)
                ? filter.Trim()
                : "(" + FilterString.Trim() + ") AND (" + filter.Trim() + ")";
        }

        /// <summary>Adds order-by items after those of <see cref="SortString"/>.</summary>
        public void AppendQueryOrderby(string orderBy)
        {
            if (string.IsNullOrWhiteSpace(orderBy))
            {
                return;
            }
            SortString = string.IsNullOrWhiteSpace(SortString)
                ? orderBy.Trim()
                : SortString.Trim() + "," + orderBy.Trim();
        }
    }

    /// <summary>One shown cell of a list: its column, row and value, and the text to show instead.</summary>
    public class FormatCellValueArgs : EventArgs
    {
        public FormatCellValueArgs(ListHeader header, DynamicObjectDataRow dataRow, object value)
        {
            Header = header;
            DataRow = dataRow;
            Value = value;
            FormateValue = value == null ? null : value.ToString();
        }

        public ListHeader Header { get; set; }
        /// <summary>The row of the cell (a <see cref="ListRow"/> in a list).</summary>
        public DynamicObjectDataRow DataRow { get; set; }
        public object Value { get; set; }
        /// <summary>The text the cell shows.</summary>
        public string FormateValue { get; set; }
    }

    /// <summary>A double click on a list row; cancel to stop the list opening the row.</summary>
    public class ListRowDoubleClickArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }
}
