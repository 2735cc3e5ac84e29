// stand-in for the host platform: Kingdee.BOS.ServiceHelper: tracking, table definitions, convert bills and the data upgrade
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
	public static partial class BusinessFlowDataServiceHelper
	{

		/// <summary>Linked ids up or down stream of the given ids, by table number.</summary>
		public static Dictionary<string, List<long>> GetTrackNodes(Context ctx, Dictionary<TableDefine, List<long>> ids, bool isTrackDown)
		{
			throw new NotSupportedException("stand-in: BusinessFlowDataServiceHelper.GetTrackNodes needs the host database");
		}
	}

	public static partial class BusinessFlowTrackerServiceHelper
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

	public static partial class BusinessFlowServiceHelper
	{
		public static TableDefine LoadTableDefine(Context ctx, string tableNumber)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.LoadTableDefine needs the host database");
		}

		public static TableDefine LoadTableDefine(Context ctx, string formId, string entityKey, bool create)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.LoadTableDefine needs the host database");
		}
	}

	public static partial class ConvertServiceHelper
	{
		public static List<ConvertBillElement> GetConvertBills(Context ctx, FormOperationEnum operation, string formId, bool includeSelf)
		{
			throw new NotSupportedException("stand-in: ConvertServiceHelper.GetConvertBills needs the host database");
		}
	}
}
