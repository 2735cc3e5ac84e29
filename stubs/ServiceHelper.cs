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
	public static partial class MetaDataServiceHelper
	{
		public static object Load(Context ctx, string id, bool loadReferences)
		{
			throw new NotSupportedException("stand-in: MetaDataServiceHelper.Load needs the form registry");
		}

		public static List<TopClass> GetTopClasses(Context ctx)
		{
			throw new NotSupportedException("stand-in: MetaDataServiceHelper.GetTopClasses needs the host database");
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
