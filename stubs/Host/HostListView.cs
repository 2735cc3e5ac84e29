// stand-in for the host platform: an open list form: its query on the head table, shown rows and selection
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Host
{
	public class HostListView : HostView, IListView
	{
		public HostListView(FormInfo info, ListOpenParameter openParameter, Context context, HostView parent)
			: base(info, openParameter, context, parent)
		{
		}

		/// <summary>A filter the opener gave (a list shown with a filter, or a lookup narrowed by BeforeF7Select).</summary>
		public string ExtraFilter { get; set; }

		public List<ListRow> Rows { get; } = new List<ListRow>();
		public ListSelectedRowCollection SelectedRowsInfo { get; private set; } = new ListSelectedRowCollection();
		public ListSelectedRow CurrentSelectedRowInfo { get { return SelectedRowsInfo.FirstOrDefault(); } }
		IListModel IListView.Model { get { return HostModel; } }

		private IEnumerable<AbstractListPlugIn> ListPlugIns
		{
			get { return PlugIns.OfType<AbstractListPlugIn>().ToArray(); }
		}

		internal override void OpenEvents()
		{
			Raise(p => p.OnInitialize(new InitializeEventArgs(OpenParameter)));
			Raise(p => p.BeforeBindData(EventArgs.Empty));
			TreeLoadDataArgs treeArgs = new TreeLoadDataArgs();
			foreach (AbstractListPlugIn plugIn in ListPlugIns) plugIn.TreeLoadData(treeArgs);
			Query();
			Raise(p => p.AfterBindData(EventArgs.Empty));
		}

		public override void Refresh()
		{
			Query();
		}

		/// <summary>Runs the list query with the plug-ins' filter and order and shows the rows.</summary>
		public void Query()
		{
			FilterArgs e = new FilterArgs(string.Empty, string.Empty);
			foreach (AbstractListPlugIn plugIn in ListPlugIns) plugIn.PrepareFilterParameter(e);
			string table = FormSupport.HeadTable(BusinessInfo);
			Rows.Clear();
			if (string.IsNullOrEmpty(table))
			{
				HostOutput.Write("rows: 0");
				return;
			}
			List<string> filters = new List<string>();
			if (!string.IsNullOrWhiteSpace(e.FilterString)) filters.Add(e.FilterString);
			if (!string.IsNullOrWhiteSpace(ExtraFilter)) filters.Add(ExtraFilter);
			string treeFilter = HostModel.TreeViewFilterParameter.FilterString;
			if (!string.IsNullOrWhiteSpace(treeFilter)) filters.Add(treeFilter);
			string pk = FormSupport.PkColumn(BusinessInfo);
			string sql = "SELECT * FROM " + table
				+ (filters.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", filters.Select(f => "(" + f + ")")))
				+ " ORDER BY " + (string.IsNullOrWhiteSpace(e.SortString) ? pk : e.SortString);
			List<Field> shown = FormSupport.ShownFields(BusinessInfo);
			foreach (Dictionary<string, object> record in HostDatabase.Query(sql))
			{
				DynamicObject obj = new DynamicObject(null);
				foreach (KeyValuePair<string, object> column in record) obj[column.Key] = column.Value;
				foreach (Field field in shown) obj[field.Key] = record.ContainsKey(field.FieldName) ? record[field.FieldName] : null;
				Rows.Add(new ListRow(obj, Convert.ToString(record.ContainsKey(pk) ? record[pk] : null, CultureInfo.InvariantCulture)));
			}
			SelectedRowsInfo = new ListSelectedRowCollection(SelectedRowsInfo.Where(s => Rows.Any(r => r.PkId == s.PrimaryKeyValue)));
			HostOutput.Write("rows: " + Rows.Count);
			foreach (ListRow row in Rows)
			{
				List<string> cells = new List<string>();
				foreach (Field field in shown)
				{
					object value = row[field.Key];
					FormatCellValueArgs args = new FormatCellValueArgs(new ListHeader(field.Key, field.FieldName), row, value);
					args.FormateValue = value == null ? string.Empty : FormatValue(value);
					foreach (AbstractListPlugIn plugIn in ListPlugIns) plugIn.FormatCellValue(args);
					cells.Add(field.Key + "=" + args.FormateValue);
				}
				HostOutput.Write("row " + row.PkId + ": " + string.Join("; ", cells));
			}
		}

		/// <summary>The user selects the rows with these keys (the first has the focus).</summary>
		public void Select(IEnumerable<string> pks)
		{
			ListSelectedRowCollection selected = new ListSelectedRowCollection();
			foreach (string pk in pks)
			{
				int index = Rows.FindIndex(r => r.PkId == pk);
				ListSelectedRow row = new ListSelectedRow(pk, null, index, FormId);
				if (index >= 0)
				{
					row.DataRow = Rows[index];
					Field billNo = BusinessInfo.GetBillNoField();
					if (billNo != null) row.BillNo = Convert.ToString(Rows[index][billNo.Key], CultureInfo.InvariantCulture);
				}
				selected.Add(row);
			}
			SelectedRowsInfo = selected;
			HostOutput.Write("selected: " + selected.Count);
		}

		public void RowDoubleClick()
		{
			ListRowDoubleClickArgs e = new ListRowDoubleClickArgs();
			foreach (AbstractListPlugIn plugIn in ListPlugIns) plugIn.ListRowDoubleClick(e);
		}

		internal override object[] OperationIds()
		{
			return SelectedRowsInfo.Select(r => (object)r.PrimaryKeyValue).ToArray();
		}
	}
}
