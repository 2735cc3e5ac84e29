/*
 * Runs the SQL behind the monitoring form. It returns total row counts of the live and history
 * instance tables plus the latest archive time, and per-day counts of instances and their entry
 * rows. Those daily counts come either by start time from the live tables or by archive time from
 * the history tables. Results are packed into JSONObject and JSONArray values under the keys
 * DataMonitorEdit reads: FInstanceCount, FInstanceHisCount, BackupTime, FDate, FCount and
 * FEntryCount.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Instances
{
    /// <summary>
    /// 业务流程数据监控工具辅助类
    /// </summary>
    internal class DataMonitorHelper
    {
        /// <summary>
        /// 获取指定账套数据库流程实例的基本信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public static JSONObject GetInstanceInfo(Context ctx)
        {
            JSONObject info = new JSONObject();

            // 查询流程实例行数
            GetTableRowCount(ctx, info, "T_BF_INSTANCE", "FInstanceCount");
            // 查询流程实例历史行数
            GetTableRowCount(ctx, info, "T_BF_INSTANCEHIS", "FInstanceHisCount");
            // 查询流程最近备份时间
            var backupTime = DBServiceHelper.ExecuteScalar<string>(ctx, "select max(fbackuptime) from t_BF_Instancehis", "");
            info.Add("BackupTime", backupTime);

            return info;
        }

        /// <summary>
        /// 获取指定账套数据库流程实例的按天统计信息(新增的)
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="day"></param>
        /// <returns></returns>
        public static JSONArray GetInstanceNewInfo(Context ctx, int day)
        {
            JSONArray result = new JSONArray();
            // 实例数量以及实例包含的分录数据统计
            string sql = @"select to_char(fstarttime, 'yyyy-mm-dd') FDate,count(1) FCount,sum(FEntryCount) FEntryCount
from (select a.finstanceid,a.fstarttime,count(1) FEntryCount from t_BF_Instance a 
inner join t_BF_Instanceentry b on a.finstanceid = b.finstanceid
where datediff(dd, a.fstarttime, GETDATE()) <= @day 
group by a.finstanceid,a.fstarttime) x
group by to_char(fstarttime, 'yyyy-mm-dd')";
            // The span is bound as a typed parameter rather than formatted into the SQL text.
            var p = new List<SqlParam> { new SqlParam("@day", KDDbType.Int32, day) };
            // The using block disposes the reader even if a conversion throws partway through the
            // loop.
            using (IDataReader reader = DBServiceHelper.ExecuteReader(ctx, sql, p))
            {
                while (reader.Read())
                {
                    JSONObject record = new JSONObject();
                    // Each result row becomes one record, and days without matching instances
                    // return no row. The chart therefore shows only dates that have data.
                    record.Add("FDate", Convert.ToString(reader["FDate"]));
                    record.Add("FCount", Convert.ToInt32(reader["FCount"]));
                    record.Add("FEntryCount", Convert.ToInt32(reader["FEntryCount"]));
                    result.Add(record);
                }
            }

            return result;
        }

        /// <summary>
        /// 获取指定账套数据库流程实例的按天统计信息(已经归档的)
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="day"></param>
        /// <returns></returns>
        public static JSONArray GetInstanceBackupInfo(Context ctx, int day)
        {
            JSONArray result = new JSONArray();
            // 实例数量以及实例包含的分录数据统计
            string sql = @"select to_char(fbackuptime, 'yyyy-mm-dd') FDate,count(1) FCount,sum(FEntryCount) FEntryCount
from (select a.finstanceid,a.fbackuptime,count(1) FEntryCount from t_BF_Instancehis a 
inner join t_BF_Instanceentryhis b on a.finstanceid = b.finstanceid
where datediff(dd, a.fbackuptime, GETDATE()) <= @day 
group by a.finstanceid,a.fbackuptime) x
group by to_char(fbackuptime, 'yyyy-mm-dd')";
            var p = new List<SqlParam> { new SqlParam("@day", KDDbType.Int32, day) };
            using (IDataReader reader = DBServiceHelper.ExecuteReader(ctx, sql, p))
            {
                while (reader.Read())
                {
                    JSONObject record = new JSONObject();
                    record.Add("FDate", Convert.ToString(reader["FDate"]));
                    record.Add("FCount", Convert.ToInt32(reader["FCount"]));
                    record.Add("FEntryCount", Convert.ToInt32(reader["FEntryCount"]));
                    result.Add(record);
                }
            }

            return result;
        }


        // --------------------------------------------------------------------------------------------------------------
        // 私有方法

        /// <summary>
        /// 查询表的数据行数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="info"></param>
        /// <param name="tableName"></param>
        /// <param name="key"></param>
        private static void GetTableRowCount(Context ctx, JSONObject info, string tableName, string key)
        {
            // The table name is formatted into the statement text. The count is written into the
            // caller's info object under key, so GetInstanceInfo fills one object across several
            // calls.
            string sql = "select count(1) from {0}";
            var count = DBServiceHelper.ExecuteScalar<int>(ctx, string.Format(sql, tableName), 0);
            info.Add(key, count);
        }
    }
}
