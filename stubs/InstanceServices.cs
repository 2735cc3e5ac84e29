// stand-in for the host platform: Kingdee.BOS.ServiceHelper: flow instances, their archives and trackers, on the host database
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Host;
using Kingdee.BOS.JSON;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.ServiceHelper
{
    /// <summary>
    /// Flow instances, their archives and their trackers. Instance data lives in three table sets (current,
    /// history, backup), each an instance table, its route rows (source table name / number / id -> target
    /// table name / number / id) and their amounts. Forms and entities map to tables through T_BF_TABLEDEFINE.
    /// </summary>
    public static partial class BusinessFlowDataServiceHelper
    {
        /// <summary>Instance, route and amount table of each set, and the set's name (the data status of a target).</summary>
        private static readonly string[][] Sets =
        {
            new[] { "T_BF_INSTANCE", "T_BF_INSTANCEENTRY", "T_BF_INSTANCEAMOUNT", "Cur" },
            new[] { "T_BF_INSTANCEHIS", "T_BF_INSTANCEENTRYHIS", "T_BF_INSTANCEAMOUNTHIS", "His" },
            new[] { "T_BF_INSTBACKUP", "T_BF_INSTENTRYBACKUP", "T_BF_INSTAMOUNTBACKUP", "BackUp" }
        };

        private const string FormTables = "(SELECT FTABLENAME FROM T_BF_TABLEDEFINE WHERE FFORMID = @form AND FENTITYKEY = @entity)";

        /// <summary>The route rows (of every set) whose source or target is one of the bill's head rows.</summary>
        public static List<BusinessFlowTracker> GetInstanceEntry(Context ctx, string formId, long[] billIds)
        {
            List<SqlParam> ps = FormParams(formId, null);
            string ids = HostDatabase.InList(ps, billIds);
            return Trackers("(FSTABLENAME IN " + FormTables + " AND FSID IN " + ids + ") OR (FTTABLENAME IN " + FormTables + " AND FTID IN " + ids + ")", ps);
        }

        /// <summary>The rows the given rows of a form's entity (the head when blank) were pushed to, optionally of one target form.</summary>
        public static List<TargetEntityInfo> GetTargetEntityInfo(Context ctx, string formId, string entityKey, long[] ids, string target)
        {
            List<SqlParam> ps = FormParams(formId, entityKey);
            string where = "e.FSTABLENAME IN " + FormTables + " AND e.FSID IN " + HostDatabase.InList(ps, ids);
            if (!string.IsNullOrWhiteSpace(target))
            {
                where += " AND d.FFORMID = @target";
                ps.Add(new SqlParam("@target", KDDbType.String, target));
            }
            List<TargetEntityInfo> result = new List<TargetEntityInfo>();
            foreach (string[] set in Sets)
            {
                string sql = "SELECT d.FFORMID, d.FENTITYKEY, e.FTID FROM " + set[1] + " e INNER JOIN T_BF_TABLEDEFINE d ON d.FTABLENAME = e.FTTABLENAME WHERE " + where + " ORDER BY e.rowid";
                result.AddRange(HostDatabase.Query(sql, ps).Select(r => new TargetEntityInfo
                {
                    FormId = Convert.ToString(r["FFORMID"]),
                    EntityKey = Convert.ToString(r["FENTITYKEY"]),
                    TargetId = Convert.ToInt64(r["FTID"]),
                    DataStatus = set[3]
                }));
            }
            return result;
        }

        /// <summary>The instance ids both archive files hold (joined with commas); empty when none.</summary>
        public static string ComparerArchiveFile(Context ctx, long fileId1, long fileId2)
        {
            List<string> first = ArchivedInstanceIds(ctx, fileId1);
            return string.Join(",", ArchivedInstanceIds(ctx, fileId2).Where(first.Contains).Distinct());
        }

        /// <summary>The compressed (gzip, Base64) content of an archive file; empty when there is no such file.</summary>
        public static string GetArchiveFile(Context ctx, long fileId)
        {
            return Convert.ToString(HostDatabase.ExecuteScalar("SELECT FCONTENT FROM T_BF_ARCHIVEFILE WHERE FID = @id", new[] { new SqlParam("@id", KDDbType.Int64, fileId) }), CultureInfo.InvariantCulture);
        }

        /// <summary>The route rows (of every set) of the given instances.</summary>
        public static List<BusinessFlowTracker> GetBusinessFlowTracker(Context ctx, string[] instanceIds)
        {
            List<SqlParam> ps = new List<SqlParam>();
            return Trackers("FINSTANCEID IN " + HostDatabase.InList(ps, instanceIds), ps);
        }

        /// <summary>Moves the ended instances (a completion time set) with their routes and amounts to the history tables, stamped with the backup time.</summary>
        public static void BackUpInstance(Context ctx)
        {
            List<string> ended = HostDatabase.Query("SELECT FINSTANCEID FROM T_BF_INSTANCE WHERE TRIM(IFNULL(FCOMPLETETIME, '')) <> ''").Select(r => Convert.ToString(r["FINSTANCEID"])).ToList();
            MoveInstances(ended, Sets[0], Sets[1], HostDatabase.FormatDate(DateTime.Now));
        }

        /// <summary>Moves each instance that runs on the old version to the new one and marks it switched ("C"); one result an instance.</summary>
        public static ChangeInstancesVersionResult ChangeInstancesVersion(Context ctx, ChangeInstancesVersionArgs args)
        {
            ChangeInstancesVersionResult result = new ChangeInstancesVersionResult();
            foreach (string id in args.InstanceIds ?? new string[0])
            {
                int changed = HostDatabase.Execute("UPDATE T_BF_INSTANCE SET FFLOWID = @new, FSTATUS = @switched WHERE FINSTANCEID = @id AND FFLOWID = @old AND (FSTATUS IS NULL OR FSTATUS <> @switched)", new[]
                {
                    new SqlParam("@new", KDDbType.String, args.NewFlowId), new SqlParam("@switched", KDDbType.String, "C"),
                    new SqlParam("@id", KDDbType.String, id), new SqlParam("@old", KDDbType.String, args.OldFlowId)
                });
                result.OperateResult.Add(new OperateResult
                {
                    Name = id,
                    SuccessStatus = changed > 0,
                    Message = changed > 0 ? string.Format("流程实例{0}已切换到新版本{1}", id, args.NewFlowId) : string.Format("流程实例{0}不在原版本{1}上或已切换过版本", id, args.OldFlowId)
                });
            }
            return result;
        }

        /// <summary>
        /// Brings the master instance of the given master id (of every orphan when blank) back into the set whose
        /// instances point to it; Success is false, with the ids in Message, for a master found nowhere.
        /// </summary>
        public static JSONObject RepairBusinessFlowData(Context ctx, string masterId)
        {
            const string Orphans = " FROM {0} T1 WHERE NOT EXISTS(SELECT 1 FROM {0} T2 WHERE T2.FINSTANCEID = T1.FMASTERID)";
            List<string> masters = !string.IsNullOrWhiteSpace(masterId) ? new List<string> { masterId.Trim() }
                : Sets.SelectMany(s => HostDatabase.Query("SELECT DISTINCT T1.FMASTERID" + string.Format(Orphans, s[0])).Select(r => Convert.ToString(r["FMASTERID"]))).Distinct().ToList();
            List<string> missing = new List<string>();
            foreach (string master in masters)
            {
                SqlParam[] ps = { new SqlParam("@master", KDDbType.String, master) };
                string[] home = Sets.FirstOrDefault(s => HostDatabase.Query("SELECT 1" + string.Format(Orphans, s[0]) + " AND T1.FMASTERID = @master", ps).Count > 0);
                string[] found = Sets.FirstOrDefault(s => s != home && HostDatabase.Query("SELECT 1 FROM " + s[0] + " WHERE FINSTANCEID = @master", ps).Count > 0);
                if (home == null || found == null) missing.Add(master);
                else MoveInstances(new List<string> { master }, found, home, null);
            }
            JSONObject result = new JSONObject();
            result.Put("Success", missing.Count == 0);
            result.Put("Message", missing.Count == 0 ? string.Empty : "没有找到可激活的主实例：" + string.Join(",", missing));
            return result;
        }

        /// <summary>The flow table definition of a form's entity; null when it has none.</summary>
        public static TableDefine GetExistTableDefinition(Context ctx, string formId, string entityKey)
        {
            Dictionary<string, object> row = HostDatabase.Query("SELECT FTABLENUMBER, FTABLENAME FROM T_BF_TABLEDEFINE WHERE FFORMID = @form AND FENTITYKEY = @entity", FormParams(formId, entityKey)).FirstOrDefault();
            return row == null ? null : new TableDefine { FormId = formId, EntityKey = entityKey, TableNumber = Convert.ToString(row["FTABLENUMBER"]), TableName = Convert.ToString(row["FTABLENAME"]) };
        }

        /// <summary>Moves the history and backup instances that route from or to these rows of the table (by number) back to the current tables.</summary>
        public static void MoveInstToCurrTable(Context ctx, string tableNumber, long[] entityIds)
        {
            foreach (string[] set in Sets.Skip(1))
            {
                List<SqlParam> ps = new List<SqlParam> { new SqlParam("@number", KDDbType.String, tableNumber) };
                string ids = HostDatabase.InList(ps, entityIds);
                List<string> instances = HostDatabase.Query("SELECT DISTINCT FINSTANCEID FROM " + set[1] + " WHERE (FSTABLEID = @number AND FSID IN " + ids + ") OR (FTTABLEID = @number AND FTID IN " + ids + ")", ps)
                    .Select(r => Convert.ToString(r["FINSTANCEID"])).ToList();
                MoveInstances(instances, set, Sets[0], null);
            }
        }

        // ------------------------------------------------------------------ helpers

        private static List<SqlParam> FormParams(string formId, string entityKey)
        {
            return new List<SqlParam> { new SqlParam("@form", KDDbType.String, formId), new SqlParam("@entity", KDDbType.String, string.IsNullOrWhiteSpace(entityKey) ? "FBillHead" : entityKey) };
        }

        private static List<BusinessFlowTracker> Trackers(string where, List<SqlParam> ps)
        {
            return Sets.SelectMany(s => HostDatabase.Query("SELECT * FROM " + s[1] + " WHERE " + where + " ORDER BY FCREATETIME, rowid", ps)).Select(r => new BusinessFlowTracker
            {
                Id = Convert.ToString(r["FROUTEID"]),
                InstanceId = Convert.ToString(r["FINSTANCEID"]),
                SourceTableName = Convert.ToString(r["FSTABLENAME"]),
                SourceId = Convert.ToInt64(r["FSID"] ?? 0L),
                TargetTableName = Convert.ToString(r["FTTABLENAME"]),
                TargetId = Convert.ToInt64(r["FTID"] ?? 0L),
                FirstNode = Convert.ToInt64(r["FFIRSTNODE"] ?? 0L) != 0,
                CreateTime = r["FCREATETIME"] == null ? DateTime.MinValue : DateTime.Parse(Convert.ToString(r["FCREATETIME"]), CultureInfo.InvariantCulture)
            }).ToList();
        }

        /// <summary>Moves instances with their routes and amounts from one table set to another (the backup time stamped when given).</summary>
        private static void MoveInstances(IList<string> ids, string[] from, string[] to, string stamp)
        {
            if (ids.Count == 0) return;
            List<SqlParam> ps = new List<SqlParam>();
            string list = HostDatabase.InList(ps, ids);
            MoveRows(from[2], to[2], "FROUTEID IN (SELECT FROUTEID FROM " + from[1] + " WHERE FINSTANCEID IN " + list + ")", ps, stamp);
            MoveRows(from[1], to[1], "FINSTANCEID IN " + list, ps, stamp);
            MoveRows(from[0], to[0], "FINSTANCEID IN " + list, ps, stamp);
        }

        /// <summary>Copies the rows (the columns both tables have) and deletes them from the first table.</summary>
        private static void MoveRows(string from, string to, string where, List<SqlParam> ps, string stamp)
        {
            List<string> target = HostDatabase.GetColumns(to);
            List<string> columns = HostDatabase.GetColumns(from).Where(c => target.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
            string list = string.Join(", ", columns);
            bool stamped = stamp != null && !columns.Contains("FBACKUPTIME", StringComparer.OrdinalIgnoreCase) && target.Contains("FBACKUPTIME", StringComparer.OrdinalIgnoreCase);
            List<SqlParam> all = new List<SqlParam>(ps) { new SqlParam("@stamp", KDDbType.String, stamp) };
            HostDatabase.Execute("INSERT OR REPLACE INTO " + to + " (" + list + (stamped ? ", FBACKUPTIME" : "") + ") SELECT " + list + (stamped ? ", @stamp" : "") + " FROM " + from + " WHERE " + where, all);
            HostDatabase.Execute("DELETE FROM " + from + " WHERE " + where, ps);
        }

        /// <summary>The FINSTANCEID values anywhere in an archive file's JSON content.</summary>
        private static List<string> ArchivedInstanceIds(Context ctx, long fileId)
        {
            string content = GetArchiveFile(ctx, fileId);
            if (string.IsNullOrWhiteSpace(content)) return new List<string>();
            using (GZipStream zip = new GZipStream(new MemoryStream(Convert.FromBase64String(content)), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(zip, Encoding.Default))
            {
                return JToken.Parse(reader.ReadToEnd()).SelectTokens("$..FINSTANCEID").Select(t => (string)t).ToList();
            }
        }
    }
}

namespace Kingdee.BOS.Core.BusinessFlow.ServiceArgs
{
    /// <summary>Which instances move from one flow version to another.</summary>
    public class ChangeInstancesVersionArgs
    {
        public ChangeInstancesVersionArgs(string[] instanceIds, string oldFlowId, string newFlowId)
        {
            InstanceIds = instanceIds;
            OldFlowId = oldFlowId;
            NewFlowId = newFlowId;
        }

        public string[] InstanceIds { get; set; }
        public string OldFlowId { get; set; }
        public string NewFlowId { get; set; }
    }

    /// <summary>One result line per changed instance.</summary>
    public class ChangeInstancesVersionResult
    {
        public Kingdee.BOS.Core.DynamicForm.OperateResultCollection OperateResult { get; set; } = new Kingdee.BOS.Core.DynamicForm.OperateResultCollection();
    }
}
