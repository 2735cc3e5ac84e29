// stand-in for the host platform: an open form (dynamic form or bill): its plug-ins, controls, messages and child forms
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Newtonsoft.Json;

namespace Kingdee.BOS.Host
{
    public class HostView : IDynamicFormView
    {
        private readonly Dictionary<string, Control> _controls = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        private readonly List<AbstractDynamicFormPlugIn> _plugIns = new List<AbstractDynamicFormPlugIn>();
        private Action<FormResult> _closeCallback;
        private object _returnData;

        public HostView(FormInfo info, DynamicFormOpenParameter openParameter, Context context, HostView parent)
        {
            Info = info;
            OpenParameter = openParameter;
            Context = context;
            Parent = parent;
            HostModel = new HostModel(this, info.Metadata.BusinessInfo);
            LayoutInfo = new LayoutInfo();
            LayoutInfo.FormAppearance.Caption = new LocaleValue(info.Name);
        }

        public FormInfo Info { get; private set; }
        public HostView Parent { get; private set; }
        public HostModel HostModel { get; private set; }
        public bool Closed { get; private set; }
        public string FormId { get { return Info.Metadata.Id; } }

        /// <summary>The open message box's answer handler, if a message asked for one.</summary>
        public Action<MessageBoxResult> PendingAnswer { get; set; }

        public Context Context { get; private set; }
        public string PageId { get { return OpenParameter.PageId; } }
        public IDataModel Model { get { return HostModel; } }
        public DynamicFormOpenParameter OpenParameter { get; private set; }
        public IDynamicFormView ParentFormView { get { return Parent; } }
        public BusinessInfo BusinessInfo { get { return HostModel.BusinessInfo; } }
        public BusinessInfo BillBusinessInfo { get { return HostModel.BusinessInfo; } }
        public LayoutInfo LayoutInfo { get; private set; }
        public Dictionary<string, object> Session { get; } = new Dictionary<string, object>();
        public IList<AbstractDynamicFormPlugIn> PlugIns { get { return _plugIns; } }
        public IEnumerable<Control> Controls { get { return _controls.Values; } }

        /// <summary>The rows the last F7 of each field listed (null: the plug-ins cancelled it).</summary>
        public Dictionary<string, List<string>> LookupRows { get; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The entry the user put the focus on last (null until then): a new row goes there.</summary>
        public string UserEntryKey { get; set; }

        /// <summary>Whether a plug-in hid or disabled the control, so the user cannot use it.</summary>
        internal bool Blocked(string key)
        {
            Control control;
            if (!_controls.TryGetValue(key, out control) || control.Visible && control.Enabled) return false;
            HostOutput.Write((control.Visible ? "disabled: " : "hidden: ") + key);
            return true;
        }

        internal void AttachPlugIns()
        {
            foreach (string className in Info.PlugIns)
            {
                Type type = FormRuntime.FindType(className);
                if (type == null)
                {
                    HostOutput.Write("error: plug-in not found: " + className);
                    continue;
                }
                AbstractDynamicFormPlugIn plugIn = (AbstractDynamicFormPlugIn)Activator.CreateInstance(type);
                plugIn.View = this;
                plugIn.Model = HostModel;
                plugIn.Context = Context;
                _plugIns.Add(plugIn);
            }
        }

        /// <summary>Raises an event on every plug-in, in the order the form names them.</summary>
        public void Raise(Action<AbstractDynamicFormPlugIn> handler)
        {
            foreach (AbstractDynamicFormPlugIn plugIn in _plugIns.ToArray())
            {
                handler(plugIn);
            }
        }

        /// <summary>The open events in the host's order.</summary>
        internal virtual void OpenEvents()
        {
            HostModel.Filling = true; // before the data exists, values set raise no DataChanged
            Raise(p => p.OnInitialize(new InitializeEventArgs(OpenParameter)));
            bool existing = OpenParameter.PkValue != null && !string.IsNullOrWhiteSpace(Convert.ToString(OpenParameter.PkValue, CultureInfo.InvariantCulture));
            if (existing) HostModel.Load(OpenParameter.PkValue);
            HostModel.Filling = false;
            if (Info.Kind == "bill")
            {
                if (existing) Raise(p => p.AfterLoadData(EventArgs.Empty));
                else Raise(p => p.AfterCreateNewData(EventArgs.Empty));
            }
            else if (Info.Kind == "dynamic")
            {
                Raise(p => p.AfterCreateNewData(EventArgs.Empty));
            }
            Raise(p => p.BeforeBindData(EventArgs.Empty));
            Raise(p => p.AfterBindData(EventArgs.Empty));
            // the shown trees ask the plug-ins for their nodes
            foreach (FormItem tree in Info.Controls.Where(c => string.Equals(c.Type, "treeview", StringComparison.OrdinalIgnoreCase)))
            {
                Raise(p => { List<Kingdee.BOS.Core.Metadata.TreeNode> nodes = p.GetTreeViewData(new TreeNodeArgs()); if (nodes != null) GetControl<TreeView>(tree.Key).SetNodes(null, nodes); });
            }
        }

        internal void RaiseDataChanged(DataChangedEventArgs e)
        {
            Raise(p => p.DataChanged(e));
        }

        public Control GetControl(string key)
        {
            return GetControl<Control>(key);
        }

        public T GetControl<T>(string key) where T : class
        {
            Control control;
            if (_controls.TryGetValue(key, out control) && control is T) return control as T;
            Type type = typeof(T);
            Type declared = FormSupport.ControlType(Info, key, BusinessInfo);
            if (declared != null && type.IsAssignableFrom(declared)) type = declared;
            if (type.IsAbstract || type.IsInterface) type = typeof(Control);
            Control created = (Control)Activator.CreateInstance(type);
            created.Key = key;
            if (control != null)
            {
                created.Visible = control.Visible;
                created.Enabled = control.Enabled;
                created.Text = control.Text;
            }
            else
            {
                created.Text = FormSupport.ControlCaption(Info, key);
                FormItem item = Info.Controls.Concat(Info.BarItems).FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));
                created.Visible = item == null || item.Json["visible"] == null || (bool)item.Json["visible"];
            }
            _controls[key] = created;
            return created as T;
        }

