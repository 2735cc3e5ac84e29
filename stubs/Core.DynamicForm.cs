// stand-in for the host platform: Kingdee.BOS.Core.DynamicForm
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.DynamicForm
{
    public enum ClientType { HTML, WPF }

    public enum FormOperationEnum { Edit, TRACKDOWN, TRACKUP }

    public enum MessageBoxOptions { YesNo, YesNoCancel }

    public enum MessageBoxResult { Yes, No, Cancel, OK }

    public enum MessageBoxType { Notice, Advise }

    public enum OperationStatus { ADDNEW, EDIT, VIEW }

    public enum ShowType { Floating, FormOnly, InContainer, MainNewTabPage, Modal }

    /// <summary>Where and how a shown form opens.</summary>
    public class OpenStyle
    {
        public ShowType ShowType { get; set; }
        /// <summary>The key of the container control the form opens in (<see cref="ShowType.InContainer"/>).</summary>
        public string TagetKey { get; set; }
        public string CacheId { get; set; }
    }

    /// <summary>What a plug-in asks for when it opens a form.</summary>
    public class DynamicFormShowParameter
    {
        public string FormId { get; set; }
        public string PageId { get; set; } = Guid.NewGuid().ToString();
        public string ParentPageId { get; set; }
        public string Caption { get; set; }
        public OpenStyle OpenStyle { get; set; } = new OpenStyle();
        public Dictionary<string, string> CustomParams { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, object> CustomComplexParams { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>Opens a bill: new, or an existing one by its primary key.</summary>
    public class BillShowParameter : DynamicFormShowParameter
    {
        public OperationStatus Status { get; set; }
        public string PKey { get; set; }
    }

    /// <summary>What an opened form was opened with (its view's <c>OpenParameter</c>).</summary>
    public class DynamicFormOpenParameter
    {
        public DynamicFormOpenParameter(string formId, string pageId)
        {
            FormId = formId;
            PageId = pageId;
        }

        public string FormId { get; set; }
        public string PageId { get; set; }
        public string ParentPageId { get; set; }
        public string SubSystemId { get; set; }
        public OperationStatus Status { get; set; }
        public object PkValue { get; set; }
        public FormMetadata FormMetaData { get; set; }
        public Dictionary<string, string> CustomParams { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, object> CustomComplexParams { get; set; } = new Dictionary<string, object>();

        /// <summary>A custom parameter by key: the plain ones first, then the complex ones; null when absent.</summary>
        public object GetCustomParameter(string key)
        {
            string text;
            if (key != null && CustomParams.TryGetValue(key, out text)) return text;
            object value;
            if (key != null && CustomComplexParams.TryGetValue(key, out value)) return value;
            return null;
        }
    }

    /// <summary>The form's layout as the view shows it.</summary>
    public class LayoutInfo
    {
        public FormAppearance FormAppearance { get; set; } = new FormAppearance();

        public FormAppearance GetFormAppearance()
        {
            return FormAppearance;
        }
    }

    public class FormAppearance
    {
        public LocaleValue Caption { get; set; } = new LocaleValue();
    }

    /// <summary>What a closed child form hands to its parent's callback.</summary>
    public class FormResult
    {
        public FormResult(object returnData)
        {
            ReturnData = returnData;
        }

        public object ReturnData { get; set; }
    }

    /// <summary>Options of an operation: named variables the operation's service reads.</summary>
    public class OperateOption
    {
        public static OperateOption Create()
        {
            return new OperateOption();
        }

        public Dictionary<string, object> Variables { get; } = new Dictionary<string, object>();

        public void SetVariableValue(string name, object value)
        {
            Variables[name] = value;
        }
    }

    /// <summary>One line of an operation's outcome.</summary>
    public class OperateResult
    {
        public string Name { get; set; }
        public string Message { get; set; }
        public bool SuccessStatus { get; set; }
    }

    public class OperateResultCollection : List<OperateResult>
    {
    }

    /// <summary>A form's data: the bill's data object, its entries and field values.</summary>
    public interface IDataModel
    {
        BusinessInfo BusinessInfo { get; }
        BusinessInfo BillBusinessInfo { get; }
        DynamicObject DataObject { get; }
        /// <summary>True once a value changed since the last load or save.</summary>
        bool DataChanged { get; set; }
        List<UserType> UserTypes { get; }

        object GetValue(string key);
        object GetValue(string key, int row);
        object GetValue(Kingdee.BOS.Core.Metadata.FieldElement.Field field);
        void SetValue(string key, object value);
        void SetValue(string key, object value, int row);
        object GetPKValue();
        void Load(object pkValue);

        /// <summary>Between BeginIniti and EndIniti SetValue raises no DataChanged.</summary>
        void BeginIniti();
        void EndIniti();

        int GetEntryRowCount(string entryKey);
        int GetEntryCurrentRowIndex(string entryKey);
        bool TryGetEntryCurrentRow(string entryKey, ref DynamicObject row, ref int rowIndex);
        int CreateNewEntryRow(string entryKey);
        void InsertEntryRow(string entryKey, int row);
        void ClearNoDataRow();
        DynamicObjectCollection GetEntityDataObject(Entity entity);
        DynamicObject GetEntityDataObject(Entity entity, int row);
    }

    public static class DataModelExtensions
    {
        /// <summary>The current row of an entry, for callers that pass <c>out</c> arguments.</summary>
        public static bool TryGetEntryCurrentRow(this IDataModel model, string entryKey, out DynamicObject row, out int rowIndex)
        {
            row = null;
            rowIndex = -1;
            return model.TryGetEntryCurrentRow(entryKey, ref row, ref rowIndex);
        }
    }

    /// <summary>A shown form: its data model, controls, messages and child forms.</summary>
    public interface IDynamicFormView
    {
        Context Context { get; }
        string PageId { get; }
        IDataModel Model { get; }
        DynamicFormOpenParameter OpenParameter { get; }
        IDynamicFormView ParentFormView { get; }
        BusinessInfo BusinessInfo { get; }
        BusinessInfo BillBusinessInfo { get; }
        LayoutInfo LayoutInfo { get; }
        /// <summary>Values kept for the page's session; other forms read them through their parent.</summary>
        Dictionary<string, object> Session { get; }

        Control GetControl(string key);
        T GetControl<T>(string key) where T : class;
        FieldEditor GetFieldEditor(string key, int row);
        Control GetMainBarItem(string key);
        MenuControl GetMainMenu();
        IDynamicFormView GetView(string pageId);

        void ShowMessage(string message);
        void ShowMessage(string message, MessageBoxType type);
        void ShowMessage(string message, MessageBoxOptions options, Action<MessageBoxResult> callback, string title = "", MessageBoxType type = MessageBoxType.Notice);
        void ShowErrMessage(string message, string title = "", MessageBoxType type = MessageBoxType.Notice);
        void ShowWarnningMessage(string message);
        void ShowWarnningMessage(string message, string title, MessageBoxOptions options, Action<MessageBoxResult> callback);
        void ShowOperateResult(OperateResultCollection results, string formId);
        /// <summary>Opens a progress form; its page id lets the caller find and close it.</summary>
        DynamicFormShowParameter ShowProcessForm(Action<FormResult> callback, bool cancelable, string caption);
        void ShowForm(DynamicFormShowParameter parameter);
        void ShowForm(DynamicFormShowParameter parameter, Action<FormResult> callback);

        void SetFormTitle(LocaleValue title);
        void UpdateView();
        void UpdateView(string key);
        void Refresh();
        void Close();
        void CreateNewModelData();
        void InvokeFormOperation(string operation);
        void InvokeFormOperation(FormOperationEnum operation);
        void InvokeFieldUpdateService(string key, int row);

        /// <summary>What the form returns to the parent's callback on close (last write wins).</summary>
        void ReturnToParentWindow(object returnData);
        void SetClientReturnData(object returnData);
        void SetClientDialogResult(MessageBoxResult result);
        /// <summary>A client action (name and JSON argument) the page sends to the client.</summary>
        void AddAction(string actionName, object parameter);
        void SendDynamicFormAction(IDynamicFormView view);
        void SendAynDynamicFormAction(IDynamicFormView view);
    }
}
