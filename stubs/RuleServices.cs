// stand-in for the host platform: Kingdee.BOS.ServiceHelper: write-back rule metadata and its change log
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
	public static partial class MetaDataServiceHelper
	{

		public static DynamicObjectCollection GetMetadataLog(Context ctx, string metadataId, int metaType)
		{
			throw new NotSupportedException("stand-in: MetaDataServiceHelper.GetMetadataLog needs the host database");
		}

		public static string GetMetadataLogDetail(Context ctx, int logId, int metaType)
		{
			throw new NotSupportedException("stand-in: MetaDataServiceHelper.GetMetadataLogDetail needs the host database");
		}
	}
}
