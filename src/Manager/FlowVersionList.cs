/*
 * Restricts the flow version list to rows with status '0' whose process definition has enable
 * status '0'. When the user has set no sort, it orders by name and then version.
 */
using System.Linq;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Manager
{
    /// <summary>
    /// 流程版本管理列表插件
    /// </summary>
    public class FlowVersionList : AbstractListPlugIn
    {
        /// <summary>
        /// 设置过滤参数
        /// </summary>
        /// <param name="e"></param>
        public override void PrepareFilterParameter(FilterArgs e)
        {
            e.AppendQueryFilter(@" (FSTATUS = '0' AND exists (select 1 from T_BF_PROCDEF x where x.fenablestatus = '0' and x.fid = FPROCDEFID)) ");
            if (string.IsNullOrWhiteSpace(e.SortString))
            {
                //设置默认排序
                e.AppendQueryOrderby(" FName, FNVersion ASC");
            }
        }
    }
}
