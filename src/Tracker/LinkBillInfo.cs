/*
 * Plain data holders. A LinkBillInfo names a form by FormId and owns a list of LinkEntityInfo,
 * each pairing an entity key with a set of row ids in which duplicate ids collapse. Both
 * constructors start their collections empty.
 */
using System.Collections.Generic;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Tracker
{
    internal class LinkBillInfo
    {
        public string FormId { get; set; }

        public List<LinkEntityInfo> Entities { get; set; }

        public LinkBillInfo(string formId)
        {
            this.FormId = formId;
            this.Entities = new List<LinkEntityInfo>();
        }
    }

    internal class LinkEntityInfo
    {
        public string EntityKey { get; set; }

        public HashSet<long> EntityIds { get; set; }

        public LinkEntityInfo(string entityKey)
        {
            this.EntityKey = entityKey;
            this.EntityIds = new HashSet<long>();
        }
    }
}
