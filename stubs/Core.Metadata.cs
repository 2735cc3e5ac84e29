// stand-in for the host platform: Kingdee.BOS.Core.Metadata
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    /// <summary>A named part of a form's metadata: the form itself, an entity or a field.</summary>
    public class Element
    {
        public string Id { get; set; }
        public string Key { get; set; }
        public LocaleValue Name { get; set; } = new LocaleValue();
    }

    /// <summary>The kinds of an entity (<see cref="Entity.EntityType"/> is an int holding one of these).</summary>
    public static class EntityType
    {
        /// <summary>The bill head and sub heads: one row per bill.</summary>
        public const int MainEntity = 0;
        /// <summary>An entry under the head: many rows per bill.</summary>
        public const int EntryEntity = 1;
        /// <summary>An entry under an entry (sub entries and link entries).</summary>
        public const int SubEntryEntity = 2;
    }

    /// <summary>The metadata of a form: its id, subsystem and business info.</summary>
    public class FormMetadata
    {
        public FormMetadata() : this(new BusinessInfo())
        {
        }

        public FormMetadata(BusinessInfo businessInfo)
        {
            BusinessInfo = businessInfo ?? new BusinessInfo();
        }

        /// <summary>The vendor that owns the form; null for the platform's own forms.</summary>
        public ISV ISV { get; set; }

        /// <summary>The form id; the same as the id of the business info's form.</summary>
        public string Id
        {
            get { return BusinessInfo.GetForm().Id; }
            set { BusinessInfo.GetForm().Id = value; }
        }

        public string SubSystemId { get; set; }
        public BusinessInfo BusinessInfo { get; set; }
    }

    /// <summary>The business part of a form's metadata: the form element, its entities and their fields.</summary>
    public class BusinessInfo
    {
        public BusinessInfo() : this(new Form())
        {
        }

        public BusinessInfo(Form form)
        {
            Form = form ?? new Form();
        }

        public Form Form { get; set; }

        /// <summary>Every entity of the form, the head first, then sub heads, entries, sub entries and link entries.</summary>
        public List<Entity> Entrys { get; set; } = new List<Entity>();

        /// <summary>Key of the bill number field (empty when the form has none).</summary>
        public string BillNoFieldKey { get; set; }

        /// <summary>Key of the bill status field; when empty the first <see cref="BillStatusField"/> is used.</summary>
        public string BillStatusFieldKey { get; set; }

        public Form GetForm()
        {
            return Form;
        }

        /// <summary>Adds an entity (with its fields) and returns it.</summary>
        public T Add<T>(T entity) where T : Entity
        {
            Entrys.Add(entity);
            Bind();
            return entity;
        }

        public Entity GetEntity(string key)
        {
            Bind();
            return Entrys.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public EntryEntity GetEntryEntity(string key)
        {
            return GetEntity(key) as EntryEntity;
        }

        public Field GetField(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            return GetFieldList().FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public List<Field> GetFieldList()
        {
            Bind();
            return Entrys.SelectMany(e => e.Fields).ToList();
        }

        /// <summary>The form, an entity or a field with this key (or id, for the form).</summary>
        public Element GetElement(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (string.Equals(Form.Key, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Form.Id, key, StringComparison.OrdinalIgnoreCase))
            {
                return Form;
            }
            Element entity = GetEntity(key);
            return entity ?? GetField(key);
        }

        public Field GetBillNoField()
        {
            return string.IsNullOrEmpty(BillNoFieldKey) ? null : GetField(BillNoFieldKey);
        }

        public Field GetBillStatusField()
        {
            if (!string.IsNullOrEmpty(BillStatusFieldKey)) return GetField(BillStatusFieldKey);
            return GetFieldList().FirstOrDefault(f => f is BillStatusField);
        }

        /// <summary>The data object type of the bill: the head entity's type, with the entries as collection properties.</summary>
        public DynamicObjectType GetDynamicObjectType()
        {
            Bind();
            Entity head = Entrys.FirstOrDefault();
            return head == null ? null : head.DynamicObjectType;
        }

        /// <summary>Ties fields to their entities and entities to their parents (the head when none is given).</summary>
        private void Bind()
        {
            Entity head = Entrys.FirstOrDefault(e => e is HeadEntity) ?? Entrys.FirstOrDefault();
            foreach (Entity entity in Entrys)
            {
                entity.Owner = this;
                foreach (Field field in entity.Fields)
                {
                    if (field.Entity == null) field.Entity = entity;
                }
                if (entity != head && entity.ParentEntity == null && head != null)
                {
                    entity.ParentEntity = head;
                }
            }
        }
    }

    /// <summary>The metadata of a business flow (model type 770).</summary>
    public class BusinessFlowMetadata
    {
        public string Id { get; set; }
        public LocaleValue Name { get; set; } = new LocaleValue();
        public string ObjectTypeId { get; set; }
        public FlowElement Flow { get; set; }
        public string DesignerXml { get; set; }
    }

    /// <summary>One item of a combo box: value, caption and order, kept in a data object.</summary>
    public class EnumItem
    {
        public static readonly DynamicObjectType EnumItemType = CreateEnumItemType();

        public EnumItem() : this(new DynamicObject(EnumItemType))
        {
        }

        public EnumItem(DynamicObject dataEntity)
        {
            DataEntity = dataEntity ?? new DynamicObject(EnumItemType);
        }

        public DynamicObject DataEntity { get; private set; }

        public string EnumId
        {
            get { return DataEntity["EnumId"] as string; }
            set { DataEntity["EnumId"] = value; }
        }

        public string Value
        {
            get { return DataEntity["Value"] as string; }
            set { DataEntity["Value"] = value; }
        }

        public LocaleValue Caption
        {
            get { return DataEntity["Caption"] as LocaleValue; }
            set { DataEntity["Caption"] = value; }
        }

        public int Seq
        {
            get { object seq = DataEntity["Seq"]; return seq == null ? 0 : System.Convert.ToInt32(seq); }
            set { DataEntity["Seq"] = value; }
        }

        private static DynamicObjectType CreateEnumItemType()
        {
            DynamicObjectType type = new DynamicObjectType("EnumItem");
            type.RegisterSimpleProperty("EnumId", typeof(string));
            type.RegisterSimpleProperty("Value", typeof(string));
            type.RegisterSimpleProperty("Caption", typeof(LocaleValue));
            type.RegisterSimpleProperty("Seq", typeof(int));
            return type;
        }
    }

    /// <summary>Names of host parameters and ids the host fixes.</summary>
    public static class FormConst
    {
        /// <summary>The user id of the stand-in's administrator account.</summary>
        public const long AdministratorID = 1;
        /// <summary>The subsystem id of the business flow.</summary>
        public const string BFSubSysId = "BF";
        /// <summary>Custom parameter key under which a list gets the plug-ins it runs.</summary>
        public const string PlugIns = "PlugIns";
    }

    /// <summary>The host's cache of form metadata.</summary>
    public static class FormMetaDataCache
    {
        public static FormMetadata GetCachedFormMetaData(Context ctx, string formId)
        {
            return Kingdee.BOS.Host.FormRegistry.GetMetadata(formId);
        }
    }

    /// <summary>The services a form runs with, by service type.</summary>
    public class FormServiceProvider : IResourceServiceProvider
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public void Add(Type serviceType, object service)
        {
            _services[serviceType] = service;
        }
    }

    /// <summary>The model service a form is given through its service provider.</summary>
    public interface IDynamicFormModelService
    {
    }

    /// <summary>A filter on a form's data: filter items, each on an entity.</summary>
    public class OQLFilter : List<OQLFilterHeadEntityItem>
    {
        public static OQLFilter CreateHeadEntityFilter(string filterString)
        {
            OQLFilter filter = new OQLFilter();
            filter.Add(new OQLFilterHeadEntityItem { FilterString = filterString });
            return filter;
        }
    }

    /// <summary>One filter text on an entity (the head, "FBillHead", unless set).</summary>
    public class OQLFilterHeadEntityItem
    {
        public string EntityKey { get; set; } = "FBillHead";
        public string FilterString { get; set; }
    }

    /// <summary>One selected field of a query, by key.</summary>
    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            Key = key;
        }

        public string Key { get; set; }
    }

    /// <summary>A row of a downstream document linked to a given document.</summary>
    public class TargetEntityInfo
    {
        public string FormId { get; set; }
        public string EntityKey { get; set; }
        public long TargetId { get; set; }
        public string DataStatus { get; set; }
    }

    /// <summary>A node of a tree control.</summary>
    public class TreeNode
    {
        public string id { get; set; }
        public string text { get; set; }
        public string parentid { get; set; }
        public string xtype { get; set; }
        public List<TreeNode> children { get; set; } = new List<TreeNode>();
    }

    /// <summary>Query helpers: filters and query parameters built from entities and ids.</summary>
    public static class QueryUtil
    {
        /// <summary>
        /// The list filter selecting the given rows of an entity: " {entity key}_{row key field} IN (ids) "
        /// (the head's row key is the form's primary key). The stand-in always writes the ids into
        /// the text, so the parameter part is null.
        /// </summary>
        public static Tuple<string, SqlParam> GetFilterByEntity(Entity entity, List<long> ids, bool useSqlParam)
        {
            string pk = entity.EntryPkFieldName;
            if (string.IsNullOrWhiteSpace(pk) && entity.Owner != null)
            {
                pk = entity.Owner.GetForm().PkFieldName;
            }
            string filter = ids == null || ids.Count == 0
                ? " 1 = 0 "
                : string.Format(" {0}_{1} IN ({2}) ", entity.Key, pk, string.Join(",", ids));
            return new Tuple<string, SqlParam>(filter, null);
        }

        /// <summary>A query selecting the given columns of the documents whose primary key is one of the ids.</summary>
        public static QueryBuilderParemeter BuilderQueryParam(string pkFieldName, IEnumerable<long> ids, IEnumerable<string> columns)
        {
            QueryBuilderParemeter para = new QueryBuilderParemeter();
            List<long> idList = ids == null ? new List<long>() : ids.ToList();
            para.FilterClauseWihtKey = idList.Count == 0
                ? " 1 = 0 "
                : string.Format(" {0} IN {1} ", pkFieldName, Kingdee.BOS.Host.HostDatabase.InList(para.SqlParams, idList));
            if (columns != null)
            {
                foreach (string column in columns)
                {
                    para.SelectItems.Add(new SelectorItemInfo(column));
                }
            }
            return para;
        }
    }

    /// <summary>Reads the variables (field keys) of a calculation formula.</summary>
    public static class CalcExprParser
    {
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "and", "or", "not", "in", "is", "if", "else", "true", "false", "null", "none"
        };

        /// <summary>
        /// The distinct names in the formula, in order of first use, that are not function names
        /// (a name followed by "("), keywords or text inside quotes.
        /// </summary>
        public static string[] GetExprVariables(string formula)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(formula)) return result.ToArray();
            int i = 0;
            while (i < formula.Length)
            {
                char c = formula[i];
                if (c == '\'' || c == '"')
                {
                    int end = formula.IndexOf(c, i + 1);
                    i = end < 0 ? formula.Length : end + 1;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    StringBuilder name = new StringBuilder();
                    while (i < formula.Length && (char.IsLetterOrDigit(formula[i]) || formula[i] == '_' || formula[i] == '.'))
                    {
                        name.Append(formula[i]);
                        i++;
                    }
                    int next = i;
                    while (next < formula.Length && char.IsWhiteSpace(formula[next])) next++;
                    bool isFunction = next < formula.Length && formula[next] == '(';
                    string variable = name.ToString().TrimEnd('.');
                    if (!isFunction && !Keywords.Contains(variable) && !result.Contains(variable))
                    {
                        result.Add(variable);
                    }
                }
                else if (char.IsDigit(c))
                {
                    while (i < formula.Length && (char.IsLetterOrDigit(formula[i]) || formula[i] == '.')) i++;
                }
                else
                {
                    i++;
                }
            }
            return result.ToArray();
        }
    }
}
