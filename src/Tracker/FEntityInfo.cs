/*
 * Bundles a table definition, a column alias and two flags for one entity, with filtering switched
 * on by default.
 */
using Kingdee.BOS.BusinessEntity.BusinessFlow;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Tracker
{
    class FEntityInfo
    {
        /// <summary>
        /// Only IsFilterEntity is preset to true; IsHead stays false, and TbDefine and ColumnAlias
        /// stay null until a caller sets them.
        /// </summary>
        public FEntityInfo() 
        {
            IsFilterEntity = true;
        }
        /// <summary>
        /// 表定义对象
        /// </summary>
        public TableDefine TbDefine { get; set; }
        /// <summary>
        /// 列别名
        /// </summary>
        public string ColumnAlias { get; set; }
        /// <summary>
        /// 是否过滤主体
        /// </summary>
        public bool IsFilterEntity { get; set; }
        /// <summary>
        /// 是否是头实体
        /// </summary>
        public bool IsHead { get; set; }

    }
}