        /// <summary>
        /// The row argument is ignored here, so every row of an entry field gets the same editor,
        /// whereas the platform gives the editor of the field's cell at that row.
        /// </summary>
        public FieldEditor GetFieldEditor(string key, int row)
        {
            return GetControl<FieldEditor>(key);
        }

        public Control GetMainBarItem(string key)
        {
            return GetControl<Control>(key);
        }

        public MenuControl GetMainMenu()
        {
            return GetControl<MenuControl>("__MainMenu");
        }

        public IDynamicFormView GetView(string pageId)
        {
            return FormRuntime.FindView(pageId);
        }

        public void ShowMessage(string message)
        {
            ShowMessage(message, MessageBoxType.Notice);
        }

        public void ShowMessage(string message, MessageBoxType type)
        {
            HostOutput.Write(string.Format("message({0}): {1}", type, message));
        }

        public void ShowMessage(string message, MessageBoxOptions options, Action<MessageBoxResult> callback, string title = "", MessageBoxType type = MessageBoxType.Notice)
        {
            HostOutput.Write(string.Format("message({0}, {1}): {2}", type, options, message));
            PendingAnswer = callback;
        }

        public void ShowErrMessage(string message, string title = "", MessageBoxType type = MessageBoxType.Notice)
        {
            HostOutput.Write("message(Error): " + message + (string.IsNullOrEmpty(title) ? string.Empty : " [" + title + "]"));
        }

        public void ShowWarnningMessage(string message)
        {
            HostOutput.Write("message(Warning): " + message);
        }

        public void ShowWarnningMessage(string message, string title, MessageBoxOptions options, Action<MessageBoxResult> callback)
        {
            HostOutput.Write(string.Format("message(Warning, {0}): {1}", options, message));
            PendingAnswer = callback;
        }

        public void ShowOperateResult(OperateResultCollection results, string formId)
        {
            HostOutput.Write(string.Format("form shown: {0} {{results={1}}}", formId, results.Count));
            foreach (OperateResult result in results)
            {
                HostOutput.Write(string.Format("result: {0} {1} ({2})", result.Name, result.Message, result.SuccessStatus ? "success" : "failure"));
            }
        }

