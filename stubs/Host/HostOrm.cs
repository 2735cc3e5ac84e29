// stand-in for the host platform: the ORM (entities to tables, fields to columns, on the host database)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Host
{
    /// <summary>
    /// Maps a form's entities to their tables: the head table keyed by the form's PkFieldName, each entry
    /// table keyed by its EntryPkFieldName with the parent's key column (the head's PkFieldName, or the
    /// parent entry's key column for a sub entry). Filters and orders are SQL over the head table in which
    /// field keys may be used as well as column names ("{entity key}_{key column}" names an entity's key).
    /// A base data field's column holds the referenced id: property X_Id the id, X the referenced object
    /// (the lookup form's head row). Entry rows keep their order (FSEQ when the table has it, else insertion).
    /// </summary>
    public static class HostOrm
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static Entity Head(BusinessInfo info)
        {
            info.GetEntity(null);
            return info.Entrys.FirstOrDefault(e => e is HeadEntity) ?? info.Entrys.FirstOrDefault();
        }

        private static IEnumerable<Entity> Children(BusinessInfo info, Entity parent)
        {
            return info.Entrys.Where(e => e != parent && e.ParentEntity == parent);
        }

        /// <summary>The key column of an entity's table (the form's PkFieldName for the head).</summary>
        public static string KeyColumn(BusinessInfo info, Entity entity)
        {
            return string.IsNullOrWhiteSpace(entity.EntryPkFieldName) ? info.GetForm().PkFieldName : entity.EntryPkFieldName;
        }

        /// <summary>The column of an entry's table that holds its parent row's key.</summary>
        public static string ParentColumn(BusinessInfo info, Entity entity)
        {
            return KeyColumn(info, entity.ParentEntity);
        }

        // ------------------------------------------------------------------ new objects

        public static DynamicObject NewObject(BusinessInfo info)
        {
            return NewObject(info, Head(info));
        }

        /// <summary>A new row of the entity with the fields' defaults.</summary>
        public static DynamicObject NewObject(BusinessInfo info, Entity entity)
        {
            FormRegistry.Track(info);
            var obj = new DynamicObject(entity.DynamicObjectType);
            foreach (Field f in entity.Fields)
            {
                object value = FormRegistry.ConvertValue(f, f.DefValue == null ? null : f.DefValue.Value, null);
                if (value == null && f is BaseDataField) obj[f.PropertyName + "_Id"] = " "; // the empty key, as Save stores it
                if (value == null) continue;
                obj[f.PropertyName] = value;
                if (f is BaseDataField) obj[f.PropertyName + "_Id"] = value is DynamicObject d ? d[FormRegistry.GetPkProperty(d)] : null;
            }
            return obj;
        }

        // ------------------------------------------------------------------ loading

        /// <summary>The head rows matching the filter (SQL; field keys allowed), with their entries and sub entries.</summary>
        public static DynamicObject[] Load(BusinessInfo info, string whereSql, IEnumerable<SqlParam> ps = null, string orderBy = null)
        {
            return Load(info, whereSql, ps, orderBy, 0, new Dictionary<string, DynamicObject>());
        }

        public static DynamicObject LoadByPk(BusinessInfo info, object pk)
        {
            if (IsBlank(pk)) return null;
            return LoadByPks(info, new[] { pk }).FirstOrDefault();
        }

        /// <summary>The head rows with these keys, in the order of the keys.</summary>
        public static DynamicObject[] LoadByPks(BusinessInfo info, IEnumerable<object> pks)
        {
            List<object> keys = (pks ?? new object[0]).Where(k => !IsBlank(k)).ToList();
            if (keys.Count == 0) return new DynamicObject[0];
            var ps = new List<SqlParam>();
            string where = Quote(info.GetForm().PkFieldName) + " IN " + HostDatabase.InList(ps, keys, KDDbType.String);
            DynamicObject[] rows = Load(info, where, ps, null);
            string pkProp = Head(info).PkPropertyName;
            return keys.Select(k => rows.FirstOrDefault(r => SameKey(r[pkProp], k))).Where(r => r != null).ToArray();
        }

        private static DynamicObject[] Load(BusinessInfo info, string whereSql, IEnumerable<SqlParam> ps, string orderBy, int depth, Dictionary<string, DynamicObject> refs)
        {
            FormRegistry.Track(info);
            Entity head = Head(info);
            if (head == null || string.IsNullOrWhiteSpace(head.TableName)) return new DynamicObject[0];
            string filter = string.IsNullOrWhiteSpace(whereSql) ? null : whereSql;
            List<Entity> joins = JoinsFor(info, null, filter);
            string pkCol = info.GetForm().PkFieldName;
            var sql = new StringBuilder("SELECT * FROM (" + View(info, new List<Entity>()) + ") v");
            if (filter != null)
            {
                sql.Append(joins.Count == 0 ? " WHERE (" + filter + ")"
                    : " WHERE v." + Quote(pkCol) + " IN (SELECT j." + Quote(pkCol) + " FROM (" + View(info, joins) + ") j WHERE (" + filter + "))");
            }
            if (!string.IsNullOrWhiteSpace(orderBy)) sql.Append(" ORDER BY " + orderBy);
            var result = new List<DynamicObject>();
            foreach (Dictionary<string, object> row in HostDatabase.Query(sql.ToString(), ps))
            {
                DynamicObject obj = ReadRow(info, head, row, depth, refs);
                if (depth == 0) LoadChildren(info, head, obj, row[pkCol], refs);
                result.Add(obj);
            }
            return result.ToArray();
        }

        private static void LoadChildren(BusinessInfo info, Entity parent, DynamicObject parentObj, object parentKey, Dictionary<string, DynamicObject> refs)
        {
            foreach (Entity child in Children(info, parent))
            {
                if (string.IsNullOrWhiteSpace(child.TableName)) continue;
                var rows = parentObj[child.EntryName] as DynamicObjectCollection;
                if (rows == null) continue;
                List<string> cols = HostDatabase.GetColumns(child.TableName);
                string order = cols.Contains("FSEQ", StringComparer.OrdinalIgnoreCase) ? "FSEQ, rowid" : "rowid";
                string sql = "SELECT * FROM " + Quote(child.TableName) + " WHERE " + Quote(ParentColumn(info, child)) + " = @parent ORDER BY " + order;
                foreach (Dictionary<string, object> row in HostDatabase.Query(sql, new[] { new SqlParam("@parent", KDDbType.String, parentKey) }))
                {
                    DynamicObject obj = ReadRow(info, child, row, 0, refs);
                    rows.Add(obj);
                    LoadChildren(info, child, obj, row[KeyColumn(info, child)], refs);
                }
            }
        }

        /// <summary>
        /// A data object of the entity from a row of its table (column name to value): the key, then each
        /// field with a column, converted as the field keeps it; base data fields get X_Id and X (X only
        /// for <paramref name="depth"/> below 2).
        /// </summary>
        public static DynamicObject ReadRow(BusinessInfo info, Entity entity, IDictionary<string, object> row, int depth = 0, Dictionary<string, DynamicObject> refs = null)
        {
            refs = refs ?? new Dictionary<string, DynamicObject>();
            var obj = new DynamicObject(entity.DynamicObjectType);
            object key;
            if (row.TryGetValue(KeyColumn(info, entity), out key)) obj[entity.PkPropertyName] = key;
            foreach (Field f in entity.Fields)
            {
                object raw;
                if (string.IsNullOrWhiteSpace(f.FieldName) || !row.TryGetValue(f.FieldName, out raw)) continue;
                if (f is BaseDataField bd)
                {
                    object id = IsBlank(raw) ? null : raw;
                    obj[f.PropertyName + "_Id"] = id ?? " ";
                    obj[f.PropertyName] = depth < 2 && id != null ? LoadReference(bd, id, depth + 1, refs) : null;
                }
                else
                {
                    obj[f.PropertyName] = FormRegistry.ConvertValue(f, FromColumn(f, raw), null);
                }
            }
            return obj;
        }

        /// <summary>The referenced object of a base data field: the lookup form's head row with this id (null when none).</summary>
        public static DynamicObject LoadReference(BaseDataField field, object id)
        {
            return LoadReference(field, id, 1, new Dictionary<string, DynamicObject>());
        }

        private static DynamicObject LoadReference(BaseDataField field, object id, int depth, Dictionary<string, DynamicObject> refs)
        {
            if (IsBlank(id)) return null;
            string formId = field.LookUpObject == null ? null : field.LookUpObject.FormId;
            FormMetadata meta = FormRegistry.GetMetadata(formId);
            Entity head = meta == null ? null : Head(meta.BusinessInfo);
            if (head == null || string.IsNullOrWhiteSpace(head.TableName))
            {
                var bare = new DynamicObject(field.RefFormDynamicObjectType);
                bare["Id"] = id;
                return bare;
            }
            string cacheKey = formId + "\n" + System.Convert.ToString(id, Inv);
            DynamicObject found;
            if (refs.TryGetValue(cacheKey, out found)) return found;
            BusinessInfo bi = meta.BusinessInfo;
            found = Load(bi, Quote(bi.GetForm().PkFieldName) + " = @id", new[] { new SqlParam("@id", KDDbType.String, id) }, null, depth, refs).FirstOrDefault();
            refs[cacheKey] = found;
            return found;
        }

        /// <summary>A column value as the field's converter takes it (blank text as empty, a multi-language text as its text).</summary>
        private static object FromColumn(Field f, object raw)
        {
            if (raw is string s && s.Trim().Length == 0) return f is DateField ? null : "";
            return raw;
        }

        /// <summary>Rows of a business-flow table type by key, in the order of the keys, with their child rows (collection properties of child table types).</summary>
        public static DynamicObject[] LoadTable(BusinessFlowTableType type, IEnumerable<object> pks)
        {
            List<object> keys = (pks ?? new object[0]).Where(k => !IsBlank(k)).ToList();
            if (keys.Count == 0 || !HostDatabase.TableExists(type.TableName)) return new DynamicObject[0];
            var ps = new List<SqlParam>();
            string sql = "SELECT * FROM " + Quote(type.TableName) + " WHERE " + Quote(type.PkColumnName) + " IN " + HostDatabase.InList(ps, keys, KDDbType.String);
            List<DynamicObject> rows = HostDatabase.Query(sql, ps).Select(r => ReadTableRow(type, r)).ToList();
            return keys.Select(k => rows.FirstOrDefault(r => SameKey(r[type.PrimaryKey], k))).Where(r => r != null).ToArray();
        }

        private static DynamicObject ReadTableRow(BusinessFlowTableType type, IDictionary<string, object> row)
        {
            var obj = new DynamicObject(type);
            foreach (DynamicProperty p in type.Properties)
            {
                object raw;
                if (p.ItemType is BusinessFlowTableType child)
                {
                    var items = (DynamicObjectCollection)obj[p.Name];
                    if (!HostDatabase.TableExists(child.TableName) || string.IsNullOrEmpty(child.ParentColumnName)) continue;
                    string sql = "SELECT * FROM " + Quote(child.TableName) + " WHERE " + Quote(child.ParentColumnName) + " = @parent ORDER BY rowid";
                    foreach (Dictionary<string, object> r in HostDatabase.Query(sql, new[] { new SqlParam("@parent", KDDbType.String, row[type.PkColumnName]) })) items.Add(ReadTableRow(child, r));
                }
                else if (type.GetColumnName(p.Name) != null && row.TryGetValue(type.GetColumnName(p.Name), out raw))
                {
                    obj[p] = ToType(raw, p.PropertyType);
                }
            }
            return obj;
        }

        private static object ToType(object raw, Type type)
        {
            if (raw == null || raw is DBNull) return null;
            if (type == typeof(bool)) return raw is string s ? s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) : System.Convert.ToDouble(raw, Inv) != 0;
            if (type == typeof(DateTime)) return raw is string d ? (d.Trim().Length == 0 ? null : (object)DateTime.Parse(d, Inv)) : raw;
            if (type == typeof(string)) return System.Convert.ToString(raw, Inv);
            if (type == typeof(long) || type == typeof(int) || type == typeof(decimal)) return raw is string n && n.Trim().Length == 0 ? System.Convert.ChangeType(0, type) : System.Convert.ChangeType(raw, type, Inv);
            return raw;
        }

        // ------------------------------------------------------------------ queries

        /// <summary>
        /// Query rows over the head table (and the entries whose fields are selected or named in the
        /// filter): one object per row with a property per selected key (a field key, "FKey.FProp" for a
        /// property of a base data field's referenced object, or a column) and the head key column.
        /// Base data fields give their id, multi-language texts their text. No keys selects every head field.
        /// </summary>
        public static DynamicObjectCollection Query(BusinessInfo info, IEnumerable<string> keys, string whereSql, IEnumerable<SqlParam> ps = null, string orderBy = null)
        {
            FormRegistry.Track(info);
            Entity head = Head(info);
            var type = new DynamicObjectType("QueryRow");
            var result = new DynamicObjectCollection(type);
            if (head == null || string.IsNullOrWhiteSpace(head.TableName)) return result;
            List<string> selected = (keys ?? new string[0]).Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (selected.Count == 0) selected = head.Fields.Where(f => !string.IsNullOrWhiteSpace(f.FieldName)).Select(f => f.Key).ToList();
            string pkCol = info.GetForm().PkFieldName;
            var fields = selected.Select(k => info.GetField(k.Split('.')[0])).ToList();
            List<Entity> joins = JoinsFor(info, fields.Where(f => f != null).Select(f => f.Entity), (whereSql ?? "") + " " + (orderBy ?? "") + " " + string.Join(" ", selected));
            HashSet<string> names;
            string view = View(info, joins, out names);
            var cols = new List<string> { "v." + Quote(pkCol) };
            for (int i = 0; i < selected.Count; i++)
            {
                string name = fields[i] != null ? fields[i].Key : selected[i];
                cols.Add((names.Contains(name) ? "v." + Quote(name) : "NULL") + " AS " + Quote("c" + i));
            }
            var sql = new StringBuilder("SELECT " + string.Join(", ", cols) + " FROM (" + view + ") v");
            if (!string.IsNullOrWhiteSpace(whereSql)) sql.Append(" WHERE (" + whereSql + ")");
            if (!string.IsNullOrWhiteSpace(orderBy)) sql.Append(" ORDER BY " + orderBy);
            type.RegisterSimpleProperty(pkCol);
            foreach (string k in selected) type.RegisterSimpleProperty(k);
            var refs = new Dictionary<string, DynamicObject>();
            foreach (Dictionary<string, object> row in HostDatabase.Query(sql.ToString(), ps))
            {
                var obj = new DynamicObject(type);
                obj[pkCol] = row[pkCol];
                for (int i = 0; i < selected.Count; i++)
                {
                    object raw = row["c" + i];
                    Field f = fields[i];
                    string[] parts = selected[i].Split('.');
                    if (f is BaseDataField bd && parts.Length > 1)
                        raw = bd.GetRefPropertyValue(LoadReference(bd, raw, 1, refs), parts[1]);
                    else if (f != null && !(f is BaseDataField) && !(f is MultiLangTextField))
                        raw = FormRegistry.ConvertValue(f, FromColumn(f, raw), null);
                    obj[selected[i]] = raw is LocaleValue lv ? lv.ToString() : raw;
                }
                result.Add(obj);
            }
            return result;
        }

        /// <summary>
        /// The source of a list's query over the head table: the table itself, or, when the SQL names an
        /// entity's key as "{entity key}_{key column}", the head joined to the entries the SQL names, under
        /// the table's name. Sub heads (one row per bill, shown in lists) are always joined.
        /// </summary>
        public static string ListSource(BusinessInfo info, string sql)
        {
            Entity head = Head(info);
            List<Entity> subHeads = info.Entrys.Where(e => e is SubHeadEntity).ToList();
            if (subHeads.Count == 0 && !info.Entrys.Any(e => Names(e.Key + "_" + KeyColumn(info, e), sql ?? ""))) return head.TableName;
            return "(" + View(info, JoinsFor(info, subHeads, sql)) + ") " + head.TableName;
        }

        /// <summary>The entries to join: those given, those whose key or field keys the SQL names, and their parents.</summary>
        private static List<Entity> JoinsFor(BusinessInfo info, IEnumerable<Entity> given, string sql)
        {
            Entity head = Head(info);
            var set = new HashSet<Entity>(given ?? new Entity[0]);
            if (!string.IsNullOrWhiteSpace(sql))
            {
                foreach (Entity e in info.Entrys.Where(e => e != head))
                {
                    if (Names(e.Key, sql) || Names(e.Key + "_" + KeyColumn(info, e), sql) || e.Fields.Any(f => Names(f.Key, sql))) set.Add(e);
                }
            }
            foreach (Entity e in set.ToList())
            {
                for (Entity p = e.ParentEntity; p != null && p != head; p = p.ParentEntity) set.Add(p);
            }
            return info.Entrys.Where(e => e != head && set.Contains(e) && !string.IsNullOrWhiteSpace(e.TableName)).ToList();
        }

        private static bool Names(string key, string sql)
        {
            return !string.IsNullOrEmpty(key) && Regex.IsMatch(sql, @"(?<![\w.])" + Regex.Escape(key) + @"(?!\w)", RegexOptions.IgnoreCase);
        }

        private static string View(BusinessInfo info, List<Entity> joins)
        {
            HashSet<string> names;
            return View(info, joins, out names);
        }

        /// <summary>
        /// SELECT over the head table (all its columns), each field's column again under its key, each
        /// entity's key column as "{entity key}_{key column}", left-joined to the given entries.
        /// </summary>
        private static string View(BusinessInfo info, List<Entity> joins, out HashSet<string> names)
        {
            Entity head = Head(info);
            names = new HashSet<string>(HostDatabase.GetColumns(head.TableName), StringComparer.OrdinalIgnoreCase);
            var cols = new List<string> { "h.*" };
            var from = new StringBuilder(Quote(head.TableName) + " h");
            var alias = new Dictionary<Entity, string> { { head, "h" } };
            var tables = new List<Entity> { head };
            tables.AddRange(joins);
            int n = 0;
            foreach (Entity e in tables)
            {
                string a;
                if (!alias.TryGetValue(e, out a))
                {
                    a = "e" + n++;
                    alias[e] = a;
                    from.Append(" LEFT JOIN " + Quote(e.TableName) + " " + a + " ON " + a + "." + Quote(ParentColumn(info, e)) + " = " + alias[e.ParentEntity] + "." + Quote(KeyColumn(info, e.ParentEntity)));
                }
                List<string> tableCols = e == head ? names.ToList() : HostDatabase.GetColumns(e.TableName);
                var add = new List<Tuple<string, string>> { Tuple.Create(KeyColumn(info, e), e.Key + "_" + KeyColumn(info, e)) };
                if (e != head) add.Add(Tuple.Create(KeyColumn(info, e), KeyColumn(info, e)));
                add.AddRange(e.Fields.Where(f => !string.IsNullOrWhiteSpace(f.FieldName)).Select(f => Tuple.Create(f.FieldName, f.Key)));
                if (e != head) add.AddRange(tableCols.Select(c => Tuple.Create(c, c)));
                foreach (Tuple<string, string> c in add)
                {
                    if (string.IsNullOrEmpty(c.Item2) || names.Contains(c.Item2) || !tableCols.Contains(c.Item1, StringComparer.OrdinalIgnoreCase)) continue;
                    names.Add(c.Item2);
                    cols.Add(a + "." + Quote(c.Item1) + " AS " + Quote(c.Item2));
                }
            }
            return "SELECT " + string.Join(", ", cols) + " FROM " + from;
        }

        // ------------------------------------------------------------------ saving

        /// <summary>
        /// Inserts or updates the head row and replaces the entry rows (and their sub entry rows). A
        /// new object without a key gets one: max + 1 for an INTEGER key column, else a new GUID text.
        /// </summary>
        public static void Save(BusinessInfo info, DynamicObject obj)
        {
            FormRegistry.Track(info);
            Entity head = Head(info);
            if (head == null || string.IsNullOrWhiteSpace(head.TableName)) throw new InvalidOperationException("form " + info.GetForm().Id + " has no table");
            string pkCol = info.GetForm().PkFieldName;
            object pk = obj[head.PkPropertyName];
            bool exists = false;
            if (IsBlank(pk))
            {
                pk = NewKey(head.TableName, pkCol);
                obj[head.PkPropertyName] = pk;
            }
            else
            {
                exists = System.Convert.ToInt64(HostDatabase.ExecuteScalar("SELECT count(1) FROM " + Quote(head.TableName) + " WHERE " + Quote(pkCol) + " = @pk",
                    new[] { new SqlParam("@pk", KDDbType.String, pk) }), Inv) > 0;
            }
            Dictionary<string, object> values = Columns(head, obj, pkCol);
            List<string> names = values.Keys.ToList();
            var ps = names.Select((c, i) => P("@v" + i, values[c])).ToList();
            ps.Add(P("@pk", HostDatabase.ToDbValue(pk)));
            if (exists)
            {
                if (names.Count > 0)
                {
                    HostDatabase.Execute("UPDATE " + Quote(head.TableName) + " SET " + string.Join(", ", names.Select((c, i) => Quote(c) + " = @v" + i))
                        + " WHERE " + Quote(pkCol) + " = @pk", ps);
                }
            }
            else
            {
                HostDatabase.Execute("INSERT INTO " + Quote(head.TableName) + " (" + string.Join(", ", new[] { pkCol }.Concat(names).Select(Quote)) + ") VALUES (@pk"
                    + string.Concat(names.Select((c, i) => ", @v" + i)) + ")", ps);
            }
            SaveChildren(info, head, obj, pk);
        }

        private static void SaveChildren(BusinessInfo info, Entity parent, DynamicObject parentObj, object parentKey)
        {
            foreach (Entity child in Children(info, parent))
            {
                if (string.IsNullOrWhiteSpace(child.TableName)) continue;
                DeleteRows(info, child, parentKey);
                var rows = parentObj[child.EntryName] as DynamicObjectCollection;
                if (rows == null) continue;
                string keyCol = KeyColumn(info, child), parentCol = ParentColumn(info, child);
                List<string> tableCols = HostDatabase.GetColumns(child.TableName);
                bool integerKey = IsIntegerColumn(child.TableName, keyCol);
                for (int i = 0; i < rows.Count; i++)
                {
                    DynamicObject row = rows[i];
                    object key = row[child.PkPropertyName];
                    if (IsBlank(key) || integerKey && !long.TryParse(System.Convert.ToString(key, Inv), out long _) || KeyTaken(child.TableName, keyCol, key))
                    {
                        key = NewKey(child.TableName, keyCol);
                        row[child.PkPropertyName] = key;
                    }
                    Dictionary<string, object> values = Columns(child, row, keyCol);
                    values.Remove(parentCol);
                    values[parentCol] = HostDatabase.ToDbValue(parentKey);
                    if (tableCols.Contains("FSEQ", StringComparer.OrdinalIgnoreCase) && !values.ContainsKey("FSEQ")) values["FSEQ"] = (long)(i + 1);
                    List<string> names = new[] { keyCol }.Concat(values.Keys).ToList();
                    var ps = new List<SqlParam> { P("@v0", HostDatabase.ToDbValue(key)) };
                    ps.AddRange(values.Values.Select((v, n) => P("@v" + (n + 1), v)));
                    HostDatabase.Execute("INSERT INTO " + Quote(child.TableName) + " (" + string.Join(", ", names.Select(Quote)) + ") VALUES ("
                        + string.Join(", ", names.Select((c, n) => "@v" + n)) + ")", ps);
                    SaveChildren(info, child, row, key);
                }
            }
        }

        /// <summary>Deletes a bill: its head row and its entries' rows (with their sub entry rows).</summary>
        public static void Delete(BusinessInfo info, object pk)
        {
            Entity head = Head(info);
            foreach (Entity child in Children(info, head).Where(c => !string.IsNullOrWhiteSpace(c.TableName))) DeleteRows(info, child, pk);
            HostDatabase.Execute("DELETE FROM " + Quote(head.TableName) + " WHERE " + Quote(info.GetForm().PkFieldName) + " = @pk", new[] { new SqlParam("@pk", KDDbType.String, pk) });
        }

        /// <summary>Deletes an entity's rows under one parent key, with their sub entry rows.</summary>
        private static void DeleteRows(BusinessInfo info, Entity entity, object parentKey)
        {
            string keyCol = KeyColumn(info, entity);
            string where = " WHERE " + Quote(ParentColumn(info, entity)) + " = @parent";
            var ps = new[] { new SqlParam("@parent", KDDbType.String, parentKey) };
            if (Children(info, entity).Any(c => !string.IsNullOrWhiteSpace(c.TableName)))
            {
                foreach (Dictionary<string, object> row in HostDatabase.Query("SELECT " + Quote(keyCol) + " FROM " + Quote(entity.TableName) + where, ps))
                {
                    foreach (Entity child in Children(info, entity).Where(c => !string.IsNullOrWhiteSpace(c.TableName))) DeleteRows(info, child, row[keyCol]);
                }
            }
            HostDatabase.Execute("DELETE FROM " + Quote(entity.TableName) + where, ps);
        }

        /// <summary>Column values of a row: each field with a column the table has (the first field per column), as stored.</summary>
        private static Dictionary<string, object> Columns(Entity entity, DynamicObject obj, string keyCol)
        {
            var tableCols = new HashSet<string>(HostDatabase.GetColumns(entity.TableName), StringComparer.OrdinalIgnoreCase);
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (Field f in entity.Fields)
            {
                string col = f.FieldName;
                if (string.IsNullOrWhiteSpace(col) || !tableCols.Contains(col) || values.ContainsKey(col) || string.Equals(col, keyCol, StringComparison.OrdinalIgnoreCase)) continue;
                values[col] = ToColumn(entity.TableName, f, obj);
            }
            return values;
        }

        private static object ToColumn(string table, Field f, DynamicObject obj)
        {
            object value = obj[f.PropertyName];
            if (f is BaseDataField)
            {
                object id = obj[f.PropertyName + "_Id"];
                if (IsBlank(id) && value is DynamicObject d) id = d[FormRegistry.GetPkProperty(d)];
                if (IsBlank(id)) return IsIntegerColumn(table, f.FieldName) ? (object)0L : " ";
                return HostDatabase.ToDbValue(id);
            }
            if (value is LocaleValue lv) value = lv.ToString();
            if (value == null && (f is TextField || f is ComboField || f is BillStatusField || f is MultiLangTextField)) value = " ";
            return HostDatabase.ToDbValue(value);
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>A new key for a table: max + 1 for an INTEGER key column, else a new GUID text.</summary>
        public static object NewKey(string table, string keyColumn)
        {
            if (!IsIntegerColumn(table, keyColumn)) return Guid.NewGuid().ToString();
            return System.Convert.ToInt64(HostDatabase.ExecuteScalar("SELECT coalesce(max(" + Quote(keyColumn) + "), 0) + 1 FROM " + Quote(table)), Inv);
        }

        private static bool KeyTaken(string table, string keyColumn, object key)
        {
            return HostDatabase.ExecuteScalar("SELECT 1 FROM " + Quote(table) + " WHERE " + Quote(keyColumn) + " = @k", new[] { new SqlParam("@k", KDDbType.String, key) }) != null;
        }

        private static bool IsIntegerColumn(string table, string column)
        {
            object type = HostDatabase.ExecuteScalar("SELECT type FROM pragma_table_info(@t) WHERE lower(name) = lower(@c)",
                new[] { new SqlParam("@t", KDDbType.String, table), new SqlParam("@c", KDDbType.String, column) });
            return type is string s && s.ToUpperInvariant().Contains("INT");
        }

        /// <summary>A parameter for a value already as stored (text, integer or real), kept as it is.</summary>
        private static SqlParam P(string name, object stored)
        {
            return new SqlParam(name, stored is long ? KDDbType.Int64 : stored is double ? KDDbType.Decimal : KDDbType.String, stored);
        }

        public static bool IsBlank(object value)
        {
            return value == null || value is DBNull || value is string s && s.Trim().Length == 0;
        }

        private static bool SameKey(object a, object b)
        {
            return string.Equals(System.Convert.ToString(a, Inv), System.Convert.ToString(b, Inv), StringComparison.OrdinalIgnoreCase);
        }

        public static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
