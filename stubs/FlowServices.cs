// stand-in for the host platform: Kingdee.BOS.ServiceHelper: flow definitions, versions, favourites, rule metadata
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

	/// <summary>Flow definitions, versions, favourites and table definitions.</summary>
	public static partial class BusinessFlowServiceHelper
	{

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

	/// <summary>
	/// Loads and saves metadata. Load results are cast by the callers to FormMetadata,
	/// BusinessFlowMetadata or WriteBackRuleMetadata, which share no base type here, so they are object.
	/// </summary>
	public static partial class MetaDataServiceHelper
	{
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
	}

}