        /// <summary>
        /// Only a line is written and the parameter returned: no form opens, and the callback and
        /// cancelable arguments are ignored, whereas the platform opens the progress form.
        /// </summary>
        public DynamicFormShowParameter ShowProcessForm(Action<FormResult> callback, bool cancelable, string caption)
        {
            DynamicFormShowParameter parameter = new DynamicFormShowParameter { FormId = "BOS_ProcessForm", Caption = caption, ParentPageId = PageId };
            HostOutput.Write("form shown: BOS_ProcessForm {caption=" + caption + "}");
            return parameter;
        }

        public void ShowForm(DynamicFormShowParameter parameter)
        {
            ShowForm(parameter, null);
        }

        public void ShowForm(DynamicFormShowParameter parameter, Action<FormResult> callback)
        {
            FormRuntime.ShowForm(this, parameter, callback);
        }

        public void SetFormTitle(LocaleValue title)
        {
            HostOutput.Write("title: " + title);
        }

        /// <summary>
        /// Does nothing here, whereas the platform sends the form's changed values to the client.
        /// </summary>
        public void UpdateView()
        {
        }

        public void UpdateView(string key)
        {
        }

        public virtual void Refresh()
        {
        }

        public void Close()
        {
            if (Closed) return;
            BeforeClosedEventArgs e = new BeforeClosedEventArgs();
            Raise(p => p.BeforeClosed(e));
            if (e.Cancel) return;
            Closed = true;
            HostOutput.Write("close: " + FormId);
            if (_closeCallback != null) _closeCallback(new FormResult(_returnData));
        }

        internal void SetCloseCallback(Action<FormResult> callback)
        {
            _closeCallback = callback;
        }

        public void CreateNewModelData()
        {
            HostModel.Filling = true;
            HostModel.DataObject = HostOrm.NewObject(BusinessInfo);
            HostModel.Filling = false;
            Raise(p => p.AfterCreateNewData(EventArgs.Empty));
        }

        public void InvokeFormOperation(string operation)
        {
            FormRuntime.RunOperation(this, operation);
        }

        public void InvokeFormOperation(FormOperationEnum operation)
        {
            InvokeFormOperation(operation.ToString());
        }

        /// <summary>
        /// Does nothing here, whereas the platform runs the field's value-update actions for that
        /// row.
        /// </summary>
        public void InvokeFieldUpdateService(string key, int row)
        {
        }

        public void ReturnToParentWindow(object returnData)
        {
            _returnData = returnData;
            HostOutput.Write("return: " + FormatValue(returnData));
        }

        public void SetClientReturnData(object returnData)
        {
            ReturnToParentWindow(returnData);
        }

        public void SetClientDialogResult(MessageBoxResult result)
        {
            HostOutput.Write("dialog result: " + result);
        }

        public void AddAction(string actionName, object parameter)
        {
            HostOutput.Write("action: " + actionName + " " + JsonConvert.SerializeObject(parameter));
        }

        public void SendDynamicFormAction(IDynamicFormView view)
        {
        }

        public void SendAynDynamicFormAction(IDynamicFormView view)
        {
        }

        /// <summary>The operation ids of a bill: its own key.</summary>
        internal virtual object[] OperationIds()
        {
            object pk = HostModel.GetPKValue();
            return pk == null ? new object[0] : new[] { pk };
        }

        public static string FormatValue(object value)
        {
            if (value == null) return "null";
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            DynamicObject obj = value as DynamicObject;
            if (obj != null)
            {
                object name = obj.Contains("Name") ? obj["Name"] : null;
                return Convert.ToString(obj[FormRegistry.GetPkProperty(obj)], CultureInfo.InvariantCulture) + (name == null ? string.Empty : " " + FormatValue(name));
            }
            DynamicObjectCollection rows = value as DynamicObjectCollection;
            if (value is ListSelectedRow selected) return selected.PrimaryKeyValue + (string.IsNullOrEmpty(selected.BillNo) ? string.Empty : " " + selected.BillNo);
            if (rows != null) return "[" + rows.Count + " rows]";
            if (value is Kingdee.BOS.JSON.JSONObject) return JsonConvert.SerializeObject(value);
            if (value is string || value is LocaleValue) return value.ToString();
            System.Collections.IEnumerable items = value as System.Collections.IEnumerable;
            if (items != null && !(value is System.Collections.IDictionary)) return "[" + string.Join(", ", items.Cast<object>().Select(FormatValue)) + "]";
            if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            if (value.GetType().IsClass && !(value is System.Collections.IDictionary)) return JsonConvert.SerializeObject(value);
            return value.ToString();
        }
    }
}
