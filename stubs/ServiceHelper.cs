// stand-in for the host platform: Kingdee.BOS.ServiceHelper
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.SystemElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.ServiceHelper
{
	/// <summary>Loads and saves business data objects.</summary>
	public static class BusinessDataServiceHelper
	{
		public static DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selector, OQLFilter filter)
		{
			throw new NotSupportedException("stand-in: BusinessDataServiceHelper.Load needs the host database");
		}

		public static DynamicObject[] Load(Context ctx, BusinessInfo businessInfo, List<SelectorItemInfo> selector, OQLFilter filter)
		{
			throw new NotSupportedException("stand-in: BusinessDataServiceHelper.Load needs the host database");
		}

		public static DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter queryParameter)
		{
			throw new NotSupportedException("stand-in: BusinessDataServiceHelper.Load needs the host database");
		}

		public static DynamicObject[] Load(Context ctx, object[] pkArray, DynamicObjectType type)
		{
			throw new NotSupportedException("stand-in: BusinessDataServiceHelper.Load needs the host database");
		}

		public static DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type)
		{
			throw new NotSupportedException("stand-in: BusinessDataServiceHelper.LoadSingle needs the host database");
		}

		public static DynamicObject[] LoadFromCache(Context ctx, string formId, List<SelectorItemInfo> selector, OQLFilter filter)
		{
			throw new NotSupportedException("stand-in: BusinessDataServiceHelper.LoadFromCache needs the host database");
		}

		public static OperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option, string operationNumber)
		{
			throw new NotSupportedException("stand-in: BusinessDataServiceHelper.Save needs the host database");
		}

		public static List<SubSystem> GetConsoleSubSystem(Context ctx)
		{
			throw new NotSupportedException("stand-in: BusinessDataServiceHelper.GetConsoleSubSystem needs the host database");
		}
	}

	/// <summary>The outcome of a service operation: success and one result line per item.</summary>
	public class OperationResult
	{
		public bool IsSuccess { get; set; }
		public OperateResultCollection OperateResult { get; set; } = new OperateResultCollection();
	}

	/// <summary>Flow instances, their archives and their trackers.</summary>
	public static class BusinessFlowDataServiceHelper
	{
		public static List<BusinessFlowTracker> GetInstanceEntry(Context ctx, string formId, long[] billIds)
		{
			throw new NotSupportedException("stand-in: BusinessFlowDataServiceHelper.GetInstanceEntry needs the host database");
		}

		public static List<TargetEntityInfo> GetTargetEntityInfo(Context ctx, string formId, string entityKey, long[] ids, string target)
		{
			throw new NotSupportedException("stand-in: BusinessFlowDataServiceHelper.GetTargetEntityInfo needs the host database");
		}

		public static string ComparerArchiveFile(Context ctx, long fileId1, long fileId2)
		{
			throw new NotSupportedException("stand-in: BusinessFlowDataServiceHelper.ComparerArchiveFile needs the host database");
		}

		public static string GetArchiveFile(Context ctx, long fileId)
		{
			throw new NotSupportedException("stand-in: BusinessFlowDataServiceHelper.GetArchiveFile needs the host database");
		}

		public static List<BusinessFlowTracker> GetBusinessFlowTracker(Context ctx, string[] instanceIds)
		{
			throw new NotSupportedException("stand-in: BusinessFlowDataServiceHelper.GetBusinessFlowTracker needs the host database");
		}

		public static void BackUpInstance(Context ctx)
		{
			throw new NotSupportedException("stand-in: BusinessFlowDataServiceHelper.BackUpInstance needs the host database");
		}

		public static ChangeInstancesVersionResult ChangeInstancesVersion(Context ctx, ChangeInstancesVersionArgs args)
		{
			throw new NotSupportedException("stand-in: BusinessFlowDataServiceHelper.ChangeInstancesVersion needs the host database");
		}

		public static JSONObject RepairBusinessFlowData(Context ctx, string masterId)
		{
			throw new NotSupportedException("stand-in: BusinessFlowDataServiceHelper.RepairBusinessFlowData needs the host database");
		}

		public static TableDefine GetExistTableDefinition(Context ctx, string formId, string entityKey)
		{
			throw new NotSupportedException("stand-in: BusinessFlowDataServiceHelper.GetExistTableDefinition needs the host database");
		}

		public static void MoveInstToCurrTable(Context ctx, string tableNumber, long[] entityIds)
		{
			throw new NotSupportedException("stand-in: BusinessFlowDataServiceHelper.MoveInstToCurrTable needs the host database");
		}

		/// <summary>Linked ids up or down stream of the given ids, by table number.</summary>
		public static Dictionary<string, List<long>> GetTrackNodes(Context ctx, Dictionary<TableDefine, List<long>> ids, bool isTrackDown)
		{
			throw new NotSupportedException("stand-in: BusinessFlowDataServiceHelper.GetTrackNodes needs the host database");
		}
	}

	/// <summary>Flow definitions, versions, favourites and table definitions.</summary>
	public static class BusinessFlowServiceHelper
	{
		public static bool AddFavouriteBFlow(Context ctx, long[] flowIds)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.AddFavouriteBFlow needs the host database");
		}

		public static bool DelFavouriteBFlow(Context ctx, long[] flowIds)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.DelFavouriteBFlow needs the host database");
		}

		public static string GetFlowVersionEntryFormId(Context ctx, string flowId)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.GetFlowVersionEntryFormId needs the host database");
		}

		public static BusinessflowModel GetModelById(Context ctx, string id)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.GetModelById needs the host database");
		}

		public static DynamicObjectCollection GetUsedFlowIds(Context ctx, string[] ids)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.GetUsedFlowIds needs the host database");
		}

		public static string GetVersionSerialNumber(Context ctx, string procDefId)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.GetVersionSerialNumber needs the host database");
		}

		public static BusinessFlowVersionMetadata LoadFlowVersionMetadata(Context ctx, string flowId)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.LoadFlowVersionMetadata needs the host database");
		}

		public static TableDefine LoadTableDefine(Context ctx, string tableNumber)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.LoadTableDefine needs the host database");
		}

		public static TableDefine LoadTableDefine(Context ctx, string formId, string entityKey, bool create)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.LoadTableDefine needs the host database");
		}

		public static void SetDefaultVersion(Context ctx, string procDefId, string versionId)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.SetDefaultVersion needs the host database");
		}

		public static void SetVersionsStatus(Context ctx, string[] versionIds, int status)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.SetVersionsStatus needs the host database");
		}

		/// <summary>One message per failed conversion; empty when all pass.</summary>
		public static string[] ValidateConvert(Context ctx, BusinessflowModel model)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.ValidateConvert needs the host database");
		}

		/// <summary>True when the flow has no version with this number yet.</summary>
		public static bool ValidateVersionNo(Context ctx, string procDefId, string versionNo)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.ValidateVersionNo needs the host database");
		}
	}

	/// <summary>Upgrade of old tracker data.</summary>
	public static class BusinessFlowTrackerServiceHelper
	{
		public static int GetUpgrateTotalCount(Context ctx)
		{
			throw new NotSupportedException("stand-in: BusinessFlowTrackerServiceHelper.GetUpgrateTotalCount needs the host database");
		}

		public static void UpgateSheet(Context ctx, int batchCount, int threadCount)
		{
			throw new NotSupportedException("stand-in: BusinessFlowTrackerServiceHelper.UpgateSheet needs the host database");
		}
	}

	/// <summary>Conversion rules between bills.</summary>
	public static class ConvertServiceHelper
	{
		public static List<ConvertBillElement> GetConvertBills(Context ctx, FormOperationEnum operation, string formId, bool includeSelf)
		{
			throw new NotSupportedException("stand-in: ConvertServiceHelper.GetConvertBills needs the host database");
		}

		public static void SplitConvertRule(Context ctx, string destFormId)
		{
			throw new NotSupportedException("stand-in: ConvertServiceHelper.SplitConvertRule needs the host database");
		}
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
			throw new NotSupportedException("stand-in: DBServiceHelper.Execute needs the host database");
		}

		public static int Execute(Context ctx, string strSQL, List<SqlParam> paramList)
		{
			throw new NotSupportedException("stand-in: DBServiceHelper.Execute needs the host database");
		}

		public static DataSet ExecuteDataSet(Context ctx, string strSQL)
		{
			throw new NotSupportedException("stand-in: DBServiceHelper.ExecuteDataSet needs the host database");
		}

		/// <summary>The rows of a query as data objects (src passes null for the row type and the transaction).</summary>
		public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string strSQL, DynamicObjectType dynamicObjectType, IDbTransaction transaction, CommandType commandType, params SqlParam[] paramList)
		{
			throw new NotSupportedException("stand-in: DBServiceHelper.ExecuteDynamicObject needs the host database");
		}

		public static IDataReader ExecuteReader(Context ctx, string strSQL)
		{
			throw new NotSupportedException("stand-in: DBServiceHelper.ExecuteReader needs the host database");
		}

		public static IDataReader ExecuteReader(Context ctx, string strSQL, List<SqlParam> paramList)
		{
			throw new NotSupportedException("stand-in: DBServiceHelper.ExecuteReader needs the host database");
		}

		/// <summary>The first column of the first row, or defaultValue when there is none.</summary>
		public static T ExecuteScalar<T>(Context ctx, string strSQL, T defaultValue, params SqlParam[] paramList)
		{
			throw new NotSupportedException("stand-in: DBServiceHelper.ExecuteScalar needs the host database");
		}

		public static void Reindex(Context ctx, List<string> tableNames)
		{
			throw new NotSupportedException("stand-in: DBServiceHelper.Reindex needs the host database");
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
			throw new NotSupportedException("stand-in: LogServiceHelper.WriteLog needs the host database");
		}
	}

	/// <summary>
	/// Loads and saves metadata. Load results are cast by the callers to FormMetadata,
	/// BusinessFlowMetadata or WriteBackRuleMetadata, which share no base type here, so they are object.
	/// </summary>
	public static class MetaDataServiceHelper
	{
		public static object Load(Context ctx, string id, bool loadReferences)
		{
			throw new NotSupportedException("stand-in: MetaDataServiceHelper.Load needs the form registry");
		}

		public static object LoadByModelTypeId(Context ctx, string id, int modelTypeId, bool loadReferences)
		{
			throw new NotSupportedException("stand-in: MetaDataServiceHelper.LoadByModelTypeId needs the host database");
		}

		public static void Save(Context ctx, object metadata)
		{
			throw new NotSupportedException("stand-in: MetaDataServiceHelper.Save needs the host database");
		}

		public static void Save(Context ctx, object metadata, OperateOption option)
		{
			throw new NotSupportedException("stand-in: MetaDataServiceHelper.Save needs the host database");
		}

		public static List<TopClass> GetTopClasses(Context ctx)
		{
			throw new NotSupportedException("stand-in: MetaDataServiceHelper.GetTopClasses needs the host database");
		}

		public static DynamicObjectCollection GetMetadataLog(Context ctx, string metadataId, int metaType)
		{
			throw new NotSupportedException("stand-in: MetaDataServiceHelper.GetMetadataLog needs the host database");
		}

		public static string GetMetadataLogDetail(Context ctx, int logId, int metaType)
		{
			throw new NotSupportedException("stand-in: MetaDataServiceHelper.GetMetadataLogDetail needs the host database");
		}
	}

	public static class OrganizationServiceHelper
	{
		public static List<long> GetOrgIdsByFuncId(Context ctx, string funcId)
		{
			throw new NotSupportedException("stand-in: OrganizationServiceHelper.GetOrgIdsByFuncId needs the host database");
		}
	}

	public static class PermissionServiceHelper
	{
		/// <summary>Whether the current user holds the permission item on the business object.</summary>
		public static PermissionAuthResult FuncPermissionAuth(Context ctx, BusinessObject businessObject, string permissionItemId)
		{
			throw new NotSupportedException("stand-in: PermissionServiceHelper.FuncPermissionAuth needs the permission table");
		}
	}

	public static class QueryServiceHelper
	{
		public static DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter queryParameter, List<SqlParam> paramList = null)
		{
			throw new NotSupportedException("stand-in: QueryServiceHelper.GetDynamicObjectCollection needs the host database");
		}
	}
}

namespace Kingdee.BOS.Core.BusinessFlow.ServiceArgs
{
	// Named in src/Instances/InstancesList.cs (the only file using this namespace) but missing from the skeletons.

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
