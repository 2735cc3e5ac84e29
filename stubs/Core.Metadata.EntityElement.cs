// stand-in for the host platform: Kingdee.BOS.Core.Metadata.EntityElement
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    /// <summary>
    /// A table of a form: its fields, its table and row key, and the data object type of its rows.
    /// An entity under another one is a collection property (named <see cref="EntryName"/>) of its
    /// parent's type.
    /// </summary>
    public class Entity : Element
    {
        private DynamicObjectType _dynamicObjectType;
        private DynamicProperty _dynamicProperty;
        private string _entryName;
        private string _pkPropertyName;

        /// <summary>One of the <see cref="Kingdee.BOS.Core.Metadata.EntityType"/> constants.</summary>
        public int EntityType { get; set; } = Kingdee.BOS.Core.Metadata.EntityType.MainEntity;

        public string TableName { get; set; }

        /// <summary>The row key column of an entry (blank for the head, whose key is the form's primary key).</summary>
        public string EntryPkFieldName { get; set; }

        /// <summary>The property of a row that holds its key (the head's key or the entry key column); "Id" unless set.</summary>
        public string PkPropertyName
        {
            get { return string.IsNullOrEmpty(_pkPropertyName) ? "Id" : _pkPropertyName; }
            set { _pkPropertyName = value; }
        }

        /// <summary>The name of the collection property holding this entity's rows; the key unless set.</summary>
        public string EntryName
        {
            get { return string.IsNullOrEmpty(_entryName) ? Key : _entryName; }
            set { _entryName = value; }
        }

        /// <summary>The entity this one's rows belong to (null for the head).</summary>
        public Entity ParentEntity { get; set; }

        public List<Field> Fields { get; set; } = new List<Field>();

        /// <summary>The business info this entity was bound to (set by the business info).</summary>
        internal BusinessInfo Owner { get; set; }

        /// <summary>The type of this entity's rows: one property per field, one collection per child entity.</summary>
        public DynamicObjectType DynamicObjectType
        {
            get
            {
                if (_dynamicObjectType == null)
                {
                    _dynamicObjectType = new DynamicObjectType(Key ?? "Entity");
                    foreach (Field item in Fields)
                    {
                        item.RegisterProperties(_dynamicObjectType);
                    }
                    if (Owner != null)
                    {
                        foreach (Entity child in Owner.Entrys)
                        {
                            if (child != this && child.ParentEntity == this)
                            {
                                _dynamicObjectType.RegisterCollectionProperty(child.EntryName, child.DynamicObjectType);
                            }
                        }
                    }
                }
                return _dynamicObjectType;
            }
            set { _dynamicObjectType = value; }
        }

        /// <summary>The collection property of the parent's type that holds this entity's rows (null for the head).</summary>
        public DynamicProperty DynamicProperty
        {
            get
            {
                if (_dynamicProperty == null && ParentEntity != null)
                {
                    _dynamicProperty = ParentEntity.DynamicObjectType.RegisterCollectionProperty(EntryName, DynamicObjectType);
                }
                return _dynamicProperty;
            }
            set { _dynamicProperty = value; }
        }

        /// <summary>Adds a field to this entity and returns it.</summary>
        public T AddField<T>(T field) where T : Field
        {
            field.Entity = this;
            Fields.Add(field);
            return field;
        }
    }

    /// <summary>The bill head.</summary>
    public class HeadEntity : Entity
    {
        public HeadEntity()
        {
            Key = "FBillHead";
            EntityType = Kingdee.BOS.Core.Metadata.EntityType.MainEntity;
        }
    }

    /// <summary>A sub head: one more row per bill, under the head.</summary>
    public class SubHeadEntity : Entity
    {
        public SubHeadEntity()
        {
            EntityType = Kingdee.BOS.Core.Metadata.EntityType.MainEntity;
        }
    }

    /// <summary>An entry: many rows per bill.</summary>
    public class EntryEntity : Entity
    {
        public EntryEntity()
        {
            EntityType = Kingdee.BOS.Core.Metadata.EntityType.EntryEntity;
        }
    }

    /// <summary>An entry under an entry.</summary>
    public class SubEntryEntity : EntryEntity
    {
        public SubEntryEntity()
        {
            EntityType = Kingdee.BOS.Core.Metadata.EntityType.SubEntryEntity;
        }
    }

    /// <summary>
    /// The link rows of an entry: for each row, the upstream rows it came from (source table, bill
    /// and row ids, flow, flow line and rule).
    /// </summary>
    public class LinkEntity : SubEntryEntity
    {
        private string _parentEntityKey;

        /// <summary>The key of the entry whose rows the links belong to.</summary>
        public string ParentEntityKey
        {
            get { return !string.IsNullOrEmpty(_parentEntityKey) ? _parentEntityKey : ParentEntity?.Key; }
            set { _parentEntityKey = value; }
        }

        public string SrcBillNoKey { get; set; }
        public string SrcBillTypeKey { get; set; }

        public string FlowIdFieldKey() { return LinkFieldKey("FFlowId"); }
        public string FlowLineIdFieldKey() { return LinkFieldKey("FFlowLineId"); }
        public string RuleIdFieldKey() { return LinkFieldKey("FRuleId"); }
        public string STableNameFieldKey() { return LinkFieldKey("FSTableName"); }
        public string SBillIdFieldKey() { return LinkFieldKey("FSBillId"); }
        public string SIdKey() { return LinkFieldKey("FSId"); }

        /// <summary>The key of this entity's field on the given column; "{Key}_{column}" when there is none.</summary>
        private string LinkFieldKey(string column)
        {
            foreach (Field field in Fields)
            {
                if (string.Equals(field.FieldName, column, StringComparison.OrdinalIgnoreCase)) return field.Key;
            }
            return Key + "_" + column;
        }
    }
}
