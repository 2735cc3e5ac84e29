// stand-in for the host platform: the form registry (form files -> form metadata; each form listed in T_META_OBJECTTYPE)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.StatusElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Host
{
    /// <summary>A text field (value a string).</summary>
    public class TextField : Field
    {
        public override Type ValueType { get { return typeof(string); } }
    }

    /// <summary>An integer field (value an int).</summary>
    public class IntegerField : Field
    {
        public override Type ValueType { get { return typeof(int); } }
    }

    /// <summary>A 64-bit integer field (value a long).</summary>
    public class LongField : Field
    {
        public override Type ValueType { get { return typeof(long); } }
    }

    /// <summary>A decimal field (value a decimal).</summary>
    public class DecimalField : Field
    {
        public override Type ValueType { get { return typeof(decimal); } }
    }

    /// <summary>A date field (value a DateTime, or null).</summary>
    public class DateField : Field
    {
        public override Type ValueType { get { return typeof(DateTime); } }
    }

    /// <summary>A check box (value a bool).</summary>
    public class CheckBoxField : Field
    {
        public override Type ValueType { get { return typeof(bool); } }
    }

    /// <summary>A combo box (value the item's value as a string).</summary>
    public class ComboField : Field
    {
        public List<EnumItem> Items { get; } = new List<EnumItem>();
        public override Type ValueType { get { return typeof(string); } }
    }

    /// <summary>A bar item, entry bar item or control of a form file: key, type, caption and bound operation.</summary>
    public class FormItem
    {
        public string Key { get; set; }
        public string Type { get; set; }
        public string Caption { get; set; }
        public string Operation { get; set; }
        /// <summary>The item as written in the file (for anything else it says).</summary>
        public JObject Json { get; set; }
    }

    /// <summary>A registered form: what its file says, and the metadata built from it.</summary>
    public class FormInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>"dynamic", "bill" or "list".</summary>
        public string Kind { get; set; }
        public string SubSystem { get; set; }
        public string File { get; set; }
        public List<string> PlugIns { get; } = new List<string>();
        public List<FormItem> BarItems { get; } = new List<FormItem>();
        public List<FormItem> EntryBarItems { get; } = new List<FormItem>();
        public List<FormItem> Controls { get; } = new List<FormItem>();
        public FormMetadata Metadata { get; set; }
        public JObject Json { get; set; }
    }

    /// <summary>
    /// Reads the form files (their format: README, "Forms") of every <c>Forms</c> folder next to a loaded assembly and of the
    /// folders given to <see cref="AddFolder"/>, builds their metadata and lists each form in
    /// T_META_OBJECTTYPE (again whenever the database's tables are created). A later file with the
    /// same id replaces the earlier one.
    /// </summary>
    public static class FormRegistry
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, FormInfo> Forms = new Dictionary<string, FormInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Scanned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> Pending = new List<string>();
        private static readonly ConditionalWeakTable<DynamicObjectType, Entity> Types = new ConditionalWeakTable<DynamicObjectType, Entity>();
        private static bool _started;

        /// <summary>The metadata of a form, or null when no form file has this id.</summary>
        public static FormMetadata GetMetadata(string formId)
        {
            FormInfo info = GetFormInfo(formId);
            return info == null ? null : info.Metadata;
        }

        public static FormInfo GetFormInfo(string formId)
        {
            if (string.IsNullOrWhiteSpace(formId)) return null;
            Scan();
            lock (Sync)
            {
                FormInfo info;
                return Forms.TryGetValue(formId.Trim(), out info) ? info : null;
            }
        }

        /// <summary>Reads (again) every *.json of the folder.</summary>
        public static void AddFolder(string dir)
        {
            Start();
            string full = Path.GetFullPath(dir);
            lock (Sync)
            {
                Scanned.Remove(full);
                Pending.Add(full);
            }
            Scan();
        }

        /// <summary>Registers one form file's text; lists the form in T_META_OBJECTTYPE.</summary>
        private static FormInfo Register(string json, string file)
        {
            FormInfo info = Build(JObject.Parse(json));
            info.File = file;
            lock (Sync) Forms[info.Id] = info;
            List(info);
            return info;
        }

        /// <summary>Called by the host database after it created its tables: lists every form there.</summary>
        internal static void OnTablesCreated()
        {
            Scan();
            List<FormInfo> all;
            lock (Sync) all = Forms.Values.ToList();
            foreach (FormInfo info in all) List(info);
        }

        private static void List(FormInfo info)
        {
            JObject j = info.Json;
            HostDatabase.Execute("INSERT OR REPLACE INTO T_META_OBJECTTYPE (FID, FNAME, FSUBSYSID, FMODELTYPEID, FTABLENAME) VALUES (@id, @name, @sub, @model, @table)", new[]
            {
                new SqlParam("@id", KDDbType.String, info.Id),
                new SqlParam("@name", KDDbType.String, info.Name),
                new SqlParam("@sub", KDDbType.String, info.SubSystem),
                new SqlParam("@model", KDDbType.Int32, (int?)j["modelTypeId"]),
                new SqlParam("@table", KDDbType.String, (string)j["table"])
            });
        }

        private static void Start()
        {
            lock (Sync)
            {
                if (_started) return;
                _started = true;
                Pending.Add(Path.Combine(AppContext.BaseDirectory, "Forms"));
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) AddAssembly(asm);
                AppDomain.CurrentDomain.AssemblyLoad += (s, e) => { lock (Sync) AddAssembly(e.LoadedAssembly); };
            }
        }

        private static void AddAssembly(System.Reflection.Assembly asm)
        {
            if (asm.IsDynamic || string.IsNullOrEmpty(asm.Location)) return;
            Pending.Add(Path.Combine(Path.GetDirectoryName(asm.Location), "Forms"));
        }

        private static void Scan()
        {
            Start();
            List<string> folders;
            lock (Sync)
            {
                folders = Pending.Select(Path.GetFullPath).Where(f => Scanned.Add(f)).ToList();
                Pending.Clear();
            }
            foreach (string folder in folders.Where(Directory.Exists))
            {
                foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                {
                    try
                    {
                        Register(File.ReadAllText(file), file);
                    }
                    catch (Exception ex) when (ex is Newtonsoft.Json.JsonException || ex is FormatException || ex is InvalidCastException)
                    {
                        throw new InvalidOperationException("form file " + file + ": " + ex.Message, ex);
                    }
                }
            }
        }

        // ------------------------------------------------------------------ building the metadata

        private static FormInfo Build(JObject j)
        {
            string id = (string)j["id"];
            if (string.IsNullOrWhiteSpace(id)) throw new FormatException("a form file needs an id");
            string table = (string)j["table"];
            bool hasTable = !string.IsNullOrWhiteSpace(table);
            var info = new FormInfo { Id = id, Name = (string)j["name"] ?? id, Kind = (string)j["kind"] ?? "dynamic", SubSystem = (string)j["subsystem"], Json = j };

            Form form = new Form { Id = id, Key = id, Name = new LocaleValue(info.Name), PkFieldName = (string)j["pk"] ?? "FID" };
            form.SupportPermissionControl = (int?)j["supportPermissionControl"] ?? 0;
            foreach (JObject op in Items(j, "operations"))
            {
                string key = (string)op["key"];
                form.Operations[key] = new FormOperation
                {
                    Operation = key,
                    OperationName = new LocaleValue((string)op["name"] ?? key),
                    ConfirmInfo = op["confirm"] == null ? null : new LocaleValue((string)op["confirm"])
                };
            }
            int order = 0;
            foreach (JToken p in j["plugins"] ?? new JArray())
            {
                info.PlugIns.Add((string)p);
                var element = new PlugInElement { ClassName = (string)p, OrderIndex = order++ };
                if (info.Kind == "list") form.ListPlugIns.Add(element); else form.PlugIns.Add(element);
            }

            var bi = new BusinessInfo(form) { BillNoFieldKey = (string)j["billNoField"], BillStatusFieldKey = (string)j["billStatusField"] };
            var head = new HeadEntity { Id = "FBillHead", TableName = hasTable ? table : null, EntryPkFieldName = "", PkPropertyName = (string)j["pkProperty"] };
            head.Name = new LocaleValue(info.Name);
            AddFields(head, j, hasTable);
            bi.Add(head);
            var subs = new List<Tuple<JObject, Entity>>();
            foreach (JObject e in Items(j, "entries"))
            {
                // "subHead": one row per bill (a sub head entity), else many rows (an entry)
                Entity entry = (bool?)e["subHead"] == true ? BuildEntity(new SubHeadEntity(), e, head, "FEntryID") : (Entity)BuildEntity(new EntryEntity(), e, head, "FEntryID");
                bi.Add(entry);
                foreach (JObject s in Items(e, "subEntries")) subs.Add(Tuple.Create(s, (Entity)entry));
            }
            foreach (Tuple<JObject, Entity> s in subs)
            {
                bool link = (bool?)s.Item1["link"] ?? false;
                SubEntryEntity sub = BuildEntity(link ? new LinkEntity() : new SubEntryEntity(), s.Item1, s.Item2, "FDetailID");
                if (sub is LinkEntity le)
                {
                    le.SrcBillNoKey = (string)s.Item1["srcBillNoKey"];
                    le.SrcBillTypeKey = (string)s.Item1["srcBillTypeKey"];
                    form.LinkSet.LinkEntitys.Add(le);
                }
                bi.Add(sub);
            }
            BuildTypes(bi, id);

            var meta = new FormMetadata(bi) { SubSystemId = info.SubSystem };
            if (j["isv"] != null) meta.ISV = new ISV { Name = (string)j["isv"] };
            info.Metadata = meta;
            info.BarItems.AddRange(Items(j, "barItems").Select(ToItem));
            info.EntryBarItems.AddRange(Items(j, "entryBarItems").Select(ToItem));
            info.Controls.AddRange(Items(j, "controls").Select(ToItem));
            return info;
        }

        private static IEnumerable<JObject> Items(JObject j, string name)
        {
            return (j[name] as JArray ?? new JArray()).OfType<JObject>();
        }

        private static FormItem ToItem(JObject o)
        {
            return new FormItem { Key = (string)o["key"], Type = (string)o["type"], Caption = (string)o["caption"], Operation = (string)o["operation"], Json = o };
        }

        private static T BuildEntity<T>(T entity, JObject e, Entity parent, string defaultPk) where T : Entity
        {
            string table = (string)e["table"];
            entity.Key = (string)e["key"];
            entity.Id = entity.Key;
            entity.Name = new LocaleValue((string)e["name"] ?? entity.Key);
            entity.TableName = string.IsNullOrWhiteSpace(table) ? null : table;
            entity.EntryPkFieldName = (string)e["pk"] ?? defaultPk;
            entity.PkPropertyName = (string)e["pkProperty"];
            entity.ParentEntity = parent;
            AddFields(entity, e, entity.TableName != null);
            return entity;
        }

        private static void AddFields(Entity entity, JObject j, bool hasTable)
        {
            foreach (JObject f in Items(j, "fields")) entity.AddField(BuildField(f, hasTable));
        }

        private static Field BuildField(JObject j, bool hasTable)
        {
            string key = (string)j["key"];
            string type = ((string)j["type"] ?? "text").ToLowerInvariant();
            Field field;
            switch (type)
            {
                case "text": field = new TextField(); break;
                case "multilang": field = new MultiLangTextField(); break;
                case "integer": field = new IntegerField(); break;
                case "long": field = new LongField(); break;
                case "decimal": field = new DecimalField(); break;
                case "date": field = new DateField(); break;
                case "checkbox": field = new CheckBoxField(); break;
                case "combo": field = new ComboField(); break;
                case "basedata": field = new BaseDataField(); break;
                case "billtype": field = new BillTypeField(); break;
                case "org": field = new OrgField(); break;
                case "billstatus": field = new BillStatusField(); break;
                case "image": field = new ImageField(); break;
                case "proxy": field = new ProxyField(); break;
                default: throw new FormatException("field " + key + ": unknown type " + type);
            }
            field.Key = key;
            field.Id = key;
            field.Name = new LocaleValue((string)j["name"] ?? key);
            field.FieldName = j["column"] != null ? (string)j["column"] : hasTable ? key.ToUpperInvariant() : "";
            field.PropertyName = (string)j["property"];
            field.AllowCopy = (bool?)j["allowCopy"] ?? false;
            if (j["default"] != null) field.DefValue = new FieldDefValue(((JValue)j["default"]).Value);
            if (field is BaseDataField bd) bd.LookUpObject = new LookUpObject { FormId = (string)j["lookup"] };
            int seq = 0;
            foreach (JArray item in (j["items"] as JArray ?? new JArray()).OfType<JArray>())
            {
                string value = (string)item[0], caption = item.Count > 1 ? (string)item[1] : value;
                if (field is ComboField combo) combo.Items.Add(new EnumItem { EnumId = value, Value = value, Caption = new LocaleValue(caption), Seq = seq++ });
                if (field is BillStatusField status) status.StatusItems.Add(new StatusItem { StatusValue = value, StatusName = new LocaleValue(caption) });
            }
            return field;
        }

        /// <summary>Each entity's row type: the key property first, then the fields, then the child entities' collections.</summary>
        private static void BuildTypes(BusinessInfo bi, string formId)
        {
            foreach (Entity e in bi.Entrys)
            {
                var type = new DynamicObjectType(e is HeadEntity ? formId : e.Key);
                type.RegisterSimpleProperty(e.PkPropertyName);
                foreach (Field f in e.Fields) f.RegisterProperties(type);
                e.DynamicObjectType = type;
            }
            foreach (Entity e in bi.Entrys.Where(e => e.ParentEntity != null))
            {
                e.ParentEntity.DynamicObjectType.RegisterCollectionProperty(e.EntryName, e.DynamicObjectType);
            }
            Track(bi);
        }

        // ------------------------------------------------------------------ types, keys and values

        /// <summary>Remembers the entities of a business info by their row types (see <see cref="FindEntity"/>).</summary>
        public static void Track(BusinessInfo info)
        {
            if (info == null) return;
            info.GetEntity(null);
            foreach (Entity e in info.Entrys) Types.AddOrUpdate(e.DynamicObjectType, e);
        }

        /// <summary>
        /// The entity whose rows have this type: a tracked type, or the head of the form whose id is the
        /// type's name (a base data field's referenced type is named after its lookup form). Null when unknown.
        /// </summary>
        public static Entity FindEntity(DynamicObjectType type)
        {
            if (type == null) return null;
            Entity entity;
            if (Types.TryGetValue(type, out entity)) return entity;
            FormMetadata meta = GetMetadata(type.Name);
            return meta == null ? null : HostOrm.Head(meta.BusinessInfo);
        }

        public static BusinessInfo FindBusinessInfo(DynamicObjectType type)
        {
            Entity entity = FindEntity(type);
            return entity == null ? null : entity.Owner;
        }

        /// <summary>The property that holds the key of the form's head rows.</summary>
        public static string GetPkProperty(BusinessInfo info)
        {
            Entity head = info == null ? null : HostOrm.Head(info);
            return head == null ? "Id" : head.PkPropertyName;
        }

        /// <summary>The property that holds the key of a data object ("Id" unless its type says otherwise).</summary>
        public static string GetPkProperty(DynamicObject obj)
        {
            if (obj == null) return "Id";
            if (obj.DynamicObjectType is BusinessFlowTableType table) return table.PrimaryKey.Name;
            Entity entity = FindEntity(obj.DynamicObjectType);
            return entity == null ? "Id" : entity.PkPropertyName;
        }

        /// <summary>
        /// A value as the field keeps it: combo and text as string, multi-language text as LocaleValue,
        /// integer int, decimal decimal, date DateTime, check box bool, base data the referenced object
        /// (an id is looked up through the lookup form; null when there is no such row).
        /// </summary>
        public static object ConvertValue(Field field, object value, Context ctx)
        {
            if (value is DBNull) value = null;
            CultureInfo inv = CultureInfo.InvariantCulture;
            string text = value as string;
            switch (field)
            {
                case BaseDataField bd:
                    if (value == null || value is DynamicObject) return value;
                    return HostOrm.LoadReference(bd, value);
                case MultiLangTextField _:
                    if (value == null || value is LocaleValue) return value;
                    return new LocaleValue(System.Convert.ToString(value, inv), ctx == null || ctx.UserLocale == null ? LocaleValue.DefaultLCID : ctx.UserLocale.LCID);
                case CheckBoxField _:
                    if (value == null) return false;
                    if (value is bool) return value;
                    if (text != null) return text.Trim() == "1" || text.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                    return System.Convert.ToDouble(value, inv) != 0;
                case IntegerField _:
                    if (value == null || text != null && text.Trim() == "") return 0;
                    return System.Convert.ToInt32(value is string ? decimal.Parse(text, inv) : value, inv);
                case LongField _:
                    if (value == null || text != null && text.Trim() == "") return 0L;
                    return System.Convert.ToInt64(value is string ? decimal.Parse(text, inv) : value, inv);
                case DecimalField _:
                    if (value == null || text != null && text.Trim() == "") return 0m;
                    return System.Convert.ToDecimal(value, inv);
                case DateField _:
                    if (value == null || value is DateTime) return value;
                    if (text != null) return text.Trim() == "" ? null : (object)DateTime.Parse(text, inv);
                    return System.Convert.ToDateTime(value, inv);
                case ComboField _:
                case BillStatusField _:
                case TextField _:
                    if (value == null) return null;
                    if (value is Enum) return value.ToString();
                    return value is string ? value : System.Convert.ToString(value, inv);
                default:
                    return value;
            }
        }
    }
}
