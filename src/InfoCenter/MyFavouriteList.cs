/*
 * Business-flow favourites list that intercepts three list operations by their upper-cased
 * operation code: start a flow, remove favourites and show the flow chart. Each handled operation
 * is cancelled after its handler runs, so the platform's default action for it does not run. Any
 * other operation passes through untouched.
 */
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.ServiceHelper;
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.InfoCenter
{
    /// <summary>
    /// 我的收藏
    /// </summary>
    [Description("我的收藏")]
    public class MyFavouriteList : MyBusinessFlowList
    {
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            // ToUpperInvariant makes the match case-insensitive, so "StartFlow" and "STARTFLOW"
            // both land here.
            if (e.Operation.FormOperation.Operation.ToUpperInvariant() == "STARTFLOW")
            {
                this.ShowBillForm();
                e.Cancel = true;
            }
            else if (e.Operation.FormOperation.Operation.ToUpperInvariant() == "DELFAVOURITE")
            {
                this.DelFavouriteBFlow();
                e.Cancel = true;
            }
            else if (e.Operation.FormOperation.Operation.ToUpperInvariant() == "FLOWCHAT")
            {
                this.ShowFlowChat();
                e.Cancel = true;
            }
        }

        /// <summary>
        /// 删除收藏
        /// </summary>
        private void DelFavouriteBFlow()
        {
            var selectedRows = ((IListView)this.View).SelectedRowsInfo;

            // With no selected rows, nothing is deleted and no message is shown.
            if (selectedRows == null
                || selectedRows.Count == 0)
            {
                return;
            }
            // Primary keys are converted to Int64, so a key that is not numeric throws here before
            // the service is called.
            var ids = selectedRows.Select(p => Convert.ToInt64(p.PrimaryKeyValue)).ToArray();
            var result = BusinessFlowServiceHelper.DelFavouriteBFlow(this.Context, ids);
            if (result)
            {
                ((IListView)this.View).Refresh();
                // The list is refreshed before the success message, so the removed rows disappear
                // at once.
                this.View.ShowMessage(ResManager.LoadKDString("删除收藏成功！", "002546030019285", SubSystemType.BASE), MessageBoxType.Notice);
            }
            else
            {
                this.View.ShowMessage(ResManager.LoadKDString("删除收藏失败！", "002546030019288", SubSystemType.BASE), MessageBoxType.Notice);
            }
        }
    }
}
