// stand-in for the host platform: Kingdee.BOS.Core.List
using System.Collections.Generic;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.List
{
    /// <summary>What a list form was opened with (its view's <c>OpenParameter</c> and the <c>Paramter</c> of OnInitialize).</summary>
    public class ListOpenParameter : DynamicFormOpenParameter
    {
        public ListOpenParameter(string formId, string pageId) : base(formId, pageId)
        {
        }

        public Context Context { get; set; }
        /// <summary>The metadata of the list form itself (the bill's <c>FormMetaData</c> is the listed form's).</summary>
        public FormMetadata ListFormMetaData { get; set; }
        public int ListType { get; set; }
        /// <summary>True when the list is opened to pick rows for a lookup (F7).</summary>
        public bool IsLookUp { get; set; }

        /// <summary>Sets a custom parameter; <c>GetCustomParameter</c> reads it back.</summary>
        public void SetCustomParameter(string key, object value)
        {
            CustomComplexParams[key] = value;
        }
    }

    /// <summary>What a plug-in asks for when it opens a list.</summary>
    public class ListShowParameter : DynamicFormShowParameter
    {
        public bool IsLookUp { get; set; }
        public bool MultiSelect { get; set; } = true;
        public bool IsShowQuickFilter { get; set; }
        public bool IsShowFilter { get; set; } = true;
        /// <summary>The filter the list starts with; starts empty.</summary>
        public IRegularFilterParameter ListFilterParameter { get; set; } = new ListRegularFilterParameter();
        /// <summary>The parameters of the filter's SQL.</summary>
        public List<SqlParam> SqlParams { get; set; } = new List<SqlParam>();
    }

    /// <summary>Opens the list of a tracked bill (upstream or downstream) inside a container.</summary>
    public class ListTrackBillShowParameter : ListShowParameter
    {
        /// <summary>The organisations (ids joined with commas) the list shows data of.</summary>
        public string MutilListUseOrgId { get; set; }
    }

    /// <summary>A row picked in a list (by its bill key and, for an entry row, the entry key).</summary>
    public class ListSelectedRow
    {
        public ListSelectedRow(string primaryKeyValue, string entryPrimaryKeyValue, int rowKey, string formId)
        {
            PrimaryKeyValue = primaryKeyValue;
            EntryPrimaryKeyValue = entryPrimaryKeyValue;
            RowKey = rowKey;
            FormID = formId;
        }

        public string PrimaryKeyValue { get; set; }
        public string EntryPrimaryKeyValue { get; set; }
        /// <summary>The key of the entry the row belongs to; blank for a head row.</summary>
        public string EntryEntityKey { get; set; }
        public int RowKey { get; set; }
        public string FormID { get; set; }
        public string BillNo { get; set; }
        public string Name { get; set; }
        /// <summary>The list row's data (a <see cref="ListRow"/>); null when the row was not read from a list.</summary>
        public DynamicObjectDataRow DataRow { get; set; }
    }

    /// <summary>The rows picked in a list; what a lookup list returns to its parent.</summary>
    public class ListSelectedRowCollection : List<ListSelectedRow>
    {
        public ListSelectedRowCollection()
        {
        }

        public ListSelectedRowCollection(IEnumerable<ListSelectedRow> rows) : base(rows)
        {
        }
    }

    /// <summary>The filter a list is opened with: a SQL condition and the entities it selects.</summary>
    public interface IRegularFilterParameter
    {
        string Filter { get; set; }
        List<string> SelectEntitys { get; set; }
    }

    public class ListRegularFilterParameter : IRegularFilterParameter
    {
        public string Filter { get; set; } = string.Empty;
        public List<string> SelectEntitys { get; set; } = new List<string>();
    }

    /// <summary>The filter a tree list adds for its selected tree node.</summary>
    public class TreeViewFilterParameter
    {
        public string FilterString { get; set; } = string.Empty;
        /// <summary>True when <see cref="FilterString"/> replaces the filter on the selected group ids.</summary>
        public bool IgnoreSelectedGroupIds { get; set; }
    }

    /// <summary>The list's current filter: the entities chosen in it.</summary>
    public class FilterParameter
    {
        public List<FilterEntity> SelectedEntities { get; set; } = new List<FilterEntity>();
    }

    /// <summary>A shown list: the rows the user selected.</summary>
    public interface IListView : IDynamicFormView
    {
        /// <summary>All selected rows; empty when none.</summary>
        ListSelectedRowCollection SelectedRowsInfo { get; }
        /// <summary>The row with the focus; null when none.</summary>
        ListSelectedRow CurrentSelectedRowInfo { get; }
        new IListModel Model { get; }
    }

    /// <summary>A list's model: its filter and the list parameters.</summary>
    public interface IListModel : IDataModel
    {
        /// <summary>The list's parameter data (user options of the list); null when it has none.</summary>
        DynamicObject ParameterData { get; }
        FilterParameter FilterParameter { get; }
        /// <summary>Shown column key to field key.</summary>
        Dictionary<string, string> FieldKeyMap { get; }
        /// <summary>The permission item checked for each of the given rows.</summary>
        List<Kingdee.BOS.Core.Permission.PermissionAuthResult> FuncPermissionAuth(string[] pkValues, string permissionItemId, string operationName, bool showMessage);
    }

    /// <summary>The model of a list with a group tree.</summary>
    public interface ITreeListModel : IListModel
    {
        TreeViewFilterParameter TreeViewFilterParameter { get; }
        /// <summary>The parent id of the selected group; null when none.</summary>
        object CurrGroupParentId { get; }
    }

    /// <summary>A column of a list: its key and the field name it shows.</summary>
    public class ListHeader
    {
        public ListHeader(string key, string fieldName)
        {
            Key = key;
            FieldName = fieldName;
        }

        public string Key { get; set; }
        public string FieldName { get; set; }
    }
}

namespace Kingdee.BOS.Core.List
{
    /// <summary>A shown row of a list: its data object and primary key.</summary>
    public class ListRow : Kingdee.BOS.Orm.DataEntity.DynamicObjectDataRow
    {
        public ListRow(Kingdee.BOS.Orm.DataEntity.DynamicObject dataEntity, string pkId) : base(dataEntity)
        {
            PkId = pkId;
        }

        public string PkId { get; set; }
    }
}
