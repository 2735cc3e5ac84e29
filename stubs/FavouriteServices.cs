// stand-in for the host platform: Kingdee.BOS.ServiceHelper: favourites, flow versions for the viewers, convert-rule import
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
	public static partial class BusinessFlowServiceHelper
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

		public static BusinessFlowVersionMetadata LoadFlowVersionMetadata(Context ctx, string flowId)
		{
			throw new NotSupportedException("stand-in: BusinessFlowServiceHelper.LoadFlowVersionMetadata needs the host database");
		}
	}

	public static partial class ConvertServiceHelper
	{
		public static void SplitConvertRule(Context ctx, string destFormId)
		{
			throw new NotSupportedException("stand-in: ConvertServiceHelper.SplitConvertRule needs the host database");
		}
	}
}
