// stand-in for the host platform: data objects, their collections and data rows
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>A data object: values by property name; collection properties hold child objects.</summary>
    public class DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType dynamicObjectType)
        {
            DynamicObjectType = dynamicObjectType ?? new DynamicObjectType("DynamicObject");
        }

        public DynamicObjectType DynamicObjectType { get; private set; }

        public DynamicObject Parent { get; set; }

        public object this[string name]
        {
            get
            {
                object value;
                if (_values.TryGetValue(name, out value)) return value;
                DynamicProperty property = DynamicObjectType.Properties.TryGet(name);
                if (property != null && property.IsCollection)
                {
                    DynamicObjectCollection items = new DynamicObjectCollection(property.ItemType, this);
                    _values[name] = items;
                    return items;
                }
                // A name that is neither stored nor a collection property of the type gives null
                // in this stub, while the platform's data object throws when the name is not a
                // property of its type.
                return null;
            }
            set
            {
                // The stub registers an unknown name as a new simple property of the shared type,
                // typed by the value given (or untyped for null), so every object of that type
                // gains it; the platform's data object does not add properties on assignment and
                // throws for a name its type lacks.
                if (!DynamicObjectType.Properties.Contains(name))
                {
                    DynamicObjectType.RegisterSimpleProperty(name, value == null ? null : value.GetType());
                }
                _values[name] = value;
            }
        }

        /// <summary>The value of the property at this position of the type.</summary>
        public object this[int index]
        {
            get { return this[DynamicObjectType.Properties[index].Name]; }
            set { this[DynamicObjectType.Properties[index].Name] = value; }
        }

        public object this[DynamicProperty property]
        {
            get { return this[property.Name]; }
            set { this[property.Name] = value; }
        }

        public bool Contains(string name)
        {
            return _values.ContainsKey(name) || DynamicObjectType.Properties.Contains(name);
        }

        public IEnumerable<string> GetNames()
        {
            return _values.Keys;
        }
    }

    /// <summary>The child objects of a collection property, or the rows of a query.</summary>
    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        public DynamicObjectCollection(DynamicObjectType dynamicCollectionItemPropertyType, object parent = null)
        {
            DynamicCollectionItemPropertyType = dynamicCollectionItemPropertyType;
            Parent = parent as DynamicObject;
        }

        public DynamicObjectCollection() : this(null, null)
        {
        }

        public DynamicObjectType DynamicCollectionItemPropertyType { get; private set; }

        public DynamicObject Parent { get; private set; }

        protected override void InsertItem(int index, DynamicObject item)
        {
            if (item != null && Parent != null) item.Parent = Parent;
            base.InsertItem(index, item);
        }
    }

    /// <summary>A data object seen as a row of named values.</summary>
    public class DynamicObjectDataRow
    {
        public DynamicObjectDataRow(DynamicObject dataEntity)
        {
            DynamicObject = dataEntity;
        }

        public DynamicObject DynamicObject { get; private set; }

        public object this[string name]
        {
            get { return DynamicObject[name]; }
            set { DynamicObject[name] = value; }
        }
    }
}
