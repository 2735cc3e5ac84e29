/*
 * Finds and removes orphaned rows in business-flow instance tables across three table sets:
 * current, history and backup. For each set, two kinds of rows are collected by query. The first
 * is entry rows whose instance id has no row in the node table. The second is amount rows that
 * cannot be traced through an entry to a node. The analysis path only reports the query text,
 * count and ids. The export path turns the same findings into a backup-then-delete script. The
 * clear-up path copies the rows into a new table and deletes them. All three paths walk the sets
 * in one fixed order, entry table before amount table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Instances
{
    [HotUpdate]
    public class BFTableCheckHelper
    {
        /// <summary>
        /// Names the three related tables of one set: Node holds instances, Entry holds routes
        /// keyed by FROUTEID, and Amount holds details keyed by FDETAILID.
        /// </summary>
        private struct InstTablePair
        {
            public readonly string Node;
            public readonly string Entry;
            public readonly string Amount;
            internal InstTablePair(string node, string entry, string amount)
            {
                this.Node = node;
                this.Entry = entry;
                this.Amount = amount;
            }
            /// <summary>
            /// Cur, His and BackUp must stay declared above TableList and TablePkDict, because
            /// static initializers run in textual order. Moved below, they would be read as default
            /// pairs with null names, and the dictionary would throw on a null key.
            /// </summary>
            public static InstTablePair Cur = new InstTablePair("t_BF_Instance", "t_BF_InstanceEntry", "t_BF_InstanceAmount");
            public static InstTablePair His = new InstTablePair("t_BF_InstanceHis", "t_BF_InstanceEntryHis", "t_BF_InstanceAmountHis");
            public static InstTablePair BackUp = new InstTablePair("t_BF_InstBackUp", "t_BF_InstEntryBackUp", "t_BF_InstAmountBackUp");
            /// <summary>
            /// Fixed order used by every public method; section numbers follow it: 0 and 1 for
            /// current, 2 and 3 for history, 4 and 5 for backup.
            /// </summary>
            public static readonly InstTablePair[] TableList = new InstTablePair[] { Cur, His, BackUp };
            /// <summary>
            /// Maps each entry and amount table to the key column used in backup and delete
            /// filters, ignoring case. Node tables are not in it, so only entry and amount table
            /// names may reach the cleanup methods.
            /// </summary>
            public static Dictionary<string, string> TablePkDict =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Cur.Entry, "FROUTEID" }, { His.Entry, "FROUTEID" }, { BackUp.Entry, "FROUTEID" },
                    { Cur.Amount, "FDETAILID" }, { His.Amount, "FDETAILID" }, { BackUp.Amount, "FDETAILID" }
                };
        }

        /// <summary>
        /// Context for every database call; the export path also reads its database type to build
        /// backup names.
        /// </summary>
        private Context Context;

        public BFTableCheckHelper(Context ctx)
        {
            this.Context = ctx;
        }

        /// <summary>
        /// 分析数据
        /// </summary>
        /// <returns></returns>
        public string Analysis()
        {
            // Read-only: runs the two orphan queries per set and appends the query text, id count
            // and quoted ids under a numbered heading.
            StringBuilder resBuilder = new StringBuilder();
            var seq = 0;
            foreach (var tablePair in InstTablePair.TableList)
            {
                resBuilder.AppendFormat("<{1}>扫描 流程节点表 {0}\r\n", tablePair.Entry, seq++);
                resBuilder.Append(CheckTable(EntryFunc(tablePair)));
                resBuilder.AppendLine();
                resBuilder.AppendFormat("<{1}>扫描 流程携带量表 {0}\r\n", tablePair.Amount, seq++);
                resBuilder.Append(CheckTable(() => this.GetErrorAmountIds(tablePair)));
                resBuilder.AppendLine();
            }
            return resBuilder.ToString();
        }
        
        /// <summary>
        /// 导出备份清除的sql
        /// </summary>
        /// <returns></returns>
        public string ExportCleanUpSql()
        {
            // Produces a script without changing rows, though the orphan queries still run against
            // the database to find the ids to embed.
            StringBuilder resBuilder = new StringBuilder();

            var seq = 0;
            foreach (var tablePair in InstTablePair.TableList)
            {
                resBuilder.AppendFormat("--<{1}>修复 流程节点表 {0}\r\n", tablePair.Entry, seq++);
                resBuilder.Append(this.ExportBackUpAndCleanSql(EntryFunc(tablePair), tablePair.Entry));
                resBuilder.AppendLine();
                resBuilder.AppendFormat("--<{1}>修复 流程携带量表 {0}\r\n", tablePair.Amount, seq++);
                resBuilder.Append(this.ExportBackUpAndCleanSql(this.AmountFunc(tablePair), tablePair.Amount));
                resBuilder.AppendLine();
            }
            
            return resBuilder.ToString();
        }

        /// <summary>
        /// 执行sql备份及清除
        /// </summary>
        /// <returns></returns>
        public string ClearUp()
        {
            // Changes data: for each table with orphans, a new backup table is created and filled,
            // then the orphans are deleted. The returned text logs backup names and affected
            // counts.
            StringBuilder resBuilder = new StringBuilder();
            
            var seq = 0;
            foreach (var tablePair in InstTablePair.TableList)
            {
                resBuilder.AppendFormat("--<{1}>修复 流程节点表 {0}\r\n", tablePair.Entry, seq++);
                resBuilder.Append(this.ExecuteBackUpAndClearUp(EntryFunc(tablePair), tablePair.Entry));
                resBuilder.AppendLine();
                resBuilder.AppendFormat("--<{1}>修复 流程携带量表 {0}\r\n", tablePair.Amount, seq++);
                resBuilder.Append(this.ExecuteBackUpAndClearUp(AmountFunc(tablePair), tablePair.Amount));
                resBuilder.AppendLine();
            }
            
            return resBuilder.ToString();
        }
        
        private StringBuilder CheckTable(Func<Tuple<string, List<string>>> getErrorTupleFunc)
        {
            if (getErrorTupleFunc == null)
            {
                return null;
            }
            StringBuilder resBuilder = new StringBuilder();
            var errorTuple = getErrorTupleFunc.Invoke();
            var errorIds = errorTuple.Item2;
            resBuilder.AppendLine(errorTuple.Item1);
            // Example: two ids give "IdsCnt:2" followed by '11','12'; with no ids the list line
            // reads Null.
            resBuilder.AppendFormat("IdsCnt:{0}\r\n", errorIds.Count);
            resBuilder.AppendLine(GetIdsJoinString(errorIds));
            return resBuilder;
        }

        /// <summary>
        /// 导出备份表，并导出sql语句
        /// </summary>
        /// <param name="getErrorTupleFunc"></param>
        /// <param name="tableName">需要执行清除的表的名称</param>
        /// <returns></returns>
        private StringBuilder ExportBackUpAndCleanSql(Func<Tuple<string, List<string>>> getErrorTupleFunc, string tableName)
        {
            if (getErrorTupleFunc == null)
            {
                return null;
            }
            StringBuilder resBuilder = new StringBuilder();
            var errorTuple = getErrorTupleFunc.Invoke();
            var errorIds = errorTuple.Item2;
            // A table without orphans gets only a comment line, and no backup name is generated.
            if (errorIds.Count <= 0)
            {
                resBuilder.AppendLine("-- 无需修复");
                return resBuilder;
            }
            // Only a name is generated here; the table itself is created by the SELECT INTO in the
            // emitted script.
            var backUpTbName = CreateBackUpTable(Context, tableName);
            resBuilder.AppendLine($"-- 备份表 {backUpTbName}");
            var pkName = InstTablePair.TablePkDict[tableName];
            // Called before the statements are appended, so any declare lines it writes land in
            // the script ahead of the backup and delete statements that use its variables.
            var whereSql = GetIdsWhereSql_Export(pkName, errorIds, resBuilder);
            // SELECT INTO creates and fills the backup table in one statement. The delete reuses
            // the same filter, so it targets exactly the rows copied.
            var backUpSql = $"SELECT * INTO {backUpTbName}\r\n" +
                $"FROM {tableName}\r\n" +
                $"WHERE {whereSql};";
            var cleanUpSql = $"DELETE FROM {tableName}\r\n" +
                $"WHERE {whereSql};";
            resBuilder.AppendFormat("-- back up {0}\r\n", tableName);
            resBuilder.AppendLine(backUpSql);
            resBuilder.AppendFormat("-- clean up {0}\r\n", tableName);
            resBuilder.AppendLine(cleanUpSql);
            return resBuilder;
        }
        
        /// <summary>
        /// 执行备份表及清除
        /// </summary>
        /// <param name="getErrorTupleFunc"></param>
        /// <param name="tableName">需要执行清除的表的名称</param>
        /// <returns></returns>
        private StringBuilder ExecuteBackUpAndClearUp(Func<Tuple<string, List<string>>> getErrorTupleFunc, string tableName)
        {
            if (getErrorTupleFunc == null)
            {
                return null;
            }
            StringBuilder resBuilder = new StringBuilder();
            var errorTuple = getErrorTupleFunc.Invoke();
            var errorIds = errorTuple.Item2;
            // A table without orphans is left untouched, and no backup table is created.
            if (errorIds.Count <= 0)
            {
                resBuilder.AppendLine("-- 无需修复");
                return resBuilder;
            }
            // The name keeps its first 30 characters. For t_BF_InstanceEntry (18 characters) that
            // is the table name, an underscore and 11 hex digits of the GUID; for
            // t_BF_InstanceAmountHis only 7 digits remain.
            var backUpTbName = StringUtils.SubStr($"{tableName}_{Guid.NewGuid().ToString("N")}", 0, 30, "");
            resBuilder.AppendLine($"-- 备份表 {backUpTbName}");
            var pkName = InstTablePair.TablePkDict[tableName];
            var paramList = new List<SqlParam>();
            var whereSql = GetIdsWhereSql(pkName, errorIds, paramList);
            // 实际执行清除的sql语句
            var createTableSql = string.Format("SELECT * INTO {0} FROM {1} WHERE 1=0", backUpTbName, tableName);
            // WHERE 1=0 copies the column layout with no rows, so the INSERT ... SELECT * below
            // has a matching table to fill.
            DBServiceHelper.Execute(Context, createTableSql);
            var backUpSql = $"INSERT INTO {backUpTbName} SELECT * FROM {tableName} WHERE {whereSql};";
            // Backup runs before delete, so each deleted row has already been copied. Both
            // statements share whereSql and paramList, so they match the same ids.
            var affectCnt = DBServiceHelper.Execute(Context, backUpSql, paramList);
            var cleanUpSql = $"DELETE FROM {tableName} WHERE {whereSql};";
            // The count adds inserted and deleted rows, so 5 orphans report AffectCnt:10.
            affectCnt += DBServiceHelper.Execute(Context, cleanUpSql, paramList);
            resBuilder.AppendFormat("--AffectCnt:{0}\r\n", affectCnt);
            return resBuilder;
        }

        /// <summary>
        /// The LEFT JOIN with IS NULL keeps entry rows whose FINSTANCEID has no match in the same
        /// set's node table. The query text is returned together with the ids so callers can show
        /// it.
        /// </summary>
        private Tuple<string, List<string>> GetErrorEntryIds(InstTablePair tablePair)
        {
            // 流程节点表 节点异常 ： 流程节点表中流程实例id在实例表中不存在
            string tbEntryErrorInstSql = $@"SELECT CHECKENTRY.FROUTEID FROM {tablePair.Entry} CHECKENTRY
LEFT JOIN {tablePair.Node} CHECKNODE ON CHECKENTRY.FINSTANCEID = CHECKNODE.FINSTANCEID
WHERE CHECKNODE.FINSTANCEID IS NULL";
            var errorRouteIds = new List<string>();
            using (IDataReader reader = DBServiceHelper.ExecuteReader(Context, tbEntryErrorInstSql))
            {
                while (reader.Read())
                {
                    // Route ids are read as strings; later they are quoted as literals or bound as
                    // AnsiString parameters.
                    errorRouteIds.Add(DBReaderUtils.GetValue<string>(reader, "FROUTEID"));
                }
            }
            return new Tuple<string, List<string>>(tbEntryErrorInstSql, errorRouteIds);
        }

        /// <summary>
        /// Defers the query: nothing runs until the consumer invokes the returned delegate.
        /// </summary>
        private Func<Tuple<string, List<string>>> EntryFunc(InstTablePair tablePair)
        {
            return () => this.GetErrorEntryIds(tablePair);
        }

        /// <summary>
        /// An amount row is reported when its FROUTEID has no entry row, or when that entry's
        /// instance has no node row. In either case the joined FINSTANCEID is NULL.
        /// </summary>
        private Tuple<string, List<string>> GetErrorAmountIds(InstTablePair tablePair)
        {
            // 流程携带量表 节点异常： 携带量表对应的流程实例在实例表中不存在
            string tbAmountErrorInstSql = $@"SELECT CHECKAMOUNT.FDETAILID FROM {tablePair.Amount} CHECKAMOUNT
LEFT JOIN {tablePair.Entry} CHECKENTRY ON CHECKAMOUNT.FROUTEID = CHECKENTRY.FROUTEID
LEFT JOIN {tablePair.Node} CHECKNODE ON CHECKENTRY.FINSTANCEID = CHECKNODE.FINSTANCEID
WHERE CHECKNODE.FINSTANCEID IS NULL";
            var errorDetailIds = new List<string>();
            using (IDataReader reader = DBServiceHelper.ExecuteReader(Context, tbAmountErrorInstSql))
            {
                while (reader.Read())
                {
                    errorDetailIds.Add(DBReaderUtils.GetValue<string>(reader, "FDETAILID"));
                }
            }
            return new Tuple<string, List<string>>(tbAmountErrorInstSql, errorDetailIds);
        }

        private Func<Tuple<string, List<string>>> AmountFunc(InstTablePair tablePair)
        {
            return () => this.GetErrorAmountIds(tablePair);
        }

        private static string GetIdsJoinString(List<string> errorIds)
        {
            // Serves both reports and SQL IN lists; a null or empty list gives the text Null.
            if (ListUtils.IsEmpty(errorIds))
            {
                return "Null";
            }
            // Example: ids 11 and 12 give '11','12'.
            return string.Join(",", errorIds.Select(x => $"'{x}'"));
        }
        
        /// <summary>
        /// Script form of GetIdsWhereSql: ids are written into the script as literals instead of
        /// bound parameters. No ids gives 1=0. One id gives a declared varchar(50) variable. Up to
        /// 20 ids give an IN list of quoted literals. More give a udt_varchartable variable, filled
        /// by one multi-row insert and matched with EXISTS.
        /// </summary>
        private static string GetIdsWhereSql_Export(string pkName, List<string> idsList, StringBuilder sqlBuilder)
        {
            if (idsList == null || idsList.Count <= 0)
            {
                return "1=0";
            }
            if (idsList.Count == 1)
            {
                var pkParam = CreateSqlParam("@PkId");
                sqlBuilder.AppendLine($"declare {pkParam} varchar(50)");
                sqlBuilder.AppendLine($"set {pkParam} = '{idsList[0]}'");
                return $"{pkName} = {pkParam}";
            }
            if (idsList.Count <= 20)
            {
                return $"{pkName} in ({GetIdsJoinString(idsList)})";
            }

            var udtParam = CreateSqlParam("@PkIds");
            sqlBuilder.AppendLine($"declare {udtParam} udt_varchartable");
            sqlBuilder.AppendLine($"insert into {udtParam}(fid) values");
            // Each row is written with a trailing comma; on the last row that comma is removed
            // before the line break, so the insert ends with ('c') rather than ('c'),.
            for (var i = 0; i < idsList.Count; i++)
            {
                sqlBuilder.Append($"('{idsList[i]}'),");
                if (i == idsList.Count - 1)
                {
                    sqlBuilder.Remove(sqlBuilder.Length - 1, 1);
                }
                sqlBuilder.AppendLine();
            }
            return $"EXISTS (SELECT 1 FROM {udtParam} tmpPkIds WHERE tmpPkIds.FID = {pkName})";
        }
        
        private static string GetIdsWhereSql(string pkName, List<string> idsList, List<SqlParam> paramList)
        {
            if (idsList == null || idsList.Count <= 0)
            {
                return "1=0";
            }
            if (idsList.Count == 1)
            {
                var paramName = CreateSqlParam("@PkId");
                paramList.Add(new SqlParam(paramName, KDDbType.AnsiString, idsList[0]));
                return $"{pkName} in ({paramName})";
            }
            if (idsList.Count <= 20)
            {
                var paramNames = new List<string>();
                foreach (var id in idsList)
                {
                    var itemParamName = CreateSqlParam("@PkId");
                    paramList.Add(new SqlParam(itemParamName, KDDbType.AnsiString, id));
                    paramNames.Add(itemParamName);
                }
                return $"{pkName} in ({string.Join(",", paramNames)})";
            }

            var udtParamName = CreateSqlParam("@PkIds");
            var udtSelectSql = StringUtils.GetSqlWithCardinality(idsList.Count, udtParamName, 2, false);
            paramList.Add(new SqlParam(udtParamName, KDDbType.Udt, idsList));
            // The correlation uses b.FID, so the select built by GetSqlWithCardinality must expose
            // the id column under alias b.
            return $" EXISTS ({udtSelectSql} WHERE b.FID = {pkName})";
        }

        private static string CreateBackUpTable(Context ctx, string tableName)
        {
            // Returns null for the three Oracle types. Otherwise it returns table_bos_ plus the
            // local date as yyyyMMdd, an underscore and the first 6 hex digits of a new GUID.
            switch (ctx.DatabaseType)
            {
                case DatabaseType.Oracle:
                case DatabaseType.Oracle9:
                case DatabaseType.Oracle10:
                    return null;
                default: // eg. sql server
                    return $"{tableName}_bos_{DateTime.Now.ToString("yyyyMMdd")}_{StringUtils.SubStr(Guid.NewGuid().ToString("N"), 0, 6, "")}";
            }
        }

        private static string CreateSqlParam(string paramName)
        {
            // Appends the first 6 characters of a new GUID, so repeated base names such as @PkId
            // become distinct within one statement, e.g. @PkId_3f9a1c.
            return $"{paramName}_{StringUtils.SubStr(Guid.NewGuid().ToString(), 0, 6, "")}";
        }
    }
}
