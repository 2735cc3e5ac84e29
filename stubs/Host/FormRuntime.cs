// stand-in for the host platform: opens forms, keeps the open ones and plays a user's actions on them
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Host
{
    /// <summary>An operation being run: the form operation the plug-ins read.</summary>
    public class HostFormOperation : IFormOperation
    {
        public HostFormOperation(FormOperation formOperation)
        {
            FormOperation = formOperation;
        }

        public FormOperation FormOperation { get; private set; }
    }

    public static class FormRuntime
    {
        private static readonly List<HostView> _views = new List<HostView>();

        /// <summary>The session of the next forms opened: user, language and client.</summary>
        public static long UserId { get; set; } = 100001;
        public static int Lcid { get; set; } = 2052;
        public static ClientType ClientType { get; set; } = ClientType.HTML;

        /// <summary>The services behind operations, by operation key (case-insensitive); an unknown one does nothing.</summary>
        public static readonly Dictionary<string, Func<HostView, object[], FormOperationResult>> OperationServices =
            new Dictionary<string, Func<HostView, object[], FormOperationResult>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Save", SaveService },
                { "Delete", DeleteService }
            };

        /// <summary>The form the user acts on: the last opened that is still open.</summary>
        public static HostView Current
        {
            get { return _views.LastOrDefault(v => !v.Closed && !_inTabs.ContainsKey(v)); }
        }

        /// <summary>Forms shown in a tab control of their parent (by its key): the parent stays the current form.</summary>
        private static readonly Dictionary<HostView, string> _inTabs = new Dictionary<HostView, string>();

        public static Context NewContext()
        {
            return new Context { UserId = UserId, UserLocale = new CultureInfo(Lcid), ClientType = ClientType };
        }

        /// <summary>Closes every form without events and forgets them (a new session).</summary>
        public static void Reset()
        {
            _views.Clear();
            _inTabs.Clear();
            UserId = 100001;
            Lcid = 2052;
            ClientType = ClientType.HTML;
        }

        public static HostView Open(string formId, IDictionary<string, string> customParams = null)
        {
            DynamicFormShowParameter parameter = new DynamicFormShowParameter { FormId = formId };
            if (customParams != null) foreach (KeyValuePair<string, string> item in customParams) parameter.CustomParams[item.Key] = item.Value;
            return OpenView(null, parameter, null, NewContext());
        }

        public static HostView Edit(string formId, string pk)
        {
            BillShowParameter parameter = new BillShowParameter { FormId = formId, PKey = pk, Status = OperationStatus.EDIT };
            return OpenView(null, parameter, null, NewContext());
        }

        internal static void ShowForm(HostView parent, DynamicFormShowParameter parameter, Action<FormResult> callback)
        {
            Dictionary<string, object> shown = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string> item in parameter.CustomParams) shown[item.Key] = item.Value;
            foreach (KeyValuePair<string, object> item in parameter.CustomComplexParams) shown[item.Key] = item.Value;
            BillShowParameter bill = parameter as BillShowParameter;
            if (bill != null && !string.IsNullOrEmpty(bill.PKey)) shown["pk"] = bill.PKey;
            ListShowParameter list = parameter as ListShowParameter;
            if (list != null && list.ListFilterParameter is ListRegularFilterParameter && !string.IsNullOrWhiteSpace(((ListRegularFilterParameter)list.ListFilterParameter).Filter))
            {
                shown["filter"] = ((ListRegularFilterParameter)list.ListFilterParameter).Filter.Trim();
            }
            HostOutput.Write("form shown: " + parameter.FormId + " {" + string.Join(", ", shown.Select(p => p.Key + "=" + HostView.FormatValue(p.Value))) + "}");
            if (FormRegistry.GetFormInfo(parameter.FormId) == null) return;
            HostView view = OpenView(parent, parameter, callback, parent.Context);
            string tab = parameter.OpenStyle.ShowType == ShowType.InContainer ? parameter.OpenStyle.TagetKey : null;
            if (string.IsNullOrEmpty(tab)) return;
            _inTabs[view] = tab;
            parent.GetControl<Core.DynamicForm.PlugIn.ControlModel.TabControl>(tab).SelectedIndex = _inTabs.Count(t => t.Key.Parent == parent && t.Value == tab && !t.Key.Closed) - 1;
        }

        private static HostView OpenView(HostView parent, DynamicFormShowParameter parameter, Action<FormResult> callback, Context context)
        {
            FormInfo info = FormRegistry.GetFormInfo(parameter.FormId);
            if (info == null) throw new InvalidOperationException("stand-in: no form file for " + parameter.FormId);
            // a list parameter opens the list of a bill form too
            DynamicFormOpenParameter open = info.Kind == "list" || parameter is ListShowParameter ? new ListOpenParameter(parameter.FormId, parameter.PageId) { Context = context, ListFormMetaData = info.Metadata } : new DynamicFormOpenParameter(parameter.FormId, parameter.PageId);
            open.ParentPageId = parent == null ? null : parent.PageId;
            open.FormMetaData = info.Metadata;
            open.SubSystemId = info.Metadata.SubSystemId;
            foreach (KeyValuePair<string, string> item in parameter.CustomParams) open.CustomParams[item.Key] = item.Value;
            foreach (KeyValuePair<string, object> item in parameter.CustomComplexParams) open.CustomComplexParams[item.Key] = item.Value;
            BillShowParameter bill = parameter as BillShowParameter;
            if (bill != null)
            {
                open.Status = bill.Status;
                open.PkValue = string.IsNullOrEmpty(bill.PKey) ? null : bill.PKey;
            }
            ListShowParameter list = parameter as ListShowParameter;
            ListOpenParameter listOpen = open as ListOpenParameter;
            if (list != null && listOpen != null) listOpen.IsLookUp = list.IsLookUp;
            HostView view = listOpen != null ? new HostListView(info, listOpen, context, parent) : new HostView(info, open, context, parent);
            if (list != null && view is HostListView) ((HostListView)view).ExtraFilter = (list.ListFilterParameter as ListRegularFilterParameter)?.Filter;
            view.SetCloseCallback(callback);
            _views.Add(view);
            HostOutput.Write("opened: " + parameter.FormId);
            view.AttachPlugIns();
            view.OpenEvents();
            return view;
        }

        public static HostView FindView(string pageId)
        {
            return _views.FirstOrDefault(v => v.PageId == pageId && !v.Closed);
        }

        public static Type FindType(string className)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(className);
                if (type != null) return type;
            }
            try
            {
                return Assembly.Load("BusinessFlowPlugIn").GetType(className);
            }
            catch (System.IO.FileNotFoundException)
            {
                return null;
            }
        }

        /// <summary>Runs an operation the host's way: BeforeDoOperation, the operation's service, AfterDoOperation.</summary>
        public static void RunOperation(HostView view, string key)
        {
            FormOperation operation = view.Info.Metadata.BusinessInfo.GetForm().GetOperation(key) ?? new FormOperation { Operation = key };
            object[] ids = view.OperationIds();
            BeforeDoOperationEventArgs before = new BeforeDoOperationEventArgs(new HostFormOperation(operation), ids);
            view.Raise(p => p.BeforeDoOperation(before));
            if (before.Cancel)
            {
                HostOutput.Write("operation cancelled: " + key);
                return;
            }
            Func<HostView, object[], FormOperationResult> service;
            FormOperationResult result = OperationServices.TryGetValue(operation.Operation ?? key, out service) ? service(view, before.Ids ?? ids) : FormSupport.SetColumns(view, key, before.Ids ?? ids);
            HostOutput.Write("operation: " + key + " [" + string.Join(", ", (before.Ids ?? ids).Select(HostView.FormatValue)) + "] " + (result.IsSuccess ? "done" : "failed"));
            foreach (ValidationErrorInfo error in before.Result.ValidationErrors) HostOutput.Write("validation: " + error.Title + " " + error.Message);
            view.Raise(p => p.AfterDoOperation(new AfterDoOperationEventArgs(operation, result, result.IsSuccess)));
            foreach (OperateResult line in result.OperateResult) HostOutput.Write("result: " + line.Name + " " + line.Message + " (" + (line.SuccessStatus ? "success" : "failure") + ")");
        }

        /// <summary>
        /// Writes the model's data object straight through the host ORM, clears DataChanged and
        /// always reports one success line. Unlike the platform's Save, it runs no validators and
        /// no operation service plug-ins.
        /// </summary>
        private static FormOperationResult SaveService(HostView view, object[] ids)
        {
            HostOrm.Save(view.BusinessInfo, view.HostModel.DataObject);
            view.HostModel.DataChanged = false;
            FormOperationResult result = new FormOperationResult();
            result.OperateResult.Add(new OperateResult { Name = view.FormId, Message = "saved", SuccessStatus = true });
            return result;
        }

        /// <summary>
        /// Deletes each key through the host ORM and then refreshes the view, returning a result
        /// with no result lines. Unlike the platform's Delete, it runs no validators and no
        /// operation service plug-ins.
        /// </summary>
        private static FormOperationResult DeleteService(HostView view, object[] ids)
        {
            foreach (object id in ids)
            {
                HostOrm.Delete(view.BusinessInfo, Convert.ToString(id, CultureInfo.InvariantCulture));
            }
            view.Refresh();
            return new FormOperationResult();
        }

        // ---- user actions on the current form ----

        private static HostView Need()
        {
            HostView view = Current;
            if (view == null) throw new InvalidOperationException("no form is open");
            return view;
        }

        public static void ButtonClick(string key)
        {
            HostView view = Need();
            if (view.Blocked(key)) return;
            ButtonClickEventArgs e = new ButtonClickEventArgs(key);
            view.Raise(p => p.ButtonClick(e));
            AfterAction(view);
        }

        public static void BarItemClick(string key)
        {
            HostView view = Need();
            if (!view.Info.BarItems.Concat(view.Info.EntryBarItems).Any(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase))
                && !view.GetMainMenu().AddedItems.Any(i => string.Equals(i.Item.Key, key, StringComparison.OrdinalIgnoreCase)))
            {
                HostOutput.Write("no bar item: " + key);
                return;
            }
            if (!view.GetMainBarItem(key).Visible)
            {
                HostOutput.Write("bar item hidden: " + key);
                return;
            }
            if (!view.GetMainBarItem(key).Enabled)
            {
                HostOutput.Write("bar item disabled: " + key);
                return;
            }
            BarItemClickEventArgs e = new BarItemClickEventArgs(key);
            view.Raise(p => p.BarItemClick(e));
            if (!e.Cancel)
            {
                string operation = FormSupport.BarItemOperation(view.Info, key);
                if (!string.IsNullOrEmpty(operation)) RunOperation(view, operation);
            }
            if (!view.Closed) view.Raise(p => p.AfterBarItemClick(new AfterBarItemClickEventArgs(key)));
            AfterAction(view);
        }

        public static void EntryBarItemClick(string key)
        {
            HostView view = Need();
            if (!view.Info.EntryBarItems.Any(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("no entry bar item: " + key);
            if (view.Blocked(key)) return;
            view.Raise(p => p.EntryBarItemClick(new BarItemClickEventArgs(key)));
            AfterAction(view);
        }

        public static void Operation(string key)
        {
            HostView view = Need();
            RunOperation(view, key);
            AfterAction(view);
        }

        public static void SetValue(string key, string text, int row = -1)
        {
            HostView view = Need();
            if (view.Blocked(key)) return;
            // a combo whose items a plug-in supplied takes only one of them
            Core.DynamicForm.PlugIn.ControlModel.Control control = view.Controls.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
            IEnumerable<string> items = control is Core.DynamicForm.PlugIn.ControlModel.ComboFieldEditor combo ? combo.ComboItems.Select(i => i.Value)
                : control is Core.DynamicForm.PlugIn.ControlModel.PrivateComboFieldEditor privateCombo ? privateCombo.ComboItems.Select(i => i.Value) : Enumerable.Empty<string>();
            if (items.Any() && !items.Contains(text ?? string.Empty)) throw new InvalidOperationException("not an item of " + key + ": " + text);
            Entity entity = view.BusinessInfo.GetField(key)?.Entity;
            if (row >= 0 && entity is EntryEntity && row >= view.Model.GetEntityDataObject(entity).Count) throw new InvalidOperationException("not a shown row: " + row);
            if (row >= 0) view.Model.SetValue(key, text, row);
            else view.Model.SetValue(key, text);
            AfterAction(view);
        }

        /// <summary>F7 on a field: BeforeF7Select, then the lookup list with the plug-ins' filter.</summary>
        public static void F7(string key)
        {
            HostView view = Need();
            if (view.Blocked(key)) return;
            BeforeF7SelectEventArgs e = new BeforeF7SelectEventArgs(key);
            view.Raise(p => p.BeforeF7Select(e));
            if (e.Cancel)
            {
                view.LookupRows[key] = null;
                HostOutput.Write("f7 cancelled: " + key);
                return;
            }
            BaseDataField field = view.BusinessInfo.GetField(key) as BaseDataField;
            string lookup = field == null || field.LookUpObject == null ? null : field.LookUpObject.FormId;
            FormInfo info = lookup == null ? null : FormRegistry.GetFormInfo(lookup);
            if (info == null) return;
            string filter = (e.ListFilterParameter as ListRegularFilterParameter)?.Filter;
            HostOutput.Write("lookup: " + lookup + (string.IsNullOrWhiteSpace(filter) ? string.Empty : " {filter=" + filter.Trim() + "}"));
            HostListView list = new HostListView(info, new ListOpenParameter(lookup, Guid.NewGuid().ToString()) { IsLookUp = true, FormMetaData = info.Metadata }, view.Context, view);
            list.ExtraFilter = filter;
            list.AttachPlugIns();
            list.OpenEvents();
            view.LookupRows[key] = list.Rows.Select(r => r.PkId).ToList();
        }

        /// <summary>The user chooses a row of the lookup (with its name): AfterF7Select, then the field gets it unless cancelled.</summary>
        public static void Pick(string key, string id)
        {
            HostView view = Need();
            List<string> listed;
            if (view.Blocked(key)) return;
            if (view.LookupRows.TryGetValue(key, out listed) && (listed == null || !listed.Contains(id))) throw new InvalidOperationException("not a row of the lookup of " + key + ": " + id);
            DynamicObject picked = view.BusinessInfo.GetField(key) is BaseDataField field ? HostOrm.LoadReference(field, id) : null;
            ListSelectedRowCollection rows = new ListSelectedRowCollection { new ListSelectedRow(id, null, 0, null) { Name = picked != null && picked.Contains("Name") ? Convert.ToString(picked["Name"], CultureInfo.InvariantCulture) : null } };
            AfterF7SelectEventArgs e = new AfterF7SelectEventArgs(key, rows);
            view.Raise(p => p.AfterF7Select(e));
            if (!e.Cancel) view.Model.SetValue(key, id);
            AfterAction(view);
        }

        public static void Select(IEnumerable<string> pks)
        {
            HostListView list = Need() as HostListView;
            if (list == null) throw new InvalidOperationException("the current form is not a list");
            list.Select(pks);
        }

        public static void RowDoubleClick()
        {
            HostView view = Need();
            HostListView list = view as HostListView;
            if (list != null) list.RowDoubleClick();
            AfterAction(view);
        }

        /// <summary>The user puts the focus on rows of an entry (the first is the current row).</summary>
        public static void EntryRows(string entryKey, IList<int> rows)
        {
            HostView view = Need();
            Entity entity = view.BusinessInfo.GetEntity(entryKey) as EntryEntity;
            if (entity == null) throw new InvalidOperationException("no entry: " + entryKey);
            int shown = view.Model.GetEntityDataObject(entity).Count;
            foreach (int row in rows.Where(r => r < 0 || r >= shown)) throw new InvalidOperationException("not a shown row: " + row);
            view.UserEntryKey = entity.Key;
            view.HostModel.SetCurrentRow(entryKey, rows.Count == 0 ? -1 : rows[0]);
            Core.DynamicForm.PlugIn.ControlModel.EntryGrid grid = view.GetControl<Core.DynamicForm.PlugIn.ControlModel.EntryGrid>(entryKey);
            if (grid != null)
            {
                grid.SelectedRows.Clear();
                grid.SelectedRows.AddRange(rows);
            }
        }

        public static void TreeNodeClick(string nodeId, bool doubleClick)
        {
            TreeNodeClick(Need(), nodeId, doubleClick);
        }

        private static void TreeNodeClick(HostView view, string nodeId, bool doubleClick)
        {
            TreeNodeArgs e = new TreeNodeArgs(nodeId);
            view.HostModel.CurrGroupParentId = nodeId;
            if (doubleClick) view.Raise(p => p.TreeNodeDoubleClick(e));
            else view.Raise(p => p.TreeNodeClick(e));
            HostListView list = view as HostListView;
            if (list != null && !doubleClick && !view.Closed) list.Query();
            AfterAction(view);
        }

        public static void CustomEvent(string name, string args)
        {
            HostView view = Need();
            view.Raise(p => p.CustomEvents(new CustomEventsArgs(name, args)));
            AfterAction(view);
        }

        public static void Answer(MessageBoxResult result)
        {
            HostView view = _views.LastOrDefault(v => v.PendingAnswer != null);
            if (view == null) throw new InvalidOperationException("no message box is open");
            Action<MessageBoxResult> answer = view.PendingAnswer;
            view.PendingAnswer = null;
            answer(result);
            AfterAction(view);
        }

        /// <summary>Closes the current form, or the open tab page of the given form (the user closes a tab).</summary>
        public static void Close(string tabFormId)
        {
            HostView tab = tabFormId == null ? null : _inTabs.Keys.LastOrDefault(v => !v.Closed && v.FormId == tabFormId);
            if (tabFormId != null && tab == null) throw new InvalidOperationException("no open tab of " + tabFormId);
            (tab ?? Need()).Close();
        }

        /// <summary>The host polls progress while a progress bar of the form runs.</summary>
        private static void AfterAction(HostView view)
        {
            if (view.Closed) return;
            foreach (Core.DynamicForm.PlugIn.ControlModel.TreeView tree in view.Controls.OfType<Core.DynamicForm.PlugIn.ControlModel.TreeView>().Where(t => t.ClickToReport != null).ToList())
            {
                string nodeId = tree.ClickToReport;
                tree.ClickToReport = null;
                TreeNodeClick(view, nodeId, false);
            }
            int last = -1;
            for (int poll = 0; poll < 100; poll++)
            {
                Core.DynamicForm.PlugIn.ControlModel.ProgressBar bar = view.Controls.OfType<Core.DynamicForm.PlugIn.ControlModel.ProgressBar>().FirstOrDefault(b => b.Started);
                if (bar == null) return;
                QueryProgressValueEventArgs e = new QueryProgressValueEventArgs();
                view.Raise(p => p.OnQueryProgressValue(e));
                if (e.Value != last) HostOutput.Write("progress: " + e.Value + (string.IsNullOrEmpty(e.Caption) ? string.Empty : " " + e.Caption));
                if (e.Value >= 100 || !bar.Visible || !bar.Enabled) bar.Started = false;
                else if (e.Value == last) return;
                last = e.Value;
            }
        }
    }
}

