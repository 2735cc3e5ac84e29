/*
 * Drives a one-off upgrade of business-flow tracking data from a form. The upgrade button queues
 * UpgradeData on a background worker. The worker asks the service for the total row count, then
 * calls UpgateSheet in batches until its computed percentage reaches 100 or cancel is pressed.
 * Worker and UI share state only through fields: the worker writes _progressValue, _progressInfo
 * and _isFinish, and the cancel button writes _isCancel. OnQueryProgressValue, which the progress
 * bar polls, reads these fields to paint the bar, caption and info text. However the upgrade ends,
 * a separate task then reindexes the snapshot tables.
 */
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata.SystemElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS.Resource;
using System.Threading.Tasks;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.InfoCenter
{
    [Description("业务流程数据升级插件")]
    public class BusinessFlowDataUpgradePlugin : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Top classes are loaded once per form instance; later calls to InitMenuData reuse this
        /// list.
        /// </summary>
        private List<TopClass> _lstTopClass;
        private ProgressBar _progressBar;

        /// <summary>
        /// Percentage from 0 to 100, written by the worker loop and read by OnQueryProgressValue.
        /// It is not reset when a run restarts, but the loop recomputes it from zero batches on its
        /// first pass.
        /// </summary>
        private int _progressValue;
        private string _progressInfo = string.Empty;
        private Control _progressInfoCtl;
        /// <summary>
        /// Holds a {0} placeholder, which OnQueryProgressValue fills with the reached percentage
        /// once a cancel has been seen.
        /// </summary>
        private string _cancelMsg = ResManager.LoadKDString("  已完成{0}%的数据升级，如需继续，可再次按升级按钮。", "0025366000004204", SubSystemType.BASE);
        private Control _btnControl;
        /// <summary>
        /// Set when the run reached 100% or found nothing to upgrade; from then on the upgrade
        /// button closes the form instead of starting another run.
        /// </summary>
        private bool _isFinish;
        private Control _cancelControl;
        /// <summary>
        /// Set by the cancel button and checked by the worker loop before each batch, so a cancel
        /// takes effect only after the batch in flight returns.
        /// </summary>
        private bool _isCancel;

        public override void AfterBindData(EventArgs e)
        {
            this.InitMenuData();

            Control tip = this.View.GetControl("FUpgradeTip");
            tip.Text = ResManager.LoadKDString("温馨提示：", "0025366000004205", SubSystemType.BASE) + " \r\n"
                + ResManager.LoadKDString("1. 升级时如发生异常，取消操作都不会影响已升级的数据。", "0025366000004206", SubSystemType.BASE) + " \r\n"
                + ResManager.LoadKDString("2. 升级跟页面操作同时处理相同数据是互斥的，确保互不影响。", "0025366000004207", SubSystemType.BASE) + " \r\n"
                + ResManager.LoadKDString("3. 升级仅是为了减少反写记录存储空间。", "0025366000004202", SubSystemType.BASE) + " \r\n";
            this._progressInfoCtl = this.View.GetControl("FUpgradeInfo");
            this._progressBar = this.View.GetControl<ProgressBar>("FUpgradeProgress");
            // The bar stays hidden until an upgrade starts.
            this._progressBar.Visible = false;

            this._btnControl = this.View.GetControl("FbtnUpgrade");
            this._cancelControl = this.View.GetControl("FbtnCancel");
            // The worker enables cancel only after it knows there is data to upgrade.
            this._cancelControl.Enabled = false;
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.Key, "FbtnUpgrade"))
            {
                // After a finished run this button, relabelled by OnQueryProgressValue, only
                // closes the view.
                if (this._isFinish)
                {
                    this.View.Close();
                    return;
                }
                this._isCancel = false;
                this._progressBar.Enabled = true;
                this._btnControl.Enabled = false;
                this._progressBar.Visible = true;
                this._progressBar.Start(0);
                // The upgrade runs off the UI thread so the progress bar can keep polling. The
                // completion callback is empty because all results travel through the shared
                // fields.
                MainWorker.QuequeTask(() =>
                {
                    this.UpgradeData();
                }, (result) => { });
            }
            else if (StringUtils.EqualsIgnoreCase(e.Key, "FbtnCancel"))
            {
                // This only raises the flag; the worker notices it at its next loop check, and
                // rows already upgraded stay as they are.
                this._isCancel = true;
                this._cancelControl.Enabled = false;
                this._btnControl.Enabled = true;
                this._progressInfoCtl.SetValue(_cancelMsg);
            }
        }

        public override void OnQueryProgressValue(QueryProgressValueEventArgs e)
        {
            // Once finished, the upgrade button is relabelled as a confirm button, which
            // ButtonClick treats as close.
            if (this._isFinish)
            {
                this._btnControl.Text = ResManager.LoadKDString("确定", "0025366000006857", SubSystemType.BASE);
                this._btnControl.Enabled = true;
            }
            e.Value = this._progressValue;
            e.Caption = string.Format(ResManager.LoadKDString("进度为：{0}%", "002014000005225", SubSystemType.BASE), this._progressValue);
            // While a run is cancelled but not finished, the info text becomes the cancel message
            // with the reached percentage filled in, e.g. 40.
            if (this._isCancel && !this._isFinish)
            {
                this._progressInfo = string.Format(this._cancelMsg, this._progressValue);
                this._progressBar.Enabled = false;
            }
            this._progressInfoCtl.SetValue(this._progressInfo);
            this._progressBar.SetValue(this._progressValue);
            base.OnQueryProgressValue(e);
        }

        private void UpgradeData()
        {
            try
            {
                // A zero count ends the run at once as finished. The return still passes through
                // finally, so the reindex task is started in this case too.
                int upgradeTotalCount = BusinessFlowTrackerServiceHelper.GetUpgrateTotalCount(this.Context);
                if (upgradeTotalCount == 0)
                {
                    this._progressInfo = ResManager.LoadKDString("没有需要升级的数据！", "0025366000004203", SubSystemType.BASE);
                    this._progressInfoCtl.SetValue(this._progressInfo + "\r\n");
                    this._cancelControl.Enabled = false;
                    this._progressBar.Visible = false;
                    this._isFinish = true;
                    return;
                }

                this._cancelControl.Enabled = true;

                // Each UpgateSheet call is asked for 2000 rows on 4 threads. Progress is estimated
                // from the number of calls made, not from rows reported back.
                int batchCount = 2000;
                int totalThreadCnt = 4;

                int batchesIssued = 0;

                this._progressInfo = "";

                var random = new Random();
                while (this._progressValue < 100 && !_isCancel)
                {
                    // With 5000 rows the passes compute 0%, then 40% (2000) and 80% (4000). Next,
                    // 6000 gives 120, which is clamped to 100. Each pass still sends its batch
                    // after computing, so four batches go out before the loop condition sees 100.
                    var processedCnt = batchCount * batchesIssued;
                    this._progressValue = (int)(1.0 * processedCnt / upgradeTotalCount * 100);
                    this._progressValue = this._progressValue > 100 ? 100 : this._progressValue;

                    if (processedCnt > 0)
                    {
                        // From the second pass on, the displayed count is a random value from the
                        // previous batch boundary up to, but excluding, the current one, and it is
                        // clamped to the real total below. The text is therefore an estimate, not
                        // a counted figure.
                        processedCnt = random.Next(processedCnt - batchCount, processedCnt);
                    }
                    processedCnt = processedCnt > upgradeTotalCount ? upgradeTotalCount : processedCnt;
                    this._progressInfo = string.Format("{0} / {1}", processedCnt, upgradeTotalCount);
                    BusinessFlowTrackerServiceHelper.UpgateSheet(this.Context, batchCount, totalThreadCnt);
                    batchesIssued++;
                }
                // A cancel leaves the percentage below 100, so this block is skipped and _isFinish
                // stays false, which lets the user start again.
                if (this._progressValue == 100)
                {
                    this._cancelControl.Enabled = false;
                    this._isFinish = true;
                    this._progressInfo = ResManager.LoadKDString("恭喜您！数据已成功完成升级。", "0025366000006266", SubSystemType.BASE);
                }
            }
            catch (Exception ex)
            {
                // On failure the upgrade button is enabled again for a retry, and _isFinish is
                // left false.
                View.ShowErrMessage(ex.Message);
                this._btnControl.Enabled = true;
            }
            finally
            {
                // Runs after success, cancel, zero count or exception alike, on its own task so
                // the worker returns without waiting for the reindex.
                new Task(this.Reindex).Start();
            }
        }

        private void Reindex()
        {
            DBServiceHelper.Reindex(Context, new List<string>
            {
                "T_BF_INSTANCESNAP",
                "T_BF_SNAP_ROW",
                "T_BF_SNAP_BILLINFO",
                "T_BF_SNAP_RULE",
                "T_BF_SNAP_RULEINFO",
                "T_BF_SNAP_RVALUE",
            });
        }

        private void InitMenuData()
        {
            // Top classes are fetched only on the first bind; later binds rebuild the menu from
            // the cached list.
            if (this._lstTopClass == null)
            {
                this._lstTopClass = MetaDataServiceHelper.GetTopClasses(this.Context);
            }
            // Builds a one-level tree: a root item with id "*" whose items array holds one child
            // per top class, each with name, id, tooltip and a red fore colour.
            JSONObject systemListItem = new JSONObject();
            JSONArray topClassItems = new JSONArray();
            JSONArray rootItems = new JSONArray();

            systemListItem.Put("id", "*");
            systemListItem.Put("icon", "ListItems.png");
            systemListItem.Put("text", ResManager.LoadKDString("系统列表", "0025366000006268", SubSystemType.BASE));
            // The array is attached before it is filled; the loop adds children to this same
            // instance, so they appear under the root.
            systemListItem.Put("items", topClassItems);
            JSONObject topClassItem;
            foreach (TopClass topClass in this._lstTopClass)
            {
                topClassItem = new JSONObject();
                topClassItem.Put("text", topClass.Name.ToString());
                topClassItem.Put("id", topClass.Id);
                topClassItem.Put("tooltip", topClass.ToolTips.ToString());
                topClassItem.Put("ForeColor", "#ff0000");
                topClassItems.Add(topClassItem);
            }

            rootItems.Add(systemListItem);

            ListView lvSysList = View.GetControl<ListView>("FSysList");
            lvSysList.SetValue(rootItems);
            lvSysList.SetAutoScroll(false);
        }
    }
}
