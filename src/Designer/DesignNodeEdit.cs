/*
 * Edits one business-flow node, which is either a bill node tied to a form or a partner-flow node
 * tied to another business flow. AfterCreateNewData fills the model from the node, AfterBindData
 * shows the controls for that node type, and GetValue checks the selection and writes it back.
 * Choosing a form or flow through DataChanged renames the node after the chosen record.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.Extend;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Designer
{
    [Description("业务流程-节点编辑界面")]
    public class DesignNodeEdit : DesignBaseEdit<NodeExtend>
    {
        public override void AfterCreateNewData(EventArgs e)
        {
            // Without an element the form opens empty and nothing is copied.
            if (BFElement == null)
            {
                return;
            }
            NodeElement node = BFElement.Node;
            if (node is BillNodeElement)
            {
                BillNodeElement billNode = (BillNodeElement)node;
                View.Model.SetValue("FFormId", billNode.FormId);
                View.Model.SetValue("FIsTerminateBusiness", billNode.IsTerminateBusiness);
            }
            if (node is PartnerFlowNodeElement)
            {
                View.Model.SetValue("FBusinessFlowId", ((PartnerFlowNodeElement)node).BusinessFlowId);
            }
            // Set last: choosing the form or flow above renames the node to that record's name.
            View.Model.SetValue("FDisplayName", node.DisplayName);
        }

        public override void AfterBindData(EventArgs e)
        {
            if (BFElement == null)
            {
                return;
            }
            // The entry node's form is locked so it cannot be changed here.
            if (BFElement.IsEntryNode)
            {
                View.GetControl("FFormId").Enabled = false;
            }
            NodeElement node = BFElement.Node;
            // A bill node shows the form and terminate-business controls and hides the flow
            // controls; a partner-flow node gets the opposite set.
            if (node is BillNodeElement)
            {
                View.GetControl("FFormId").Visible = true;
                View.GetControl("FIsTerminateBusiness").Visible = true;
                View.GetControl("FBusinessFlowId").Visible = false;
                View.GetControl("FNVersioin").Visible = false;
                return;
            }
            if (node is PartnerFlowNodeElement)
            {
                View.GetControl("FBusinessFlowId").Visible = true;
                View.GetControl("FNVersioin").Visible = true;
                View.GetControl("FFormId").Visible = false;
                View.GetControl("FIsTerminateBusiness").Visible = false;
            }
        }

        protected override bool GetValue()
        {
            // With no element there is nothing to write, so saving is allowed.
            if (BFElement == null)
            {
                return true;
            }
            NodeElement node = BFElement.Node;
            // The display name is written even when the checks below then fail.
            node.DisplayName = View.Model.GetValue("FDisplayName") as LocaleValue;
            if (node is BillNodeElement)
            {
                DynamicObject selectedForm = View.Model.GetValue("FFormId") as DynamicObject;
                // A bill node with no form selected shows a message and returns false, leaving
                // FormId and IsTerminateBusiness unchanged.
                if (selectedForm == null)
                {
                    View.ShowMessage(ResManager.LoadKDString("请选择节点单据。", "002546030019198", 
                        SubSystemType.NCP));
                    return false;
                }
                ((BillNodeElement)node).FormId = selectedForm["Id"].ToString();
                bool isTerminateBusiness = (bool)View.Model.GetValue("FIsTerminateBusiness");
                ((BillNodeElement)node).IsTerminateBusiness = isTerminateBusiness;
            }
            else if (node is PartnerFlowNodeElement)
            {
                DynamicObject selectedFlow = View.Model.GetValue("FBusinessFlowId") as DynamicObject;
                // Same check for a partner-flow node: with no flow selected it returns false
                // before BusinessFlowId is set.
                if (selectedFlow == null)
                {
                    View.ShowMessage(ResManager.LoadKDString("请选择节点流程。", "002546030019201", SubSystemType.NCP));
                    return false;
                }
                ((PartnerFlowNodeElement)node).BusinessFlowId = selectedFlow["Id"].ToString();
            }
            return true;
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            // Only the form and flow fields drive the name; changes to any other field are
            // ignored.
            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FFormId") || StringUtils.EqualsIgnoreCase(e.Field.Key, "FBusinessFlowId"))
            {
                DynamicObject dynamicObject = Model.GetValue(e.Field.Key) as DynamicObject;
                // Clearing the selection blanks the display name; choosing a record copies that
                // record's Name into it.
                if (dynamicObject == null)
                {
                    Model.SetValue("FDisplayName", "");
                    return;
                }
                Model.SetValue("FDisplayName", dynamicObject["Name"]);
            }
        }
    }
}
