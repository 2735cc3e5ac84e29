// stand-in for the host platform: Kingdee.BOS.Core.SqlBuilder
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.BOS.Core.SqlBuilder
{
    /// <summary>A query on a form's data: the form, the selected fields and a filter text.</summary>
    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }
        public BusinessInfo BusinessInfo { get; set; }
        public List<SelectorItemInfo> SelectItems { get; set; } = new List<SelectorItemInfo>();
        public string FilterClauseWihtKey { get; set; }

        /// <summary>The values the filter names as parameters.</summary>
        internal List<SqlParam> SqlParams { get; } = new List<SqlParam>();
    }
}
