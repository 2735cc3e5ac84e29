// stand-in for the host platform: Kingdee.BOS.BusinessEntity.BillTrack
using System.Collections.Generic;
using Kingdee.BOS.BusinessEntity.BusinessFlow;

namespace Kingdee.BOS.BusinessEntity.BillTrack
{
    /// <summary>What the flow chart form shows: the flows and the flow instances.</summary>
    public class ViewBusinessFlowParameter
    {
        public List<string> FlowIds { get; set; } = new List<string>();
        public List<BusinessFlowInstance> Instances { get; set; } = new List<BusinessFlowInstance>();
    }
}
