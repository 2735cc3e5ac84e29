/*
 * Displays a stored business flow diagram in a workflow chart control. OnInitialize loads the
 * version metadata for the flowid open parameter, and shows an error and closes when that
 * parameter is missing. AfterBindData then either hands the adapted designer XML to the
 * FWorkflowChart control or clears the control when no metadata was loaded.
 */
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn
{
    [Description("查看业务流程图")]
    public class ViewFlowChatEdit : AbstractDynamicFormPlugIn
    {
        private string _flowId;
        private BusinessFlowVersionMetadata _flowMetadata;

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            object id = e.Paramter.GetCustomParameter("flowid");
            if (id != null)
            {
                // The id is read with as, so a non-string parameter leaves _flowId null before the
                // metadata lookup.
                this._flowId = id as string;
                this._flowMetadata = BusinessFlowServiceHelper.LoadFlowVersionMetadata(this.Context, this._flowId);
            }
            else
            {
                // 业务流程图内码是必须传入的参数!
                this.View.ShowErrMessage(ResManager.LoadKDString("业务流程图内码是必须传入的参数!", 
                    "002546030019402", SubSystemType.BOS));

                // Here _flowMetadata stays null, which makes SendDataToFlowDesigner clear the
                // chart instead of loading it.
                View.Close();
            }
        }

        public override void AfterBindData(EventArgs e)
        {
            this.SendDataToFlowDesigner();
        }

        /// <summary>
        /// 将流程图数据传入流程图控件
        /// </summary>
        private void SendDataToFlowDesigner()
        {
            WorkflowChartMetaData data = new WorkflowChartMetaData();
            if (this._flowMetadata != null)
            {
                // The stored XML is rewritten by FormatDesignXml before it reaches the control.
                data.DesignerXml = this.FormatDesignXml(this._flowMetadata.DesignerXml);

                WorkflowChart chart = View.GetControl("FWorkflowChart") as WorkflowChart;
                chart.SetDesignerXml(data);
            }
            else
            {
                WorkflowChart chart = View.GetControl("FWorkflowChart") as WorkflowChart;
                chart.Clear();
            }
        }

        /// <summary>
        /// 格式化Xml
        /// </summary>
        private string FormatDesignXml(string designerXml)
        {
            // Line breaks become spaces, and three business-flow attribute names are swapped for
            // their workflow counterparts; for example RefBusinessFlowElementId becomes
            // RefWorkflowElementId.
            designerXml = designerXml.Replace('\n', ' ').Replace('\r', ' ');
            designerXml = designerXml.Replace("RefBusinessFlowElementId", "RefWorkflowElementId");
            designerXml = designerXml.Replace("BusinessFlowElementTypeId", "WorkflowElementTypeId");
            designerXml = designerXml.Replace("BusinessFlowElementClass", "WorkflowElementClass");
            return designerXml;
        }
    }
}
