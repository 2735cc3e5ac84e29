// stand-in for the host platform: the data model of an open form (its data object, entries and values)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Host
{
    /// <summary>The model of a form: the head data object, its entry rows and the current row of each entry.</summary>
    public class HostModel : ITreeListModel
    {
        private readonly Dictionary<string, int> _currentRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private int _initDepth;

        public HostModel(HostView view, BusinessInfo businessInfo)
        {
            View = view;
            BusinessInfo = businessInfo ?? new BusinessInfo();
            DataObject = HostOrm.NewObject(BusinessInfo);
        }

        public HostView View { get; private set; }
        public BusinessInfo BusinessInfo { get; private set; }
        public BusinessInfo BillBusinessInfo { get { return BusinessInfo; } }
        public DynamicObject DataObject { get; set; }
        public bool DataChanged { get; set; }

        /// <summary>While the host itself fills the model, SetValue raises no DataChanged either.</summary>
        public bool Filling { get; set; }

        public List<UserType> UserTypes
        {
            get
            {
                return new List<UserType> { View.Context.UserId == FormConst.AdministratorID ? UserType.Administrator : UserType.Normal };
            }
        }

        public DynamicObject ParameterData { get; set; }
        public FilterParameter FilterParameter { get; } = new FilterParameter();
        public Dictionary<string, string> FieldKeyMap { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public TreeViewFilterParameter TreeViewFilterParameter { get; } = new TreeViewFilterParameter();
        public object CurrGroupParentId { get; set; }

        public List<PermissionAuthResult> FuncPermissionAuth(string[] pkValues, string permissionItemId, string operationName, bool showMessage)
        {
            List<PermissionAuthResult> results = new List<PermissionAuthResult>();
            foreach (string pk in pkValues ?? new string[0])
            {
                PermissionAuthResult result = PermissionServiceHelper.FuncPermissionAuth(View.Context, new BusinessObject { Id = View.FormId }, permissionItemId);
                results.Add(result);
            }
            return results;
        }

        public object GetPKValue()
        {
            string pkProperty = FormRegistry.GetPkProperty(BusinessInfo);
            return DataObject[pkProperty];
        }

        public void Load(object pkValue)
        {
            DynamicObject loaded = HostOrm.LoadByPk(BusinessInfo, pkValue);
            DataObject = loaded ?? HostOrm.NewObject(BusinessInfo);
            _currentRows.Clear();
            DataChanged = false;
        }

        public void BeginIniti()
        {
            _initDepth++;
        }

        public void EndIniti()
        {
            if (_initDepth > 0) _initDepth--;
        }

        public object GetValue(string key)
        {
            Field field = BusinessInfo.GetField(key);
            if (field == null) return DataObject[key];
            return GetValue(field, CurrentRowIndex(field.Entity));
        }

        public object GetValue(string key, int row)
        {
            Field field = BusinessInfo.GetField(key);
            if (field == null) return DataObject[key];
            return GetValue(field, row);
        }

        public object GetValue(Field field)
        {
            return GetValue(field, CurrentRowIndex(field.Entity));
        }

        private object GetValue(Field field, int row)
        {
            DynamicObject owner = GetOwner(field.Entity, row);
            return owner == null ? null : owner[field.PropertyName];
        }

        public void SetValue(string key, object value)
        {
            Field field = BusinessInfo.GetField(key);
            SetValue(key, value, field == null ? 0 : CurrentRowIndex(field.Entity));
        }

        public void SetValue(string key, object value, int row)
        {
            Field field = BusinessInfo.GetField(key);
            if (field == null)
            {
                DataObject[key] = value;
                return;
            }
            DynamicObject owner = GetOwner(field.Entity, row);
            if (owner == null) return;
            object stored = FormRegistry.ConvertValue(field, value, View.Context);
            BaseDataField baseData = field as BaseDataField;
            if (baseData != null)
            {
                DynamicObject reference = stored as DynamicObject;
                owner[field.PropertyName + "_Id"] = reference == null ? " " : reference[FormRegistry.GetPkProperty(reference)];
            }
            owner[field.PropertyName] = stored;
            if (_initDepth == 0 && !Filling)
            {
                DataChanged = true;
                View.RaiseDataChanged(new DataChangedEventArgs(field, key, baseData != null ? owner[field.PropertyName + "_Id"] : stored));
            }
        }

        /// <summary>The object that holds the field's value: the head, or the entry row.</summary>
        private DynamicObject GetOwner(Entity entity, int row)
        {
            if (entity == null || !(entity is EntryEntity)) return DataObject;
            DynamicObjectCollection rows = GetEntityDataObject(entity);
            return row >= 0 && row < rows.Count ? rows[row] : null;
        }

        private int CurrentRowIndex(Entity entity)
        {
            if (entity == null || !(entity is EntryEntity)) return 0;
            int index;
            return _currentRows.TryGetValue(entity.Key, out index) ? index : 0;
        }

        public void SetCurrentRow(string entryKey, int row)
        {
            _currentRows[entryKey] = row;
        }

        public int GetEntryRowCount(string entryKey)
        {
            return GetEntityDataObject(BusinessInfo.GetEntity(entryKey)).Count;
        }

        public int GetEntryCurrentRowIndex(string entryKey)
        {
            return CurrentRowIndex(BusinessInfo.GetEntity(entryKey));
        }

        public bool TryGetEntryCurrentRow(string entryKey, ref DynamicObject row, ref int rowIndex)
        {
            Entity entity = BusinessInfo.GetEntity(entryKey);
            rowIndex = CurrentRowIndex(entity);
            DynamicObjectCollection rows = GetEntityDataObject(entity);
            row = rowIndex >= 0 && rowIndex < rows.Count ? rows[rowIndex] : null;
            return row != null;
        }

        public int CreateNewEntryRow(string entryKey)
        {
            Entity entity = BusinessInfo.GetEntity(entryKey);
            DynamicObjectCollection rows = GetEntityDataObject(entity);
            rows.Add(HostOrm.NewObject(BusinessInfo, entity));
            _currentRows[entryKey] = rows.Count - 1;
            return rows.Count - 1;
        }

        public void InsertEntryRow(string entryKey, int row)
        {
            Entity entity = BusinessInfo.GetEntity(entryKey);
            DynamicObjectCollection rows = GetEntityDataObject(entity);
            rows.Insert(Math.Max(0, Math.Min(row, rows.Count)), HostOrm.NewObject(BusinessInfo, entity));
        }

        public void ClearNoDataRow()
        {
            foreach (Entity entity in BusinessInfo.Entrys.OfType<EntryEntity>())
            {
                DynamicObjectCollection rows = GetEntityDataObject(entity);
                for (int i = rows.Count - 1; i >= 0; i--)
                {
                    DynamicObject row = rows[i];
                    bool empty = entity.Fields.All(f => IsEmpty(row[f.PropertyName]));
                    if (empty) rows.RemoveAt(i);
                }
            }
        }

        private static bool IsEmpty(object value)
        {
            return value == null || string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture)) || value is bool && !(bool)value;
        }

        public DynamicObjectCollection GetEntityDataObject(Entity entity)
        {
            if (entity == null) return new DynamicObjectCollection();
            if (!(entity is EntryEntity)) return new DynamicObjectCollection(entity.DynamicObjectType) { DataObject };
            if (entity.ParentEntity != null && entity.ParentEntity is EntryEntity)
            {
                DynamicObject parentRow = GetOwner(entity.ParentEntity, CurrentRowIndex(entity.ParentEntity));
                return parentRow == null ? new DynamicObjectCollection() : (DynamicObjectCollection)parentRow[entity.EntryName];
            }
            return (DynamicObjectCollection)DataObject[entity.EntryName];
        }

        public DynamicObject GetEntityDataObject(Entity entity, int row)
        {
            DynamicObjectCollection rows = GetEntityDataObject(entity);
            return row >= 0 && row < rows.Count ? rows[row] : null;
        }
    }
}
