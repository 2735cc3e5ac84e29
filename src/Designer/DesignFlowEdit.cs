/*
 * Edits the basic properties of a FlowExtend element in the designer dialog. AfterCreateNewData
 * copies the element's number, name, description and entry bill id into form fields. GetValue,
 * which the base class calls on save, copies the name, description and entry bill back into the
 * element. The number is shown but is not written back.
 */
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.Extend;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using System;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Designer
{
    public class DesignFlowEdit : DesignBaseEdit<FlowExtend>
    {
        public override void AfterCreateNewData(EventArgs e)
        {
            // BFElement is null when the dialog was opened without input data, and the fields are
            // then left blank.
            if (this.BFElement == null)
                return;

            View.Model.SetValue("FNumber", this.BFElement.Number);
            View.Model.SetValue("FDisplayName", this.BFElement.Name);
            View.Model.SetValue("FDescription", this.BFElement.Description);
            View.Model.SetValue("FEntryBill", this.BFElement.ObjectTypeId);
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            //隐藏自定义变量列表
            View.GetControl("FTab_Variables").Visible = false;
        }

        protected override bool GetValue()
        {
            if (this.BFElement == null)
            {
                return true;
            }

            _ = this.BFElement.Flow;

            this.BFElement.Name = View.Model.GetValue("FDisplayName") as LocaleValue;
            this.BFElement.Description = View.Model.GetValue("FDescription") as LocaleValue;

            // An empty entry bill field sets ObjectTypeId to null. A selected bill whose number
            // property is null sets it to an empty string, so these two cases store different
            // values.
            if (View.Model.GetValue("FEntryBill") == null)
                this.BFElement.ObjectTypeId = null;
            else
            {
                // The stored id is the selected bill's number, read through the property name that
                // the field configures as its number property, not the bill's primary key.
                var refField = View.BusinessInfo.GetField("FEntryBill") as BaseDataField;
                string numberPropertyName = refField.NumberProperty.PropertyName;
                DynamicObject entryBill = View.Model.GetValue("FEntryBill") as DynamicObject;
                this.BFElement.ObjectTypeId = entryBill[numberPropertyName] == null ? "" : entryBill[numberPropertyName].ToString();
            }
            return true;
        }
    }
}
