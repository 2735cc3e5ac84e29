// stand-in for the host platform: Kingdee.BOS.Core.Metadata.FieldElement
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.StatusElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    /// <summary>A field of an entity: its key, caption, column and the property that holds its value.</summary>
    public class Field : Element
    {
        private string _propertyName;
        private string _entityKey;
        private DynamicProperty _dynamicProperty;

        /// <summary>The column of the entity's table (blank for a field with no column).</summary>
        public string FieldName { get; set; }

        /// <summary>The property of a row that holds the value; the key unless set.</summary>
        public string PropertyName
        {
            get { return string.IsNullOrEmpty(_propertyName) ? Key : _propertyName; }
            set { _propertyName = value; }
        }

        public Entity Entity { get; set; }

        public string EntityKey
        {
            get { return Entity != null ? Entity.Key : _entityKey; }
            set { _entityKey = value; }
        }

        /// <summary>The default value of the field (null when it has none).</summary>
        public FieldDefValue DefValue { get; set; }

        /// <summary>Whether copying a bill copies this field's value.</summary>
        public bool AllowCopy { get; set; }

        public bool IsCopyControl()
        {
            return AllowCopy;
        }

        /// <summary>The type of the value a row holds for this field.</summary>
        public virtual Type ValueType
        {
            get { return typeof(object); }
        }

        public DynamicProperty DynamicProperty
        {
            get
            {
                if (_dynamicProperty == null)
                {
                    _dynamicProperty = Entity != null
                        ? Entity.DynamicObjectType.Properties.TryGet(PropertyName) ?? Entity.DynamicObjectType.RegisterSimpleProperty(PropertyName, ValueType)
                        : new DynamicProperty(PropertyName, ValueType);
                }
                return _dynamicProperty;
            }
            set { _dynamicProperty = value; }
        }

        /// <summary>Registers the properties this field's value needs on a row type.</summary>
        public virtual void RegisterProperties(DynamicObjectType type)
        {
            type.RegisterSimpleProperty(PropertyName, ValueType);
        }
    }

    /// <summary>The default value of a field.</summary>
    public class FieldDefValue
    {
        public FieldDefValue(object value)
        {
            Value = value;
        }

        public object Value { get; set; }
    }

    /// <summary>The form a base data field looks up.</summary>
    public class LookUpObject
    {
        public string FormId { get; set; }
    }

    /// <summary>A property of the referenced object of a base data field.</summary>
    public class RefProperty
    {
        public RefProperty(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; set; }
    }

    /// <summary>
    /// A reference to a document of another form. Its column holds the referenced id; the row
    /// property "{PropertyName}_Id" holds the id and "{PropertyName}" the referenced object.
    /// </summary>
    public class BaseDataField : Field
    {
        private DynamicObjectType _refFormDynamicObjectType;

        public LookUpObject LookUpObject { get; set; }

        public RefProperty NumberProperty { get; set; } = new RefProperty("Number");
        public RefProperty NameProperty { get; set; } = new RefProperty("Name");

        public override Type ValueType
        {
            get { return typeof(DynamicObject); }
        }

        /// <summary>The property holding the referenced id.</summary>
        public DynamicProperty RefIDDynamicProperty
        {
            get
            {
                string name = PropertyName + "_Id";
                if (Entity == null) return new DynamicProperty(name);
                return Entity.DynamicObjectType.Properties.TryGet(name) ?? Entity.DynamicObjectType.RegisterSimpleProperty(name);
            }
        }

        /// <summary>The type of the referenced objects (id, number and name unless set).</summary>
        public DynamicObjectType RefFormDynamicObjectType
        {
            get
            {
                if (_refFormDynamicObjectType == null)
                {
                    _refFormDynamicObjectType = new DynamicObjectType(LookUpObject != null && !string.IsNullOrEmpty(LookUpObject.FormId) ? LookUpObject.FormId : PropertyName);
                    _refFormDynamicObjectType.RegisterSimpleProperty("Id");
                    _refFormDynamicObjectType.RegisterSimpleProperty(NumberProperty.PropertyName);
                    _refFormDynamicObjectType.RegisterSimpleProperty(NameProperty.PropertyName, typeof(LocaleValue));
                }
                return _refFormDynamicObjectType;
            }
            set { _refFormDynamicObjectType = value; }
        }

        /// <summary>
        /// A value of the referenced object, by property name or by field key (a key "FName" reads
        /// the property "Name").
        /// </summary>
        public object GetRefPropertyValue(DynamicObject refObject, string key)
        {
            if (refObject == null || string.IsNullOrEmpty(key)) return null;
            if (refObject.Contains(key)) return refObject[key];
            if (key.Length > 1 && (key[0] == 'F' || key[0] == 'f') && char.IsUpper(key[1]))
            {
                return refObject[key.Substring(1)];
            }
            return refObject[key];
        }

        public override void RegisterProperties(DynamicObjectType type)
        {
            type.RegisterSimpleProperty(PropertyName, typeof(DynamicObject));
            type.RegisterSimpleProperty(PropertyName + "_Id");
        }
    }

    /// <summary>The bill type of a bill (a reference to a bill type).</summary>
    public class BillTypeField : BaseDataField
    {
    }

    /// <summary>The organisation a bill belongs to (a reference to an organisation).</summary>
    public class OrgField : BaseDataField
    {
    }

    /// <summary>The status of a bill: one of its status items.</summary>
    public class BillStatusField : Field
    {
        public List<StatusItem> StatusItems { get; set; } = new List<StatusItem>();

        public override Type ValueType
        {
            get { return typeof(string); }
        }
    }

    /// <summary>An image.</summary>
    public class ImageField : Field
    {
    }

    /// <summary>Text in several languages.</summary>
    public class MultiLangTextField : Field
    {
        public override Type ValueType
        {
            get { return typeof(LocaleValue); }
        }
    }

    /// <summary>A field standing for another one (it has no value of its own).</summary>
    public class ProxyField : Field
    {
    }
}
