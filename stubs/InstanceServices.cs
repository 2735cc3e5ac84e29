// stand-in for the host platform: Kingdee.BOS.ServiceHelper: flow instances, tracking and upgrade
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

	/// <summary>Flow instances, their archives and their trackers.</summary>
	public static partial class BusinessFlowDataServiceHelper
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
