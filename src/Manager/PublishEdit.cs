/*
 * Bill plug-in for business-flow configuration bills, which are keyed by their entry form. When
 * FEntryFormId changes, it loads the existing configuration bill for that form into the view, or
 * starts a new bill preset with the form. It then enables the bill-type field only if that form
 * defines a bill-type field. Entry toolbar buttons mark the current row as the default, clearing
 * other rows of the same bill type, or clear the mark. After a successful save, each result
 * message is replaced with text naming the entry form.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Manager
{
    [Description("业务流程配置")]
    public class PublishEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// This field key is shared by the change handler, the save message and the new-bill
        /// preset.
        /// </summary>
        private const string FieldKey_EntryFormId = "FEntryFormId";
        private const string FieldKey_BillTypeId = "FBillTypeId";

        public override void DataChanged(DataChangedEventArgs e)
        {
            // Only changes to the entry form field trigger a reload. All other field changes are
            // ignored here.
            if (e.Key.Equals(FieldKey_EntryFormId))
            {
                ChangeEntryFormId(e.NewValue);
            }
        }

        /// <summary>
        /// 操作之后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.Operation.Operation, "Save"))
            {
                // A failed save, or a save with no result entries, keeps the platform's own
                // messages.
                if (!e.OperationResult.IsSuccess || e.OperationResult.OperateResult.Count == 0)
                {
                    return;
                }
                BaseDataField entryFormIdField = Model.BillBusinessInfo.GetField(FieldKey_EntryFormId) as BaseDataField;
                foreach (OperateResult operateResult in e.OperationResult.OperateResult)
                {
                    // Every result gets the same message naming the current entry form. If no form
                    // is set, the loop stops and the remaining messages stay unchanged.
                    DynamicObject entryFormId = this.Model.GetValue(FieldKey_EntryFormId) as DynamicObject;
                    if (entryFormId == null)
                    {
                        return;
                    }

                    // Reads the FName property of the referenced form through the field's
                    // reference metadata.
                    string entryFormName = entryFormIdField.GetRefPropertyValue(entryFormId, "FName").ToString();
                    operateResult.Message = String.Format(ResManager.LoadKDString("{0}的业务流程配置保存成功！", "002546030019369", SubSystemType.BASE), entryFormName);
                }
            }
        }

        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            // Both button keys are matched without regard to case.
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbSetDefault"))
            {
                this.SetDefault();
            }
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbCancelDefault"))
            {
                this.CancelDefault();
            }
        }

        // 选择入口单据后，加载单据对应配置数据
        // 切换入口单据为空对应加载 [新建] 状态
        private void ChangeEntryFormId(Object entryFormId)
        {
            // Only a non-blank string value reaches the lookup. Null, blank text or any non-string
            // value resets the view to a new, empty bill.
            if (entryFormId == null || string.IsNullOrWhiteSpace(entryFormId as string))
            {
                NewBill(null);
            }
            else
            {
                // Single quotes are doubled so the id can sit inside the SQL literal. For example,
                // a'b becomes 'a''b'.
                string where = $" {FieldKey_EntryFormId} = '{entryFormId.ToString().Replace("'", "''")}'";
                QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter()
                {
                    BusinessInfo = View.BillBusinessInfo,
                    FormId = View.BillBusinessInfo.GetForm().Id,
                    FilterClauseWihtKey = where
                };
                DynamicObject[] bills = BusinessDataServiceHelper.Load(this.Context, View.BillBusinessInfo.GetDynamicObjectType(), queryBuilderParemeter);
                // When no bill exists for the form, a new bill is preset with that form. Otherwise
                // the first match is loaded for editing.
                if (bills == null || bills.Count() == 0)
                {
                    NewBill(entryFormId as string);
                }
                else
                {
                    ModifyBill(bills[0]);
                }

                // Runs after both branches, so the bill-type lock always follows the newly chosen
                // form.
                this.LockBillTypeField(entryFormId as string);
            }
        }

        // 新建
        private void NewBill(string entryFormId)
        {
            // Status and key are reset before CreateNewModelData, so the new model is built as an
            // added bill with no primary key.
            this.View.OpenParameter.Status = OperationStatus.ADDNEW;
            this.View.OpenParameter.PkValue = null;
            this.View.CreateNewModelData();
            if (!string.IsNullOrWhiteSpace(entryFormId))
            {
                // The value is set inside BeginIniti/EndIniti, and InvokeFieldUpdateService then
                // runs the field's update logic for row 0 explicitly.
                Model.BeginIniti();
                Model.SetValue(FieldKey_EntryFormId, entryFormId);
                Model.EndIniti();
                View.InvokeFieldUpdateService(FieldKey_EntryFormId, 0);
            }

            View.UpdateView();
            // The title becomes the form caption followed by the name of the "New" operation.
            SetFormTitle(View.BillBusinessInfo.GetForm().GetOperation("New").OperationName);
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="bill"></param>
        private void ModifyBill(DynamicObject bill)
        {
            // Loads the bill by its Id, then switches the view to edit status with that key and
            // invokes the Edit operation.
            object pkVal = bill["Id"];
            this.View.Model.Load(pkVal);

            this.View.OpenParameter.Status = OperationStatus.EDIT;
            this.View.OpenParameter.PkValue = pkVal;
            this.View.InvokeFormOperation(FormOperationEnum.Edit);
        }

        /// <summary>
        /// 设置标题
        /// </summary>
        /// <param name="operationTitle"></param>
        private void SetFormTitle(LocaleValue operationTitle)
        {
            JSON.JSONObject param = new JSON.JSONObject();

            // The caption is merged with an empty separator, and then the operation name is
            // appended with " - " between them.
            var formCaption = View.LayoutInfo.GetFormAppearance().Caption;
            LocaleValue title = new LocaleValue();
            title.Merger(formCaption, string.Empty, true);
            title.Merger(operationTitle, " - ", true);
            this.View.SetFormTitle(title);
        }

        /// <summary>
        ///  根据单据类型属性判定锁定单据类型，是否可选择，不存在时锁定
        /// </summary>
        /// <param name="formId"></param>
        private void LockBillTypeField(string formId)
        {
            // Loads the entry form's metadata. FBillTypeId is editable only if that form has a
            // BillTypeField; a form without one leaves the field locked.
            var form = MetaDataServiceHelper.Load(this.Context, formId, true) as FormMetadata;
            var billTypeField = form.BusinessInfo.GetFieldList().FirstOrDefault(item => item is BillTypeField);
            FieldEditor billTypeFieldEditor = View.GetFieldEditor(FieldKey_BillTypeId, -1);
            if (billTypeField == null)
            {
                billTypeFieldEditor.Enabled = false;
            }
            else
            {
                billTypeFieldEditor.Enabled = true;
            }
        }

        /// <summary>
        /// 设置默认
        /// </summary>
        private void SetDefault()
        {
            // Within "FEntity", clears FIsDefault on every row whose bill type equals the current
            // row's (ignoring case), then sets it on the current row. For example, with rows A and
            // B of type X, where B is the default, and row C of type Y, also a default, setting A
            // clears B, leaves C unchanged, and marks A.
            string entryKey = "FEntity";
            var entryEntity = base.View.BillBusinessInfo.GetEntity(entryKey);

            BaseDataField billTypeField = base.View.BillBusinessInfo.GetField(FieldKey_BillTypeId) as BaseDataField;
            var isDefaultField = base.View.BillBusinessInfo.GetField("FIsDefault");

            int rowIndex = -1;
            DynamicObject entity = null;
            // Nothing happens when the entry has no current row.
            if (base.Model.TryGetEntryCurrentRow(entryKey, out entity, out rowIndex))
            {
                string currentBillTypeId = Convert.ToString(billTypeField.RefIDDynamicProperty.GetValue(entity));
                // Rows with no bill type are compared as empty strings, so they all form one
                // group.
                if (currentBillTypeId == null) { currentBillTypeId = string.Empty; }
                var entryEntitys = this.Model.GetEntityDataObject(entryEntity);
                // index follows each data object's position in the entity collection and is used
                // as the row index for SetValue.
                int index = 0;

                foreach (var itemEntity in entryEntitys)
                {
                    var billTypeId = Convert.ToString(billTypeField.RefIDDynamicProperty.GetValue(itemEntity));
                    if (billTypeId == null) { billTypeId = string.Empty; }
                    if (StringUtils.EqualsIgnoreCase(currentBillTypeId, billTypeId))
                    {
                        this.Model.SetValue("FIsDefault", false, index);
                    }
                    index += 1;
                }

                base.Model.SetValue("FIsDefault", true, rowIndex);
            }
        }

        /// <summary>
        /// 取消默认
        /// </summary>
        private void CancelDefault()
        {
            string entryKey = "FEntity";
            int rowIndex = -1;
            DynamicObject entity = null;
            // Clears only the current row, so afterwards no row of that bill type is marked as the
            // default.
            if (base.Model.TryGetEntryCurrentRow(entryKey, out entity, out rowIndex))
            {
                base.Model.SetValue("FIsDefault", false, rowIndex);
            }
        }
    }
}