namespace Kingdee.BOS.Host
{
    /// <summary>What the runtime reads of a form file beside its metadata: tables, shown fields, bar items, controls.</summary>
    public static class FormSupport
    {
        private static readonly Dictionary<string, Type> ControlTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "treeview", typeof(Core.DynamicForm.PlugIn.ControlModel.TreeView) },
            { "chart", typeof(Core.DynamicForm.PlugIn.ControlModel.ChartControl) },
            { "tab", typeof(Core.DynamicForm.PlugIn.ControlModel.TabControl) },
            { "button", typeof(Core.DynamicForm.PlugIn.ControlModel.Button) },
            { "progressbar", typeof(Core.DynamicForm.PlugIn.ControlModel.ProgressBar) },
            { "entrygrid", typeof(Core.DynamicForm.PlugIn.ControlModel.EntryGrid) },
            { "menu", typeof(Core.DynamicForm.PlugIn.ControlModel.MenuControl) },
            { "workflowchart", typeof(Core.DynamicForm.PlugIn.ControlModel.WorkflowChart) },
            { "dynamictext", typeof(Core.DynamicForm.PlugIn.ControlModel.WorkflowDynamicText) },
            { "listview", typeof(Core.DynamicForm.PlugIn.ControlModel.ListView) },
            { "combo", typeof(Core.DynamicForm.PlugIn.ControlModel.ComboFieldEditor) },
            { "privatecombo", typeof(Core.DynamicForm.PlugIn.ControlModel.PrivateComboFieldEditor) }
        };

        public static string HeadTable(Core.Metadata.BusinessInfo info)
        {
            return HostOrm.Head(info).TableName;
        }

        public static string PkColumn(Core.Metadata.BusinessInfo info)
        {
            return HostOrm.KeyColumn(info, HostOrm.Head(info));
        }

        /// <summary>The list's columns: the fields of the head and its sub heads that have a column.</summary>
        public static List<Field> ShownFields(Core.Metadata.BusinessInfo info)
        {
            return info.Entrys.Where(e => e == HostOrm.Head(info) || e is Core.Metadata.EntityElement.SubHeadEntity).SelectMany(e => e.Fields).Where(f => !string.IsNullOrEmpty(f.FieldName)).ToList();
        }

        public static string BarItemOperation(FormInfo info, string key)
        {
            FormItem item = info.BarItems.Concat(info.EntryBarItems).FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));
            return item == null ? null : item.Operation;
        }

        /// <summary>The control class of a key: as the form file declares it, or from the field or entry it shows.</summary>
        public static Type ControlType(FormInfo info, string key, Core.Metadata.BusinessInfo businessInfo)
        {
            FormItem item = info.Controls.FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));
            Type type;
            if (item != null && item.Type != null && ControlTypes.TryGetValue(item.Type, out type)) return type;
            Field field = businessInfo.GetField(key);
            if (field is ComboField) return typeof(Core.DynamicForm.PlugIn.ControlModel.ComboFieldEditor);
            if (field != null) return typeof(Core.DynamicForm.PlugIn.ControlModel.FieldEditor);
            if (businessInfo.GetEntity(key) is Core.Metadata.EntityElement.EntryEntity) return typeof(Core.DynamicForm.PlugIn.ControlModel.EntryGrid);
            return null;
        }

        public static string ControlCaption(FormInfo info, string key)
        {
            FormItem item = info.Controls.Concat(info.BarItems).Concat(info.EntryBarItems).FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));
            return item == null ? null : item.Caption;
        }

        /// <summary>An operation that sets head columns (the form file's "set"), on the given keys.</summary>
        public static FormOperationResult SetColumns(HostView view, string key, object[] ids)
        {
            Newtonsoft.Json.Linq.JArray operations = view.Info.Json["operations"] as Newtonsoft.Json.Linq.JArray;
            Newtonsoft.Json.Linq.JObject operation = operations == null ? null : operations.OfType<Newtonsoft.Json.Linq.JObject>().FirstOrDefault(o => string.Equals((string)o["key"], key, StringComparison.OrdinalIgnoreCase));
            Newtonsoft.Json.Linq.JObject set = operation == null ? null : operation["set"] as Newtonsoft.Json.Linq.JObject;
            FormOperationResult result = new FormOperationResult();
            if (set == null) return result;
            List<SqlParam> ps = new List<SqlParam>();
            List<string> assignments = new List<string>();
            foreach (Newtonsoft.Json.Linq.JProperty column in set.Properties())
            {
                assignments.Add(column.Name + " = @v" + ps.Count);
                ps.Add(new SqlParam("@v" + ps.Count, ServiceHelper.KDDbType.String, (string)column.Value));
            }
            foreach (object id in ids)
            {
                List<SqlParam> rowParams = new List<SqlParam>(ps) { new SqlParam("@id", ServiceHelper.KDDbType.String, Convert.ToString(id, CultureInfo.InvariantCulture)) };
                HostDatabase.Execute("UPDATE " + HeadTable(view.BusinessInfo) + " SET " + string.Join(", ", assignments) + " WHERE " + PkColumn(view.BusinessInfo) + " = @id", rowParams);
                result.OperateResult.Add(new OperateResult { Name = Convert.ToString(id, CultureInfo.InvariantCulture), Message = key, SuccessStatus = true });
            }
            view.Refresh();
            return result;
        }
    }
}
