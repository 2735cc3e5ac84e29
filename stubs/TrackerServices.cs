// stand-in for the host platform: Kingdee.BOS.ServiceHelper: tracking, table definitions, convert bills and the data upgrade
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Host;

namespace Kingdee.BOS.ServiceHelper
{
    public static partial class BusinessFlowDataServiceHelper
    {
        /// <summary>
        /// Linked ids one step down (or up) of the given ids, by table number, from the instance entry
        /// table's routes (source table/id -> target table/id); tables with no linked id are left out.
        /// </summary>
        public static Dictionary<string, List<long>> GetTrackNodes(Context ctx, Dictionary<TableDefine, List<long>> ids, bool isTrackDown)
        {
            string from = isTrackDown ? "FS" : "FT", to = isTrackDown ? "FT" : "FS";
            string sql = $"SELECT DISTINCT {to}TABLEID, {to}ID FROM T_BF_INSTANCEENTRY WHERE {from}TABLEID = @table AND {from}ID IN ({HostDatabase.GetSqlWithCardinality(0, "@ids", 1)}) ORDER BY {to}TABLEID, {to}ID";
            var result = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<TableDefine, List<long>> item in ids.Where(i => i.Key != null && i.Value != null && i.Value.Count > 0))
            {
                foreach (Dictionary<string, object> row in HostDatabase.Query(sql, new[] { new SqlParam("@table", KDDbType.String, item.Key.TableNumber), new SqlParam("@ids", KDDbType.Udt, item.Value) }))
                {
                    string table = Convert.ToString(row[to + "TABLEID"], CultureInfo.InvariantCulture);
                    List<long> list;
                    if (!result.TryGetValue(table, out list)) result[table] = list = new List<long>();
                    long id = Convert.ToInt64(row[to + "ID"], CultureInfo.InvariantCulture);
                    if (!list.Contains(id)) list.Add(id);
                }
            }
            return result;
        }
    }

    public static partial class BusinessFlowTrackerServiceHelper
    {
        /// <summary>The write-back snapshots not yet upgraded.</summary>
        public static int GetUpgrateTotalCount(Context ctx)
        {
            return Convert.ToInt32(HostDatabase.ExecuteScalar("SELECT COUNT(*) FROM T_BF_INSTANCESNAP WHERE FUPGRADED = 0"), CultureInfo.InvariantCulture);
        }

        /// <summary>Upgrades up to batchCount snapshots: each gets its bill row in T_BF_SNAP_BILLINFO and is marked upgraded.</summary>
        public static void UpgateSheet(Context ctx, int batchCount, int threadCount)
        {
            SqlParam[] ps = { new SqlParam("@n", KDDbType.Int32, batchCount) };
            const string batch = "SELECT FID FROM T_BF_INSTANCESNAP WHERE FUPGRADED = 0 ORDER BY FID LIMIT @n";
            HostDatabase.Execute("INSERT INTO T_BF_SNAP_BILLINFO (FSNAPID, FFORMID, FTABLENAME, FBILLID) SELECT FID, FFORMID, FTABLENAME, FBILLID FROM T_BF_INSTANCESNAP WHERE FID IN (" + batch + ");"
                + " UPDATE T_BF_INSTANCESNAP SET FUPGRADED = 1 WHERE FID IN (" + batch + ")", ps);
        }
    }

    public static partial class BusinessFlowServiceHelper
    {
        private const string TableDefineSql = "SELECT FTABLENUMBER, FFORMID, FENTITYKEY, FTABLENAME FROM T_BF_TABLEDEFINE WHERE ";

        /// <summary>The table definition of a table number; null when there is none.</summary>
        public static TableDefine LoadTableDefine(Context ctx, string tableNumber)
        {
            return ReadTableDefine(TableDefineSql + "FTABLENUMBER = @number", new SqlParam("@number", KDDbType.String, tableNumber));
        }

        /// <summary>The table definition of a form's entity; null when there is none (the callers never ask to create one).</summary>
        public static TableDefine LoadTableDefine(Context ctx, string formId, string entityKey, bool create)
        {
            return ReadTableDefine(TableDefineSql + "FFORMID = @form AND FENTITYKEY = @entity", new SqlParam("@form", KDDbType.String, formId), new SqlParam("@entity", KDDbType.String, entityKey));
        }

        private static TableDefine ReadTableDefine(string sql, params SqlParam[] ps)
        {
            return HostDatabase.Query(sql + " ORDER BY FTABLEID", ps).Select(r => new TableDefine
            {
                TableNumber = Convert.ToString(r["FTABLENUMBER"], CultureInfo.InvariantCulture),
                FormId = Convert.ToString(r["FFORMID"], CultureInfo.InvariantCulture),
                EntityKey = Convert.ToString(r["FENTITYKEY"], CultureInfo.InvariantCulture),
                TableName = Convert.ToString(r["FTABLENAME"], CultureInfo.InvariantCulture)
            }).FirstOrDefault();
        }
    }

    public static partial class ConvertServiceHelper
    {
        /// <summary>The forms a form's bills convert to (track down) or come from (track up) by convert rules, with their names.</summary>
        public static List<ConvertBillElement> GetConvertBills(Context ctx, FormOperationEnum operation, string formId, bool includeSelf)
        {
            string self = operation == FormOperationEnum.TRACKUP ? "FTARGETFORMID" : "FSOURCEFORMID", other = operation == FormOperationEnum.TRACKUP ? "FSOURCEFORMID" : "FTARGETFORMID";
            return HostDatabase.Query($"SELECT DISTINCT r.{other} AS FFORMID, o.FNAME FROM T_META_CONVERTRULE r LEFT JOIN T_META_OBJECTTYPE o ON o.FID = r.{other} WHERE r.{self} = @form AND (@self = 1 OR r.{other} <> @form) ORDER BY r.{other}",
                new[] { new SqlParam("@form", KDDbType.String, formId), new SqlParam("@self", KDDbType.Int32, includeSelf ? 1 : 0) })
                .Select(r => new ConvertBillElement { FormID = Convert.ToString(r["FFORMID"], CultureInfo.InvariantCulture), Name = new LocaleValue(Convert.ToString(r["FNAME"] ?? r["FFORMID"], CultureInfo.InvariantCulture)) }).ToList();
        }
    }
}
