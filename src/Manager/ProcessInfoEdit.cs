/*
 * Bill plug-in for a business flow's basic-info page, which lists the flow's versions in the
 * FVersions entry and acts on them. After load, BindVersion fetches every BOS_BFVersion record
 * whose FPROCDEFID equals the bill's primary key and adds one row per version. Entry toolbar
 * buttons set the default version, open the designer on the focused version, or disable and enable
 * the selected versions. Each action calls a BusinessFlowServiceHelper method, updates the grid
 * rows to match, and records an operation log through WriteLog. A successful save refreshes the
 * parent form.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Manager
{
    /// <summary>
    /// 业务流程-基本信息界面插件
    /// </summary>
    public class ProcessInfoEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// 存流程ID
        /// </summary>
        string _defId = string.Empty;

        public override void AfterLoadData(EventArgs e)
        {
            base.AfterLoadData(e);
            BindVersion();
        }
        /// <summary>
        /// 绑定业务流程对应的版本
        /// </summary>
        private void BindVersion()
        {
            // _defId is assigned only here and is later read by VersionStatusChange, so that
            // method relies on AfterLoadData having run for the current bill.
            this._defId = base.View.Model.GetPKValue().ToString();
            OQLFilter filter = new OQLFilter();
            filter.Add(
                new OQLFilterHeadEntityItem
                {
                    FilterString = string.Format("FPROCDEFID='{0}'", _defId)
                });
            // The filter selects the versions by process definition id, so the list holds only
            // this flow's versions.
            var versions = BusinessDataServiceHelper.Load(base.Context, "BOS_BFVersion", null, filter);

            // The row filling is wrapped in BeginIniti/EndIniti so these SetValue calls count as
            // initialization, and UpdateView then redraws the grid once at the end.
            this.Model.BeginIniti();
            // Rows appear in ascending NVersion order, whatever order the records were loaded in.
            foreach (var version in versions.OrderBy(t => t["NVersion"]))
            {
                // The row count is read before the row is created, so it is the index of the new
                // last row. For example, with 2 rows already present, index is 2.
                int index = this.Model.GetEntryRowCount("FVersions");
                this.Model.CreateNewEntryRow("FVersions");
                this.Model.SetValue("FVersion", version["NVersion"], index);
                this.Model.SetValue("FStatus", version["Status"], index);
                this.Model.SetValue("FVersionDes", version["FDescription"], index);
                this.Model.SetValue("FIsDefault", version["FIsDefault"], index);
                this.Model.SetValue("FModifierId", version["FModifierId"], index);
                this.Model.SetValue("FModifyDate", version["FModifyDate"], index);
                this.Model.SetValue("FProcDefId", _defId, index);
                this.Model.SetValue("FVersionId", version["Id"], index);
                // Status "1" is shown as disabled and any other value as enabled.
                // VersionStatusChange uses the same mapping.
                string statusName = Convert.ToString(version["Status"]) == "1" ? ResManager.LoadKDString("禁用", "002546030019351", SubSystemType.BASE) : ResManager.LoadKDString("启用", "002546030026174", SubSystemType.BASE);
                base.View.Model.SetValue("FStatusName", statusName, index);
            }
            this.Model.EndIniti();
            this.View.UpdateView("FVersions");
        }

        /// <summary>
        /// 处理单据体工具栏按钮事件
        /// </summary>
        /// <param name="e"></param>
        /// <remarks>
        /// 工具栏里按钮的Key按小写比较
        /// </remarks>
        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            int rowCount = base.View.Model.GetEntryRowCount("FVersions");
            // With no version rows, none of the buttons does anything.
            if (rowCount == 0)
            {                
                return;
            }
            switch (e.BarItemKey.ToLower())
            {
                case "tbbtnsetdefault":
                    SetDefaultVersion();
                    break;
                case "tbbtnbythis":
                    EditByCurrentVersion();
                    break;
                case "tbbtndisabled":
                    // 1 disables the selected versions and 0 enables them.
                    VersionStatusChange(1);
                    break;
                case "tbbtnenabled":
                    VersionStatusChange(0);
                    break;
                default:
                    break;
            }

            // The grid edits made above have already been stored through the service calls, so
            // this keeps them from leaving the bill marked as changed.
            this.Model.DataChanged = false;
        }
        /// <summary>
        /// 操作完成后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            // Only a save that succeeded refreshes the parent view and sends the pending client
            // actions to it.
            if (e.Operation.Operation.Equals("save", StringComparison.OrdinalIgnoreCase) && e.ExecuteResult == true)
            {
                this.View.ParentFormView.Refresh();
                this.View.SendDynamicFormAction(this.View.ParentFormView);
            }
        }

        #region SetDefaultVersion

        /// <summary>
        /// 设置默认版本
        /// </summary>
        private void SetDefaultVersion()
        {
            // Acts on the focused row, whereas VersionStatusChange acts on the checked rows.
            int entryRow = base.View.Model.GetEntryCurrentRowIndex("FVersions");
            var versionId = GetSelectedRowVersionId(entryRow);
            if (string.IsNullOrEmpty(versionId))
            {
                return;
            }

            var status = this.Model.GetValue("FStatus", entryRow).ToString();
            // A disabled version is rejected before the service call, so nothing is stored or
            // logged for it.
            if (status == "1")
            {
                base.View.ShowMessage(ResManager.LoadKDString("禁用的版本不能设置为默认版本！", "002546030019330", SubSystemType.BASE));
                return;
            }
            // The flow id is read from the bill's primary key again here rather than taken from
            // _defId.
            var defid = base.View.Model.GetPKValue().ToString();
            BusinessFlowServiceHelper.SetDefaultVersion(base.View.Context, defid, versionId);
            //记录日志
            WriteLog(ResManager.LoadKDString("默认版本", "002546030019333", SubSystemType.BASE),
                string.Format(ResManager.LoadKDString("业务流程“{0}”，版本号“{1}”设置默认版本成功", "002546030019336", SubSystemType.BASE), this.Model.GetValue("FName"), this.Model.GetValue("FVersion", entryRow).ToString()));
            // Only the grid is updated locally, so the chosen version becomes the only row with
            // FIsDefault set.
            this.UpdateDefaultVersionView(versionId);
        }

        private void UpdateDefaultVersionView(string defaultVersionId)
        {
            var rowCount = base.View.Model.GetEntryRowCount("FVersions");
            for (int i = 0; i < rowCount; i++)
            {
                var versionId = this.GetSelectedRowVersionId(i);
                var isDefault = versionId == defaultVersionId ? true : false;
                this.Model.SetValue("FIsDefault", isDefault, i);
            }
        }

        #endregion

        #region EditByCurrentVersion

        private void EditByCurrentVersion()
        {
            // Uses the focused row. The designer opens in "Edit" mode for this flow and that
            // version.
            int entryRow = base.View.Model.GetEntryCurrentRowIndex("FVersions");
            var versionId = GetSelectedRowVersionId(entryRow);
            if (string.IsNullOrEmpty(versionId))
            {
                return;
            }
            // The designer is opened from the parent view, and the pending actions are sent to the
            // parent before this form closes.
            PlugInHelper.OpenDesignerWindow(this.View.ParentFormView, "Edit", base.View.Model.GetPKValue().ToString(), versionId);
            this.View.SendDynamicFormAction(base.View.ParentFormView);
            this.View.Close();          

        }
        #endregion

        #region VersionStatusChange
        private void VersionStatusChange(int status)
        {
            // The referenced version ids are fetched once for the whole flow before the loop. They
            // are consulted only when disabling.
            var usedFlowIds = BusinessFlowServiceHelper.GetUsedFlowIds(base.View.Context, new string[] { this._defId });
            int[] selectRows = base.View.GetControl<EntryGrid>("FVersions").GetSelectedRows();
            if (selectRows.Length == 0)
            {
                return;
            }
            List<int> selectRowsList = selectRows.ToList();
            // Sorting makes the result messages list the rows in ascending order.
            selectRowsList.Sort();
            List<string> versionIdList = new List<string>();
            List<string> versionList = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool hasReferencedVersion = false;

            foreach (int i in selectRowsList)
            {
                var versionId = GetSelectedRowVersionId(i);
                // An empty version id ends the whole method. Rows already handled keep their new
                // grid values, but no service call, log or message follows.
                if (string.IsNullOrEmpty(versionId))
                {
                    return;
                }
                if (status == 1)
                {
                    // A version whose id appears in the FID column of the referenced list is
                    // skipped and reported. Its row keeps its current status.
                    if (usedFlowIds.FirstOrDefault(t => (string)t["FID"] == versionId) != null)
                    {
                        hasReferencedVersion = true;
                        //第{0}行禁用失败，当前版本被引用，不能禁用！
                        sb.AppendFormat(ResManager.LoadKDString("第{0}行禁用失败，当前版本被引用，不能禁用！", "002546030019342", SubSystemType.BASE), i + 1);
                        sb.AppendLine();

                        continue;
                    }
                }

                // This builder is displayed only when a disable attempt hits a referenced version,
                // so its disable-success wording is never shown after enabling.
                sb.AppendFormat(ResManager.LoadKDString("第{0}行禁用成功！", "002546030019345", SubSystemType.BASE), i + 1);
                sb.AppendLine();

                versionIdList.Add(versionId);
                versionList.Add(this.Model.GetValue("FVersion", i).ToString());
                // The grid row is updated before the service call, which stores the status for all
                // accepted rows at once.
                this.Model.SetValue("FStatus", status, i);
                var statusName = status == 1 ? ResManager.LoadKDString("禁用", "002546030019351", SubSystemType.BASE) : ResManager.LoadKDString("启用", "002546030026174", SubSystemType.BASE);
                base.View.Model.SetValue("FStatusName", statusName, i);
            }

            // For example, if rows at indexes 0 and 2 are checked and only the second version is
            // referenced, the builder reports row 1 as disabled and row 3 as failed, and only the
            // first version's id is sent.
            if (versionIdList.Count > 0)
            {
                BusinessFlowServiceHelper.SetVersionsStatus(base.View.Context, versionIdList.ToArray(), status);
            }

            // If any row was refused, only the error text is shown and no log is written, even
            // though the other rows were disabled.
            if (status == 1)
            {
                if (hasReferencedVersion)
                {
                    //禁用失败！
                    base.View.ShowErrMessage(sb.ToString(), ResManager.LoadKDString("禁用失败！", "002546030019348", SubSystemType.BASE));
                }
                else
                {
                    //禁用
                    //业务流程“{0}”，版本号“{1}”禁用成功
                    WriteLog(ResManager.LoadKDString("禁用", "002546030019351", SubSystemType.BASE),
                    string.Format(ResManager.LoadKDString("业务流程“{0}”，版本号“{1}”禁用成功", "002546030019354", SubSystemType.BASE), this.Model.GetValue("FName"), string.Join(",", versionList)));
                    //禁用成功！
                    base.View.ShowMessage(ResManager.LoadKDString("禁用成功！", "002546030019357", SubSystemType.BASE));
                }

            }
            else
            {
                //“反禁用”
                WriteLog(ResManager.LoadKDString("反禁用", "002546030019360", SubSystemType.BASE),
                    string.Format(ResManager.LoadKDString("业务流程“{0}”，版本号“{1}”反禁用成功", "002546030019363", SubSystemType.BASE), this.Model.GetValue("FName"), string.Join(",", versionList)));
                //反禁用成功！
                base.View.ShowMessage(ResManager.LoadKDString("反禁用成功！", "002546030019366", SubSystemType.BASE));
            }
        }

        #endregion

        private string GetSelectedRowVersionId(int entryRow)
        {
            // Returns the version id that BindVersion stored in the row, as text.
            return this.Model.GetValue("FVersionId", entryRow).ToString();
        }

        /// <summary>
        /// Writes a client-side operation log entry tagged with this bill's form id and subsystem.
        /// </summary>
        private void WriteLog(string operateName, string message)
        {

            LogObject logObj = new LogObject();
            logObj.Environment = OperatingEnvironment.Client;
            logObj.OperateName = operateName;
            logObj.ObjectTypeId = View.BillBusinessInfo.GetForm().Id;
            logObj.SubSystemId = View.OpenParameter.SubSystemId;
            logObj.Description = message;
            LogServiceHelper.WriteLog(this.Context, logObj);
        }
    }

}
