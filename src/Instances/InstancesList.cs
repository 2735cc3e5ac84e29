/*
 * Drives the list of business flow instances. When the list queries, it keeps only instances that
 * have a flow chart and adds a start-time sort; in the grid it shows a blank flow name as a
 * free-flow label. Three list operations are taken over here. Version change checks the first
 * selected instance, may ask for confirmation, opens a version picker, asks the server to switch
 * every selected instance, and then writes a log entry. Viewing the chart hands the selected
 * instances to a tracking form through the view session. Archiving runs a server backup behind a
 * progress form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.BusinessEntity.BillTrack;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.Cache;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata.BarElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Instances
{
    /// <summary>
    /// 功能描述：业务流程实例管理列表界面的插件
    /// </summary>
    [Description("业务流程实例管理列表")]
    public class InstancesList : AbstractListPlugIn
    {
        /// <summary>
        /// 业务流数据查询菜单的加载计数
        /// </summary>
        private int commitFormCount;

        /// <summary>
        /// This only ever disables the button; when the flag is on, the button keeps the state the
        /// form metadata gives it.
        /// </summary>
        public override void AfterBindData(EventArgs e)
        {
            //价值流升级工具可用
            if (!KDConfiguration.Current.IsEnabelBFDataUpgrade)
            {
                //菜单不可用 
                View.GetMainBarItem("btnUpgrade").Enabled = false;
            }
        }

        /// <summary>
        /// Keys are matched case-insensitively. The tbBFDataQuery key exists only after
        /// CustomEvents has added that menu item at runtime.
        /// </summary>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            //工具菜单事件
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "BTNUPGRADE"))
            {
                //打开业务流程数据升级入口
                DynamicFormShowParameter showParameter = new DynamicFormShowParameter
                {
                    FormId = "kd_BusinessFlow_DataUpgrade"
                };
                string serverUrl = Context.ServerUrl;
                // The upgrade form opens with the default open style, not modal like the other
                // two. Its close callback ignores the result.
                View.ShowForm(showParameter, formResult =>
                {
                });
            }
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbMonitor"))
            {
                DynamicFormShowParameter showParameter = new DynamicFormShowParameter
                {
                    FormId = "BF_DataMonitor",
                    OpenStyle = { ShowType = ShowType.Modal }
                };
                View.ShowForm(showParameter);
            }
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbBFDataQuery"))
            {
                DynamicFormShowParameter showParameter = new DynamicFormShowParameter
                {
                    FormId = "BF_DataQueryTools",
                    OpenStyle = { ShowType = ShowType.Modal }
                };
                View.ShowForm(showParameter);
            }
        }

        /// <summary>
        /// The operation code is upper-cased, so the casing in the metadata does not matter. Each
        /// handled branch sets Cancel so the platform skips its default processing and the
        /// handler's own dialogs and server calls take its place. Any other operation passes
        /// through untouched.
        /// </summary>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            if (e.Operation.FormOperation.Operation.ToUpperInvariant() == "CHANGEVERSION")
            {
                this.DoChangeVersion(e.Operation);
                e.Cancel = true;
            }
            else if (e.Operation.FormOperation.Operation.ToUpperInvariant() == "VIEWFLOWCHAT")
            {
                this.ViewFlowChat();
                e.Cancel = true;
            }
            else if (e.Operation.FormOperation.Operation.ToUpperInvariant() == "BACKUP")
            {
                this.BackUp();
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Worked cases: an empty sort becomes "FStartTime DESC". "FBillNo ASC" becomes "FBillNo
        /// ASC,FStartTime DESC". A sort that already names FStartTime in any direction is left as
        /// it is, so the user's direction wins. The IndexOf match is case-sensitive.
        /// </summary>
        public override void PrepareFilterParameter(FilterArgs e)
        {
            string sortString = e.SortString;
            if (string.IsNullOrWhiteSpace(sortString))
            {
                sortString = "FStartTime DESC";
            }
            else if (sortString.IndexOf("FStartTime") < 0)
            {
                sortString += ",FStartTime DESC";
            }

            e.SortString = sortString;

            //自由流程实例不显示在列表
            switch (this.Context.DatabaseType)
            {
                // Free-flow instances are stored with FFlowId blank, and the blank is written
                // differently per database, so this branch tests a single space while the default
                // branch tests the empty string; both keep only instances that have a flow chart.
                // Oracle reads the empty string as NULL, which no comparison matches, so it tests
                // the single space.
                case DatabaseType.MsSqlServer:
                case DatabaseType.Kingbase:
                case DatabaseType.DM:
                case DatabaseType.Oracle:
                    e.AppendQueryFilter(" FFlowId <> ' ' ");
                    break;

                case DatabaseType.MySql:
                case DatabaseType.PostgreSQL:
                default:
                    // The default arm catches every database type not listed above, using the
                    // empty-string test.
                    e.AppendQueryFilter(" FFlowId <> '' ");
                    break;
            }
        }

        /// <summary>
        /// 重写FormatCellValue方法，对列表“流程ID”列的内容进行呈现加工
        /// </summary>
        /// <param name="args">FormatCellValue方法参数</param>
        public override void FormatCellValue(FormatCellValueArgs args)
        {
            // "as string" turns a non-string value into null, so such a value also gets the
            // free-flow label, as do null and whitespace values.
            if (args.Header.Key.Equals("FFlowId.FName") && string.IsNullOrWhiteSpace(args.Value as string))
            {
                args.FormateValue = ResManager.LoadKDString("自由流程", "002546030019294", SubSystemType.BASE);
            }
        }

        /// <summary>
        /// 用于客户端监听后端发送的消息
        /// </summary>
        /// <param name="e"></param>
        public override void CustomEvents(CustomEventsArgs e)
        {
            // Post-increment means the menu is added on the 21st CommitForm event, when the count
            // reads 20 before incrementing. After that the counter keeps growing past 20, so the
            // item is added only once for this plugin instance unless the counter wraps around on
            // overflow.
            if (StringUtils.EqualsIgnoreCase(e.EventName, "CommitForm"))
            {
                //暂定20次加载出菜单
                if (commitFormCount++ == 20)
                {
                    MenuControl mainMenu = View.GetMainMenu();

                    BarButtonItem operateItem = new BarButtonItem
                    {
                        Caption = new LocaleValue(ResManager.LoadKDString("业务流数据查询", "002546030046890", SubSystemType.BASE)),
                        Key = "tbBFDataQuery",
                        Name = "tbBFDataQuery",
                        Description = new LocaleValue(ResManager.LoadKDString("业务流数据查询", "002546030046890", SubSystemType.BASE)),
                        IsShowTitle = true,
                        Visible = 1,
                        Id = Guid.NewGuid().ToString(),
                    };

                    // The item is placed relative to the tbExit item and gets a fresh Guid id. Its
                    // clicks arrive in BarItemClick under the key tbBFDataQuery.
                    mainMenu.AddMenuBarItem(operateItem, "tbExit");
                }
            }
        }

        private void BackUp()
        {
            var ask = ResManager.LoadKDString("数据归档，如果未归档数据量众多，可能需要花费比较长时间。建议通过定时服务完成数据归档，您确认继续？",
                "002546030025347", SubSystemType.BASE);
            // Answering No does nothing. All the archive work happens inside this callback.
            this.View.ShowMessage(ask, MessageBoxOptions.YesNo, askResult =>
            {
                if (askResult == MessageBoxResult.Yes)
                {
                    LogObject logObj = new LogObject
                    {
                        Environment = OperatingEnvironment.Web,
                        OperateName = ResManager.LoadKDString("数据归档", "002546000002415", SubSystemType.BASE),
                        ObjectTypeId = "BF_Instance",
                        SubSystemId = this.View.OpenParameter.SubSystemId,
                        Description = ResManager.LoadKDString("数据归档完成", "002546000002416", SubSystemType.BASE)
                    };

                    // The progress form reads the session key ProcessRateValue: it is set to 50
                    // before the server call and to 100 after it. The progress form's close
                    // callback does nothing.
                    ViewUtils.ShowProcessForm(this.View, fr =>
                    {
                    }, true, ResManager.LoadKDString("正在进行数据归档", "002546000002417", SubSystemType.BASE));
                    this.View.Session["ProcessRateValue"] = 50;
                    var msg = ResManager.LoadKDString("数据归档执行完毕！", "002546030025348", SubSystemType.BASE);

                    // The backup runs synchronously here. If it throws, the log entry, the 100
                    // progress value and the completion message that follow are all skipped.
                    BusinessFlowDataServiceHelper.BackUpInstance(Context);
                    // The archive log entry is written only once the archive has run.
                    LogServiceHelper.WriteLog(this.Context, logObj);
                    this.View.Session["ProcessRateValue"] = 100;

                    this.View.ShowMessage(msg);
                }
            });
        }

        /// <summary>
        /// “版本切换”工具栏按钮事件
        /// </summary>
        /// <param name="operation">当前操作</param>
        private void DoChangeVersion(IFormOperation operation)
        {
            //1、判断当前选中数据情况
            string[] instanceIds = this.TryGetInstances();
            BusinessFlowVersionMetadata oldFlow;
            // CheckCanChangeVersion has already shown its own notice when it fails, so returning
            // quietly is enough.
            if (!this.CheckCanChangeVersion(instanceIds, out oldFlow))
            {
                return;
            }

            //2、询问用户是否需要变更版本
            string confirm = string.Empty;
            // ConfirmInfo comes from the operation's configuration. When it is missing or blank,
            // the picker opens without asking.
            if (operation.FormOperation.ConfirmInfo != null)
            {
                confirm = operation.FormOperation.ConfirmInfo.ToString();
            }

            if (string.IsNullOrWhiteSpace(confirm))
            {
                this.ShowSelectVersionForm(instanceIds, oldFlow);
            }
            else
            {
                // Answering No ends the operation without opening the picker.
                View.ShowMessage(operation.FormOperation.ConfirmInfo.ToString(), MessageBoxOptions.YesNo,
                    result =>
                    {
                        if (result == MessageBoxResult.Yes)
                        {
                            //显示“选择版本”界面
                            this.ShowSelectVersionForm(instanceIds, oldFlow);
                        }
                    });
            }
        }

        private void ShowSelectVersionForm(string[] instanceIds, BusinessFlowVersionMetadata oldFlow)
        {
            //打开价值流版本选择页面，选择业务流程版本
            DynamicFormShowParameter showParameter = new DynamicFormShowParameter
            {
                FormId = "BF_ChooseNewFlowVersion",
                ParentPageId = this.View.PageId
            };
            // The picker receives the old flow's id, name, version and process definition id, and
            // is expected to return the chosen new flow id as a string.
            showParameter.CustomParams.Add("OldFlowId", oldFlow.Id);
            showParameter.CustomParams.Add("OldFlowName", oldFlow.Name.ToString());
            showParameter.CustomParams.Add("OldFlowVersion", oldFlow.NVersion);
            showParameter.CustomParams.Add("ProcDefId", oldFlow.ProcDefId);
            View.ShowForm(showParameter, res =>
            {
                // Null ReturnData means the picker closed without a choice, so nothing is changed
                // or logged.
                if (res.ReturnData == null)
                {
                    return;
                }

                // A non-string return value becomes null here and is still passed to the server.
                string newFlowId = res.ReturnData as string;

                // Every selected id goes to the server with the old flow id, although
                // CheckCanChangeVersion looked only at the first one. The server reports one
                // result per instance.
                ChangeInstancesVersionArgs args =
                    new ChangeInstancesVersionArgs(instanceIds, oldFlow.Id, newFlowId);

                ChangeInstancesVersionResult result =
                    BusinessFlowDataServiceHelper.ChangeInstancesVersion(this.Context, args);

                // Zero results throws a validation exception, which also skips the log entry
                // written below. One result shows its message directly, and several go to the
                // batch tips form. In both of those cases the success log is written whatever the
                // results say.
                if (result.OperateResult.Count == 0)
                {
                    throw new KDExceptionValidate(string.Empty,
                        ResManager.LoadKDString("切换结果未知", "002546030019297", SubSystemType.BASE),
                        ResManager.LoadKDString("切换结果未知，服务器未返回任何信息！", "002546030019300", SubSystemType.BASE));
                }
                else if (result.OperateResult.Count == 1)
                {
                    this.View.ShowMessage(result.OperateResult[0].Message);
                }
                else
                {
                    this.View.ShowOperateResult(result.OperateResult, "BOS_BatchTips");
                }

                //记录日志
                this.WriteLog(ResManager.LoadKDString("版本切换", "002546030019303", SubSystemType.BASE),
                    string.Format(ResManager.LoadKDString("业务流程“{0}”版本切换成功", "002546030019306",
                        SubSystemType.BASE), oldFlow.Name));
            });
        }

        /// <summary>
        /// 显示流程图
        /// </summary>
        private void ViewFlowChat()
        {
            //1、判断当前选中数据情况
            var instanceIds = this.TryGetInstances();
            // TryGetInstances returns an empty array, not null, when nothing is selected, but both
            // cases are checked.
            if (instanceIds == null || instanceIds.Length == 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("请选择要查看流程图的业务流程实例！", "002546030019309", SubSystemType.BASE), MessageBoxType.Notice);
                return;
            }

            // Ids whose rows were deleted since the list was shown simply do not appear in the
            // loaded collection.
            var instances = this.LoadInstances(instanceIds);

            if (instances.Count == 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("流程实例数据已经不存在！", "002546030019312", SubSystemType.BASE), MessageBoxType.Notice);
                return;
            }

            ViewBusinessFlowParameter viewParameter = this.BuildViewBusinessFlowParameter(instances);
            // FlowIds is empty only when every loaded instance is free-flow. In a mixed selection,
            // the free-flow instances are dropped silently.
            if (viewParameter.FlowIds.Count == 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("您选择的是自由流程的实例，没有对应业务流程图！", "002546030019315", SubSystemType.BASE), MessageBoxType.Notice);
                return;
            }

            this.ShowFlowChat(viewParameter);
        }

        /// <summary>
        /// Returns the primary key of each selected row, or an empty array when SelectedRowsInfo is
        /// null.
        /// </summary>
        private string[] TryGetInstances()
        {
            string[] instanceIds = new string[0];

            IListView listView = this.View as IListView;
            if (listView.SelectedRowsInfo != null)
            {
                instanceIds = listView.SelectedRowsInfo.Select(p => p.PrimaryKeyValue).ToArray();
            }

            return instanceIds;
        }

        /// <summary>
        /// Runs four checks in order and stops at the first failure after showing a notice. Only
        /// the first selected instance is loaded and inspected. oldFlow is non-null only when the
        /// method returns true.
        /// </summary>
        private bool CheckCanChangeVersion(string[] instanceIds, out BusinessFlowVersionMetadata oldFlow)
        {
            bool canChange = false;
            oldFlow = null;

            //有没选中的，就提示
            if (instanceIds == null || instanceIds.Length == 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("请选择要切换新版本的业务流程实例！", "002546030019318", SubSystemType.BASE), MessageBoxType.Notice);
                return canChange;
            }

            // This is the same header, entry and amount table triple that LoadInstances uses.
            BusinessFlowInstanceType instanceType = new BusinessFlowInstanceType("T_BF_Instance", "T_BF_InstanceEntry", "T_BF_InstanceAmount");

            //1、检查数据是否符合实例状态
            var instanceObj = BusinessDataServiceHelper.LoadSingle(this.Context, instanceIds[0], instanceType);
            if (instanceObj == null)
            {
                this.View.ShowMessage(ResManager.LoadKDString("流程实例数据已经不存在！", "002546030019312", SubSystemType.BASE), MessageBoxType.Notice);
                return canChange;
            }

            var instance = new BusinessFlowInstance(instanceObj);

            //检查实例的流程图，是自由流程，还是有指定的流程图
            string oldFlowId = instance.FlowId;
            if (string.IsNullOrWhiteSpace(oldFlowId))
            {
                this.View.ShowMessage(ResManager.LoadKDString("自由流程，不支持切换版本！", "002546030019321", SubSystemType.BASE), MessageBoxType.Notice);
                return canChange;
            }

            //检查实例是否已经切过版本了
            string status = instance.Status;
            // Per the notice text, status C marks an instance whose version has already been
            // switched.
            if ("C".Equals(status))
            {
                this.View.ShowMessage(ResManager.LoadKDString("流程实例已切换版本！", "002546030019324", SubSystemType.BASE), MessageBoxType.Notice);
                return canChange;
            }

            //2、检查旧流程图是否能够获取
            oldFlow = this.LoadFlow(oldFlowId);
            // A null flow means the version metadata behind the instance's flow id can no longer
            // be loaded.
            if (oldFlow == null)
            {
                this.View.ShowMessage(ResManager.LoadKDString("历史流程图，已经不存在了，不能判断其是否有新版本！", "002546030019327", SubSystemType.BASE), MessageBoxType.Notice);
                return canChange;
            }

            canChange = true;

            return canChange;
        }

        private BusinessFlowVersionMetadata LoadFlow(string oldFlowId)
        {
            return BusinessFlowServiceHelper.LoadFlowVersionMetadata(this.Context, oldFlowId);
        }

        /// <summary>
        /// Wraps each loaded row. A null result from the load yields an empty collection rather
        /// than null, which ViewFlowChat relies on when it checks Count.
        /// </summary>
        private BusinessFlowInstanceCollection LoadInstances(string[] instanceIds)
        {
            List<BusinessFlowInstance> instanceList = new List<BusinessFlowInstance>();

            var instanceType = new BusinessFlowInstanceType("T_BF_Instance",
                "T_BF_InstanceEntry",
                "T_BF_InstanceAmount");

            DynamicObject[] instanceObjs = BusinessDataServiceHelper.Load(this.View.Context, instanceIds, instanceType);
            if (instanceObjs != null)
            {
                foreach (DynamicObject instanceObj in instanceObjs)
                {
                    instanceList.Add(new BusinessFlowInstance(instanceObj));
                }
            }

            return new BusinessFlowInstanceCollection(instanceList);
        }

        /// <summary>
        /// The session entry must be written before ShowForm, because the tracking form takes its
        /// parameter from the session key ViewBusinessFlowParameter.
        /// </summary>
        private void ShowFlowChat(ViewBusinessFlowParameter viewParameter)
        {
            //用session传递参数
            this.View.Session["ViewBusinessFlowParameter"] = viewParameter;

            DynamicFormShowParameter showParameter = new DynamicFormShowParameter
            {
                OpenStyle = { ShowType = ShowType.Modal },
                ParentPageId = this.View.PageId,
                FormId = "BOS_TrackResultForm"
            };
            View.ShowForm(showParameter);
        }

        /// <summary>
        /// Example: A on flow F1, B free-flow, C on F1 and D on F2 give FlowIds [F1, F2] and
        /// Instances [A, C, D]. Free-flow instances are left out of both lists, and flow ids are
        /// de-duplicated.
        /// </summary>
        private ViewBusinessFlowParameter BuildViewBusinessFlowParameter(BusinessFlowInstanceCollection instances)
        {
            ViewBusinessFlowParameter viewParameter = new ViewBusinessFlowParameter();

            foreach (BusinessFlowInstance instance in instances)
            {
                string flowId = instance.FlowId;
                if (string.IsNullOrWhiteSpace(flowId))
                {
                    //忽略自由流程的实例
                    continue;
                }

                if (!viewParameter.FlowIds.Contains(flowId))
                {
                    viewParameter.FlowIds.Add(flowId);
                }

                viewParameter.Instances.Add(instance);
            }

            return viewParameter;
        }

        /// <summary>
        /// The object type is the current form's id, whereas BackUp's log entry uses the fixed
        /// BF_Instance type.
        /// </summary>
        private void WriteLog(string operateName, string message)
        {
            LogObject logObj = new LogObject
            {
                Environment = OperatingEnvironment.Web,
                OperateName = operateName,
                ObjectTypeId = this.View.BillBusinessInfo.GetForm().Id,
                SubSystemId = this.View.OpenParameter.SubSystemId,
                Description = message
            };

            LogServiceHelper.WriteLog(this.Context, logObj);
        }

        private void NetworkCtrl()
        {
        }
    }
}
