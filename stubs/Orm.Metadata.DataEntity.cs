// stand-in for the host platform: the shape of a data object (its type and properties)
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    /// <summary>A named property of a data object; collection properties hold a child type.</summary>
    public class DynamicProperty
    {
        public DynamicProperty(string name, Type propertyType = null, DynamicObjectType itemType = null)
        {
            Name = name;
            PropertyType = propertyType ?? typeof(object);
            ItemType = itemType;
        }

        public string Name { get; private set; }
        public Type PropertyType { get; private set; }
        public DynamicObjectType ItemType { get; private set; }
        public bool IsCollection { get { return ItemType != null; } }

        public object GetValue(DynamicObject obj)
        {
            return obj == null ? null : obj[Name];
        }

        public void SetValue(DynamicObject obj, object value)
        {
            obj[Name] = value;
        }
    }

    public class DynamicPropertyCollection : KeyedCollection<string, DynamicProperty>
    {
        public DynamicPropertyCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        protected override string GetKeyForItem(DynamicProperty item)
        {
            return item.Name;
        }

        public bool ContainsKey(string name)
        {
            return Contains(name);
        }

        public DynamicProperty TryGet(string name)
        {
            DynamicProperty property;
            return TryGetValue(name, out property) ? property : null;
        }
    }

    /// <summary>The type of a data object: its name and properties.</summary>
    public class DynamicObjectType
    {
        public DynamicObjectType(string name)
        {
            Name = name;
            Properties = new DynamicPropertyCollection();
        }

        public string Name { get; private set; }
        public DynamicPropertyCollection Properties { get; private set; }

        public DynamicProperty RegisterSimpleProperty(string name, Type propertyType = null)
        {
            DynamicProperty property = Properties.TryGet(name);
            if (property == null)
            {
                property = new DynamicProperty(name, propertyType);
                Properties.Add(property);
            }
            return property;
        }

        public DynamicProperty RegisterCollectionProperty(string name, DynamicObjectType itemType)
        {
            DynamicProperty property = Properties.TryGet(name);
            if (property == null)
            {
                property = new DynamicProperty(name, typeof(DynamicObjectCollection), itemType);
                Properties.Add(property);
            }
            return property;
        }
    }
}
