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
            string userColumn = (string)Info.Json["userColumn"];
            if (!string.IsNullOrWhiteSpace(userColumn)) filters.Add(HostOrm.Quote(userColumn) + " = @currentUser");
            string pk = FormSupport.PkColumn(BusinessInfo);
            string sql = "SELECT * FROM " + HostOrm.ListSource(BusinessInfo, string.Join(" ", filters))
                + (filters.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", filters.Select(f => "(" + f + ")")))
                + " ORDER BY " + (string.IsNullOrWhiteSpace(e.SortString) ? pk : RefPaths(e.SortString, table));
            List<Field> shown = FormSupport.ShownFields(BusinessInfo);
            // a row's type has the shown fields' own properties; blank text reads as empty, as the ORM reads it
            Orm.Metadata.DataEntity.DynamicObjectType rowType = new Orm.Metadata.DataEntity.DynamicObjectType(FormId);
            foreach (Field field in shown) if (!rowType.Properties.Contains(field.DynamicProperty.Name)) rowType.Properties.Add(field.DynamicProperty);
            foreach (Dictionary<string, object> record in HostDatabase.Query(sql, new[] { new SqlParam("@currentUser", ServiceHelper.KDDbType.Int64, Context.UserId) }))
            {
                DynamicObject obj = new DynamicObject(rowType);
                foreach (KeyValuePair<string, object> column in record) obj[column.Key] = column.Value;
                foreach (Field field in shown) obj[field.Key] = !record.ContainsKey(field.FieldName) ? null : record[field.FieldName] is string text && text.Trim().Length == 0 ? "" : record[field.FieldName];
                foreach (BaseDataField field in shown.OfType<BaseDataField>().Where(f => f.Key.Contains("."))) obj[field.Key] = RefText(field, obj[field.Key]);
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

        /// <summary>"FKey.FProp" (a property of a base data field's referenced row) as a subquery on the lookup form's table.</summary>
        private string RefPaths(string sql, string table)
        {
            return System.Text.RegularExpressions.Regex.Replace(sql, @"\b(\w+)\.(\w+)\b", m =>
            {
                BaseDataField field = BusinessInfo.GetField(m.Groups[1].Value) as BaseDataField;
                Core.Metadata.FormMetadata meta = field == null || field.LookUpObject == null ? null : FormRegistry.GetMetadata(field.LookUpObject.FormId);
                Field refField = meta == null ? null : meta.BusinessInfo.GetField(m.Groups[2].Value);
                if (refField == null || string.IsNullOrEmpty(refField.FieldName)) return m.Value;
                return "(SELECT r." + refField.FieldName + " FROM " + FormSupport.HeadTable(meta.BusinessInfo) + " r WHERE r." + FormSupport.PkColumn(meta.BusinessInfo) + " = " + table + "." + field.FieldName + ")";
            });
        }

        /// <summary>The cell of a base data field keyed "FKey.FProp": that property of the referenced row, as text.</summary>
        private static string RefText(BaseDataField field, object id)
        {
            DynamicObject row = HostOrm.LoadReference(field, id);
            Field prop = row == null ? null : FormRegistry.GetMetadata(field.LookUpObject.FormId).BusinessInfo.GetField(field.Key.Substring(field.Key.IndexOf('.') + 1));
            return prop == null ? null : Convert.ToString(row[prop.PropertyName], CultureInfo.InvariantCulture);
        }

        /// <summary>The user selects the rows with these keys (the first has the focus).</summary>
        public void Select(IEnumerable<string> pks)
        {
            ListSelectedRowCollection selected = new ListSelectedRowCollection();
            foreach (string pk in pks)
            {
                int index = Rows.FindIndex(r => r.PkId == pk);
                if (index < 0) throw new InvalidOperationException("not a shown row: " + pk);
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
            // a lookup list returns the chosen rows to the form that opened it
            if (((ListOpenParameter)OpenParameter).IsLookUp && !Closed)
            {
                ReturnToParentWindow(SelectedRowsInfo);
                Close();
            }
        }

        internal override object[] OperationIds()
        {
            return SelectedRowsInfo.Select(r => (object)r.PrimaryKeyValue).ToArray();
        }
    }
}
