// stand-in for the host platform: Kingdee.BOS.ServiceHelper
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.SystemElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Host;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.ServiceHelper
{

    /// <summary>Loads and saves business data objects.</summary>
    public static class BusinessDataServiceHelper
    {
        /// <summary>The form's bills whose head rows match the filter (the selector is not needed: whole bills are loaded).</summary>
        public static DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selector, OQLFilter filter)
        {
            return Load(ctx, Metadata(formId).BusinessInfo, selector, filter);
        }

        public static DynamicObject[] Load(Context ctx, BusinessInfo businessInfo, List<SelectorItemInfo> selector, OQLFilter filter)
        {
            return HostOrm.Load(businessInfo, ToWhere(filter));
        }

        public static DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter queryParameter)
        {
            BusinessInfo info = queryParameter.BusinessInfo ?? FormRegistry.FindBusinessInfo(type)
                ?? (string.IsNullOrEmpty(queryParameter.FormId) ? null : Metadata(queryParameter.FormId).BusinessInfo);
            if (info == null) throw new InvalidOperationException("stand-in: no form metadata for data type " + type.Name);
            return HostOrm.Load(info, queryParameter.FilterClauseWihtKey, queryParameter.SqlParams);
        }

        /// <summary>Objects by key: a form's bills (the type of a registered form's head, or named after a form), or rows of a business-flow table type.</summary>
        public static DynamicObject[] Load(Context ctx, object[] pkArray, DynamicObjectType type)
        {
            if (type is BusinessFlowTableType table) return HostOrm.LoadTable(table, pkArray);
            BusinessInfo info = FormRegistry.FindBusinessInfo(type);
            if (info == null) throw new InvalidOperationException("stand-in: no form metadata for data type " + type.Name);
            return HostOrm.LoadByPks(info, pkArray);
        }

        public static DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type)
        {
            return Load(ctx, new[] { pk }, type).FirstOrDefault();
        }

        /// <summary>
        /// No cache is kept or read here. Each call goes straight to Load, so a bill saved just
        /// before is always seen.
        /// </summary>
        public static DynamicObject[] LoadFromCache(Context ctx, string formId, List<SelectorItemInfo> selector, OQLFilter filter)
        {
            return Load(ctx, formId, selector, filter);
        }

        /// <summary>Saves each bill (head inserted or updated, entries replaced); one result line per bill.</summary>
        public static OperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option, string operationNumber)
        {
            // The option and operationNumber arguments are not used. Each bill goes straight to
            // HostOrm.Save, with nothing run before or after it. Only SQLite,
            // InvalidOperationException and FormatException errors become a failed line. Any other
            // exception leaves the loop and stops the remaining bills.
            var result = new OperationResult { IsSuccess = true };
            string pkProperty = FormRegistry.GetPkProperty(businessInfo);
            Field billNo = businessInfo.GetBillNoField();
            foreach (DynamicObject obj in dataEntities ?? new DynamicObject[0])
            {
                var line = new OperateResult { SuccessStatus = true, Message = "保存成功" };
                try
                {
                    HostOrm.Save(businessInfo, obj);
                }
                catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException || ex is InvalidOperationException || ex is FormatException)
                {
                    line.SuccessStatus = false;
                    line.Message = ex.Message;
                    result.IsSuccess = false;
                }
                object name = billNo == null ? null : obj[billNo.PropertyName];
                line.Name = System.Convert.ToString(HostOrm.IsBlank(name) ? obj[pkProperty] : name);
                result.OperateResult.Add(line);
            }
            return result;
        }

        /// <summary>The subsystems of T_META_SUBSYSTEM in their order.</summary>
        public static List<SubSystem> GetConsoleSubSystem(Context ctx)
        {
            return HostDatabase.Query("SELECT FID, FNAME, FTOPCLASSID, FSEQ FROM T_META_SUBSYSTEM ORDER BY FSEQ, FID").Select(r => new SubSystem
            {
                Id = System.Convert.ToString(r["FID"]),
                Name = new LocaleValue(System.Convert.ToString(r["FNAME"])),
                TopClassID = System.Convert.ToString(r["FTOPCLASSID"]),
                Seq = System.Convert.ToInt32(r["FSEQ"] ?? 0)
            }).ToList();
        }

        internal static FormMetadata Metadata(string formId)
        {
            FormMetadata meta = FormRegistry.GetMetadata(formId);
            if (meta == null) throw new InvalidOperationException("stand-in: no form file for form " + formId);
            return meta;
        }

        /// <summary>The filter's texts joined with AND (null when there is none).</summary>
        internal static string ToWhere(OQLFilter filter)
        {
            List<string> parts = (filter ?? new OQLFilter()).Where(f => f != null && !string.IsNullOrWhiteSpace(f.FilterString)).Select(f => "(" + f.FilterString + ")").ToList();
            return parts.Count == 0 ? null : string.Join(" AND ", parts);
        }
    }

    /// <summary>The outcome of a service operation: success and one result line per item.</summary>
    public class OperationResult
    {
        public bool IsSuccess { get; set; }
        public OperateResultCollection OperateResult { get; set; } = new OperateResultCollection();
    }

    /// <summary>Reads typed values from a data reader.</summary>
    public static class DBReaderUtils
    {
        public static T GetValue<T>(IDataReader reader, string name)
        {
            object value = reader[name];
            if (value == null || value is DBNull) return default(T);
            if (value is T typed) return typed;
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Runs SQL on the host database.</summary>
    public static class DBServiceHelper
    {
        public static int Execute(Context ctx, string strSQL)
        {
            return HostDatabase.Execute(strSQL);
        }

        public static int Execute(Context ctx, string strSQL, List<SqlParam> paramList)
        {
            return HostDatabase.Execute(strSQL, paramList);
        }

        public static DataSet ExecuteDataSet(Context ctx, string strSQL)
        {
            return HostDatabase.ExecuteDataSet(strSQL);
        }

        /// <summary>The rows of a query as data objects (src passes null for the row type and the transaction).</summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string strSQL, DynamicObjectType dynamicObjectType, IDbTransaction transaction, CommandType commandType, params SqlParam[] paramList)
        {
            // The transaction and the command type are not used. The SQL is always run as text
            // through HostDatabase, which is never handed the caller's transaction.
            var rows = HostDatabase.Query(strSQL, paramList);
            DynamicObjectType type = dynamicObjectType ?? new DynamicObjectType("QueryRow");
            if (dynamicObjectType == null)
            {
                foreach (string name in rows.SelectMany(r => r.Keys)) type.RegisterSimpleProperty(name);
            }
            var result = new DynamicObjectCollection(type);
            foreach (Dictionary<string, object> row in rows)
            {
                var obj = new DynamicObject(type);
                foreach (KeyValuePair<string, object> cell in row) obj[cell.Key] = cell.Value;
                result.Add(obj);
            }
            return result;
        }

        public static IDataReader ExecuteReader(Context ctx, string strSQL)
        {
            return HostDatabase.ExecuteReader(strSQL);
        }

        public static IDataReader ExecuteReader(Context ctx, string strSQL, List<SqlParam> paramList)
        {
            return HostDatabase.ExecuteReader(strSQL, paramList);
        }

        /// <summary>The first column of the first row, or defaultValue when there is none.</summary>
        public static T ExecuteScalar<T>(Context ctx, string strSQL, T defaultValue, params SqlParam[] paramList)
        {
            object value = HostDatabase.ExecuteScalar(strSQL, paramList);
            if (value == null) return defaultValue;
            if (value is T typed) return typed;
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target == typeof(DateTime)) return (T)(object)DateTime.Parse(System.Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            if (target == typeof(bool) && value is string text) return (T)(object)(text.Trim() == "1" || text.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));
            return (T)System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        public static void Reindex(Context ctx, List<string> tableNames)
        {
            foreach (string table in tableNames ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(table) && HostDatabase.TableExists(table)) HostDatabase.Execute("REINDEX " + HostOrm.Quote(table.Trim()));
            }
        }
    }

    /// <summary>The data center: the current developer (ISV) and package ownership.</summary>
    public static class DataCenterService
    {
        /// <summary>No ISV is signed in to the stand-in's data center.</summary>
        public static ISV GetCurrentISV()
        {
            return null;
        }

        /// <summary>The paid-package owner check: always closed in the stand-in.</summary>
        public static bool IsSameIsv(Context ctx, string packageId, string isvId, string isvCode)
        {
            return false;
        }
    }

    public enum KDDbType { String, AnsiString, Int32, Int64, Decimal, DateTime, Udt }

    /// <summary>The operation log.</summary>
    public static class LogServiceHelper
    {
        public static void WriteLog(Context ctx, LogObject logObject)
        {
            HostDatabase.Execute("INSERT INTO T_BAS_OPERATELOG (FUSERID, FDATETIME, FOBJECTTYPEID, FSUBSYSTEMID, FOPERATENAME, FDESCRIPTION, FENVIRONMENT) VALUES (@user, @time, @object, @sub, @name, @text, @env)", new[]
            {
                new SqlParam("@user", KDDbType.Int64, ctx == null ? 0 : ctx.UserId),
                new SqlParam("@time", KDDbType.DateTime, DateTime.Now),
                new SqlParam("@object", KDDbType.String, logObject.ObjectTypeId),
                new SqlParam("@sub", KDDbType.String, logObject.SubSystemId),
                new SqlParam("@name", KDDbType.String, logObject.OperateName),
                new SqlParam("@text", KDDbType.String, logObject.Description),
                new SqlParam("@env", KDDbType.String, logObject.Environment.ToString())
            });
            // Besides the table row, the stub also writes the description to the host output.
            HostOutput.Write("log: " + logObject.Description);
        }
    }

    /// <summary>
    /// Loads and saves metadata. Load results are cast by the callers to FormMetadata,
    /// BusinessFlowMetadata or WriteBackRuleMetadata, which share no base type here, so they are object.
    /// </summary>
    public static partial class MetaDataServiceHelper
    {
        /// <summary>A form's metadata from the form registry (null when no form file has this id).</summary>
        public static object Load(Context ctx, string id, bool loadReferences)
        {
            return FormRegistry.GetMetadata(id);
        }

        /// <summary>The top classes of T_META_TOPCLASS in their order.</summary>
        public static List<TopClass> GetTopClasses(Context ctx)
        {
            return HostDatabase.Query("SELECT FID, FNAME, FTOOLTIPS, FSEQ FROM T_META_TOPCLASS ORDER BY FSEQ, FID").Select(r => new TopClass
            {
                Id = System.Convert.ToString(r["FID"]),
                Name = new LocaleValue(System.Convert.ToString(r["FNAME"])),
                ToolTips = new LocaleValue(System.Convert.ToString(r["FTOOLTIPS"])),
                Seq = System.Convert.ToInt32(r["FSEQ"] ?? 0)
            }).ToList();
        }
    }


    public static class OrganizationServiceHelper
    {
        public static List<long> GetOrgIdsByFuncId(Context ctx, string funcId)
        {
            // no table ties organisations to functions: every usable organisation
            return HostDatabase.Query("SELECT FORGID FROM T_ORG_ORGANIZATIONS WHERE FFORBIDSTATUS = 'A' ORDER BY FORGID").Select(r => System.Convert.ToInt64(r["FORGID"])).ToList();
        }
    }

    public static class PermissionServiceHelper
    {
        /// <summary>Whether the current user holds the permission item on the business object.</summary>
        public static PermissionAuthResult FuncPermissionAuth(Context ctx, BusinessObject businessObject, string permissionItemId)
        {
            string formId = businessObject == null ? null : businessObject.Id;
            bool granted = HostDatabase.ExecuteScalar("SELECT 1 FROM T_SEC_PERMISSION WHERE FUSERID = @user AND FOBJECTTYPEID = @object AND FPERMISSIONITEMID = @item", new[]
            {
                new SqlParam("@user", KDDbType.Int64, ctx.UserId),
                new SqlParam("@object", KDDbType.String, formId),
                new SqlParam("@item", KDDbType.String, permissionItemId)
            }) != null;
            return new PermissionAuthResult { Id = formId, Passed = granted, Message = granted ? null : "您没有“{0}”的权限。" };
        }
    }

    public static class QueryServiceHelper
    {
        public static DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter queryParameter, List<SqlParam> paramList = null)
        {
            BusinessInfo info = queryParameter.BusinessInfo ?? BusinessDataServiceHelper.Metadata(queryParameter.FormId).BusinessInfo;
            return HostOrm.Query(info, queryParameter.SelectItems == null ? null : queryParameter.SelectItems.Select(s => s.Key), queryParameter.FilterClauseWihtKey, (paramList ?? new List<SqlParam>()).Concat(queryParameter.SqlParams).ToList());
        }
    }
}
