// stand-in for the host platform: Kingdee.BOS.BusinessEntity.BusinessFlow
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.BusinessEntity.BusinessFlow
{
    /// <summary>
    /// The data type of a flow instance: the head table (key FINSTANCEID), its route entries
    /// (key FROUTEID, parent FINSTANCEID) and their amount rows (key FDETAILID, parent FROUTEID).
    /// </summary>
    public class BusinessFlowInstanceType : BusinessFlowTableType
    {
        public BusinessFlowInstanceType(string instanceTableName, string entryTableName, string amountTableName)
            : base(instanceTableName, "Id", "FINSTANCEID", typeof(string))
        {
            MasterIdProperty = RegisterColumn("MasterId", "FMASTERID", typeof(string));
            FlowIdProperty = RegisterColumn("FlowId", "FFLOWID", typeof(string));
            StatusProperty = RegisterColumn("Status", "FSTATUS", typeof(string));
            StartTimeProperty = RegisterColumn("StartTime", "FSTARTTIME", typeof(DateTime));

            EntryType = new BusinessFlowTableType(entryTableName, "Id", "FROUTEID", typeof(string)) { ParentColumnName = "FINSTANCEID" };
            EntryType.RegisterColumn("InstanceId", "FINSTANCEID", typeof(string));
            EntryType.RegisterColumn("SourceTableName", "FSTABLENAME", typeof(string));
            EntryType.RegisterColumn("SourceId", "FSID", typeof(long));
            EntryType.RegisterColumn("TargetTableName", "FTTABLENAME", typeof(string));
            EntryType.RegisterColumn("TargetId", "FTID", typeof(long));
            EntryType.RegisterColumn("FirstNode", "FFIRSTNODE", typeof(bool));
            EntryType.RegisterColumn("CreateTime", "FCREATETIME", typeof(DateTime));

            AmountType = new BusinessFlowTableType(amountTableName, "Id", "FDETAILID", typeof(string)) { ParentColumnName = "FROUTEID" };
            AmountType.RegisterColumn("RouteId", "FROUTEID", typeof(string));

            EntriesProperty = RegisterCollectionProperty("Entries", EntryType);
            AmountsProperty = EntryType.RegisterCollectionProperty("Amounts", AmountType);
        }

        public BusinessFlowTableType EntryType { get; private set; }
        public BusinessFlowTableType AmountType { get; private set; }

        public DynamicProperty MasterIdProperty { get; private set; }
        public DynamicProperty FlowIdProperty { get; private set; }
        public DynamicProperty StatusProperty { get; private set; }
        public DynamicProperty StartTimeProperty { get; private set; }
        public DynamicProperty EntriesProperty { get; private set; }
        public DynamicProperty AmountsProperty { get; private set; }
    }

    /// <summary>A flow instance over its loaded data object (see <see cref="BusinessFlowInstanceType"/>).</summary>
    public class BusinessFlowInstance
    {
        public BusinessFlowInstance(DynamicObject dataEntity)
        {
            DataEntity = dataEntity ?? throw new ArgumentNullException(nameof(dataEntity));
        }

        /// <summary>The instance's row (left out of its JSON: the properties below tell it).</summary>
        [Newtonsoft.Json.JsonIgnore]
        public DynamicObject DataEntity { get; private set; }

        public string Id
        {
            get { return Text("Id"); }
            set { DataEntity["Id"] = value; }
        }

        public string MasterId
        {
            get { return Text("MasterId"); }
            set { DataEntity["MasterId"] = value; }
        }

        /// <summary>The flow version the instance runs on; blank for a free flow.</summary>
        public string FlowId
        {
            get { return Text("FlowId"); }
            set { DataEntity["FlowId"] = value; }
        }

        /// <summary>"C" once the instance has been switched to another version.</summary>
        public string Status
        {
            get { return Text("Status"); }
            set { DataEntity["Status"] = value; }
        }

        private string Text(string name)
        {
            object value = DataEntity[name];
            return value == null || value is DBNull ? null : Convert.ToString(value);
        }
    }

    public class BusinessFlowInstanceCollection : List<BusinessFlowInstance>
    {
        public BusinessFlowInstanceCollection(IEnumerable<BusinessFlowInstance> instances) : base(instances)
        {
        }
    }

    /// <summary>A route of a flow instance: one link from a source row to a target row.</summary>
    public class BusinessFlowTracker
    {
        /// <summary>The route id (FROUTEID).</summary>
        public string Id { get; set; }
        public string InstanceId { get; set; }
        public string SourceTableName { get; set; }
        public long SourceId { get; set; }
        public string TargetTableName { get; set; }
        public long TargetId { get; set; }
        public bool FirstNode { get; set; }
        public DateTime CreateTime { get; set; }
    }

    /// <summary>The business-flow table definition of one entity of a form.</summary>
    public class TableDefine
    {
        public string FormId { get; set; }
        public string EntityKey { get; set; }

        /// <summary>The table's short number, used as its mark in link and instance rows.</summary>
        public string TableNumber { get; set; }

        /// <summary>The physical table of the entity.</summary>
        public string TableName { get; set; }
    }
}
