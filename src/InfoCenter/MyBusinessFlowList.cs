/*
 * Runs the list of business flows that a user can start, replacing the platform handling of three
 * list operations. STARTFLOW and a row double-click both open the entry form of the selected flow;
 * FLOWCHAT opens the flow-tracking view; ADDFAVOURITE saves the selected flows as favourites.
 * Starting a flow and viewing its chart both go through TryGetSelectRow, which requires exactly
 * one selected row and a grandparent view. The chosen row is then reloaded in full with
 * LoadSingle. Starting also checks, through BeforeOpenBillForm, that the user may create records
 * of the target form, while the chart path passes the flow id to the tracking form through the
 * view session. When no sort is chosen, the list is ordered by entry form name.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Kingdee.BOS.BusinessEntity.BillTrack;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.InfoCenter
{
    [Description("业务流程"), HotUpdate]
    public class MyBusinessFlowList : AbstractListPlugIn
    {
        public override void PrepareFilterParameter(FilterArgs e)
        {
            // The default ordering applies only when the user has no sort string, so a user-chosen
            // sort is never overridden.
            if (string.IsNullOrWhiteSpace(e.SortString))
                e.AppendQueryOrderby(" FEntryFormId.FName ASC");
        }

        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            // The operation codes are compared in upper case, so "StartFlow" and "STARTFLOW" both
            // match.
            if (e.Operation.FormOperation.Operation.ToUpperInvariant() == "STARTFLOW")
            {
                this.ShowBillForm();
                // Cancelling stops the platform's own handling of the operation after the custom
                // handler has run; the other two branches do the same.
                e.Cancel = true;
                return;
            }
            if (e.Operation.FormOperation.Operation.ToUpperInvariant() == "ADDFAVOURITE")
            {
                this.AddFavouriteBFlow();
                e.Cancel = true;
                return;
            }
            if (e.Operation.FormOperation.Operation.ToUpperInvariant() == "FLOWCHAT")
            {
                this.ShowFlowChat();
                e.Cancel = true;
            }
        }

        public override void AfterBindData(EventArgs e)
        {
            // Only for the administrator account, the start-flow button is hidden after the data
            // is bound.
            if (this.Context.UserId == FormConst.AdministratorID)
            {
                this.View.GetMainBarItem("tbStartFlow").Visible = false;
            }
        }

        /// <summary>
        /// A double-click starts the flow in the same way as the STARTFLOW button, and the default
        /// row-open behaviour is cancelled.
        /// </summary>
        public override void ListRowDoubleClick(ListRowDoubleClickArgs e)
        {
            this.ShowBillForm();
            e.Cancel = true;
        }

        private void AddFavouriteBFlow()
        {
            var selectedRows = ((IListView)this.View).SelectedRowsInfo;
            // With no rows selected, the method returns without showing any message.
            if (selectedRows != null && selectedRows.Count != 0)
            {
                // Each selected primary key is converted to a long, so every selected flow becomes
                // one id in the favourites request.
                long[] flowIds = selectedRows.Select(p => Convert.ToInt64(p.PrimaryKeyValue)).ToArray();

                bool result = BusinessFlowServiceHelper.AddFavouriteBFlow(this.Context, flowIds);

                // The user sees success or failure based on the boolean the service returns.
                if (result)
                {
                    this.View.ShowMessage(ResManager.LoadKDString("添加收藏成功！", "002546030019255", SubSystemType.BOS, new object[0]), MessageBoxType.Notice);
                }
                else
                {
                    this.View.ShowMessage(ResManager.LoadKDString("添加收藏失败！", "002546030019258", SubSystemType.BOS, new object[0]), MessageBoxType.Notice);
                }
            }
        }


        protected void ShowBillForm()
        {
            // Holds one message for each selection outcome; the OnlyOne entry is never shown,
            // because that outcome goes on to open the form.
            var messages = new System.Collections.Generic.Dictionary<SelectedRowType, string>();
            messages[SelectedRowType.MulSelected] = ResManager.LoadKDString("不支持批量发起流程，请选中一条流程进行发起!", "002546030019261", SubSystemType.BOS, new object[0]);
            messages[SelectedRowType.None] = ResManager.LoadKDString("请选中要发起的流程!", "002546030019264", SubSystemType.BOS, new object[0]);
            messages[SelectedRowType.NoParentView] = ResManager.LoadKDString("找不到主控界面，无法在主控界面上开启新页签，发起流程!", "002546030019267", SubSystemType.BOS, new object[0]);
            messages[SelectedRowType.OnlyOne] = ResManager.LoadKDString("正确选择，无须提示", "002546030019270", SubSystemType.BOS, new object[0]);
            ListSelectedRow row = null;
            SelectedRowType selectedRowType = this.TryGetSelectRow(ref row);
            if (selectedRowType != SelectedRowType.OnlyOne)
            {
                this.View.ShowErrMessage(messages[selectedRowType], "", MessageBoxType.Notice);
                return;
            }
            // The row is reloaded as a full data object so that entry form, bill type and flow
            // version values are all available.
            DynamicObject dataObject = this.LoadSingle(row);
            //打开流程单据列表的业务对象必须增加新增权限
            if (this.BeforeOpenBillForm(dataObject))
            {
                this.OpenBillForm(dataObject);
            }

        }

        protected void ShowFlowChat()
        {
            var messages = new System.Collections.Generic.Dictionary<SelectedRowType, string>();
            messages[SelectedRowType.MulSelected] = ResManager.LoadKDString("不支持批量查看流程图，请选中一条流程!", "002546030019273", SubSystemType.BOS, new object[0]);
            messages[SelectedRowType.None] = ResManager.LoadKDString("请选中要查看流程图的流程!", "002546030019276", SubSystemType.BOS, new object[0]);
            messages[SelectedRowType.NoParentView] = ResManager.LoadKDString("找不到主控界面，无法在主控界面上开启新页签，查看流程图!", "002546030019279", SubSystemType.BOS, new object[0]);
            messages[SelectedRowType.OnlyOne] = ResManager.LoadKDString("正确选择，无须提示", "002546030019270", SubSystemType.BOS, new object[0]);
            ListSelectedRow row = null;
            SelectedRowType selectedRowType = this.TryGetSelectRow(ref row);
            if (selectedRowType != SelectedRowType.OnlyOne)
            {
                this.View.ShowErrMessage(messages[selectedRowType], "", MessageBoxType.Notice);
                return;
            }
            DynamicObject dataObject = this.LoadSingle(row);
            string flowId = this.ReadFlowId(dataObject);
            if (string.IsNullOrWhiteSpace(flowId))
            {
                return;
            }

            var parameter = new ViewBusinessFlowParameter();
            parameter.FlowIds.Add(flowId);
            // The flow id reaches the tracking form through the view session under
            // "ViewBusinessFlowParameter", not through the show parameter.
            this.View.Session["ViewBusinessFlowParameter"] = parameter;
            DynamicFormShowParameter showParameter = new DynamicFormShowParameter();
            showParameter.FormId = "BOS_TrackResultForm";
            showParameter.ParentPageId = this.View.PageId;
            // Opens BOS_TrackResultForm as a page inside the container, parented to this list.
            showParameter.OpenStyle.ShowType = ShowType.InContainer;
            this.View.ShowForm(showParameter);
        }

        private SelectedRowType TryGetSelectRow(ref ListSelectedRow row)
        {
            // Both a parent and a grandparent view must exist; this check runs first, so with two
            // rows selected and no grandparent the result is still NoParentView.
            if (this.View.ParentFormView == null || this.View.ParentFormView.ParentFormView == null)
            {
                return SelectedRowType.NoParentView;
            }
            // An empty selection, or one with no current row, gives None before the count of
            // selected rows is considered.
            if (this.ListView.SelectedRowsInfo == null || this.ListView.SelectedRowsInfo.Count == 0 || this.ListView.CurrentSelectedRowInfo == null)
            {
                return SelectedRowType.None;
            }
            // row is assigned before the multi-select check, but callers act on it only when the
            // result is OnlyOne.
            row = this.ListView.CurrentSelectedRowInfo;
            if (this.ListView.SelectedRowsInfo.Count > 1)
            {
                return SelectedRowType.MulSelected;
            }
            return SelectedRowType.OnlyOne;
        }

        /// <summary>
        /// 发起前提示
        /// </summary>
        protected virtual bool BeforeOpenBillForm(DynamicObject dataObject)
        {
            string formId = dataObject["EntryFormId_Id"] as string;
            var billMetadata = MetaDataServiceHelper.Load(this.Context, formId, true) as FormMetadata;
            // SupportPermissionControl of the target entry form decides whether any permission
            // check is needed.
            int permissionControl = 0;
            permissionControl = billMetadata.BusinessInfo.GetForm().SupportPermissionControl;

            // A form with permission control 0 skips the authorization call and always opens.
            if (permissionControl == 0)
            {
                return true;
            }

            PermissionAuthResult result = PermissionServiceHelper.FuncPermissionAuth(this.Context, new Core.Permission.BusinessObject
            {
                Id = formId,
                PermissionControl = permissionControl,
                SubSystemId = billMetadata.SubSystemId
            }, "fce8b1aca2144beeb3c6655eaf78bc34"); // 查询的验证单据的权限里面有没有新增的权限
            if (!result.Passed)
            {
                // The refusal message names the entry form through the Name field of the
                // referenced EntryFormId object.
                this.View.ShowMessage(string.Format(ResManager.LoadKDString("没有“{0}”的新增权限，不允许发起流程", "002546030019282", SubSystemType.BOS, new object[0]), ((DynamicObject)dataObject["EntryFormId"])["Name"]), MessageBoxType.Notice);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Virtual so a derived list can open the bill in a different way; this version passes bill
        /// type and flow id only when each is non-blank.
        /// </summary>
        protected virtual void OpenBillForm(DynamicObject dataObject)
        {
            DynamicFormShowParameter showParameter = new DynamicFormShowParameter();
            string flowId = dataObject["BFVersionId_Id"] as string;
            string billType = dataObject["BillTypeId_Id"] as string;
            if (!string.IsNullOrWhiteSpace(billType))
                showParameter.CustomParams.Add("billType", billType);
            //传递流程Id
            if (!string.IsNullOrWhiteSpace(flowId))
                showParameter.CustomParams.Add("bflowId", flowId);

            showParameter.FormId = dataObject["EntryFormId_Id"] as string;
            showParameter.OpenStyle.ShowType = ShowType.InContainer;

            this.View.ShowForm(showParameter);
        }

        /// <summary>
        /// Virtual so a derived list can read the flow id from another field; a blank result makes
        /// ShowFlowChat return without opening anything.
        /// </summary>
        protected virtual string ReadFlowId(DynamicObject dataObject)
        {
            return dataObject["BFVersionId_Id"] as string;
        }

        private DynamicObject LoadSingle(ListSelectedRow row)
        {
            object pkValue = row.PrimaryKeyValue;
            // Reloads the object by primary key using the dynamic object type of this list's
            // business info.
            return BusinessDataServiceHelper.LoadSingle(this.Context, pkValue, this.View.BillBusinessInfo.GetDynamicObjectType());
        }
    }
}
