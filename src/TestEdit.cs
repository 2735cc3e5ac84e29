/*
 * Form plug-in whose single handled button, FSPLITCONVERTRULE, calls
 * ConvertServiceHelper.SplitConvertRule with the Id of the selected FConvertFlow record, or with
 * null when nothing is selected. It then shows a notice. Other button keys are ignored.
 */
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn
{
    public class TestEdit : AbstractDynamicFormPlugIn
    {
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            switch (e.Key)
            {
                case "FSPLITCONVERTRULE":
                    SplitConvertRule();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 转换规则导入
        /// </summary>
        private void SplitConvertRule()
        {
            string destFormId = null;
            if (this.Model.GetValue("FConvertFlow") != null)
                destFormId = ((DynamicObject)this.Model.GetValue("FConvertFlow"))["Id"] as string;

            ConvertServiceHelper.SplitConvertRule(this.Context, destFormId);
            // The notice is shown whenever the service call returns. It does not depend on any
            // result.
            this.View.ShowMessage(ResManager.LoadKDString("转换规则导入完成。", "002546030019384", SubSystemType.BASE), MessageBoxType.Notice);
        }
    }
}
