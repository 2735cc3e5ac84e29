/*
 * Backs a business flow integrity check-and-repair form. A scan finds instance rows whose
 * FMASTERID has no matching FINSTANCEID in the same table, across the live, history and backup
 * instance tables. It keeps those rows in _dtScan and lists them in FInfo. The repair buttons then
 * call the flow data service either for one scanned MasterId or for everything, and both refuse to
 * run until a scan has found rows. A separate button takes a business object and bill number,
 * gathers the bill's row keys and their linked source rows, and moves them back table by table.
 * Long actions run through DoAsync, which shows a progress form and queues the work on a
 * background worker.
 */
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Instances
{
    /// <summary>
    /// 业务流程完整性检查修复工具表单插件
    /// </summary>
    [Description("业务流程完整性检查工具")]
    [HotUpdate]
    public sealed class DataRepairToolsEdit : AbstractDynamicFormPlugIn
    {
        #region Field
        /// <summary>
        /// 扫描到的待修复的数据(业务流实例主键、主表ID)
        /// </summary>
        private DataTable _dtScan = null;
        /// <summary>
        /// Running log shown in FInfo. ScanData writes the scan list into it, RepairOne appends one
        /// line per repair, and RepairAll appends its result and then clears it.
        /// </summary>
        private StringBuilder _msg = new StringBuilder(128);
        #endregion

        #region Event
        /// <summary>
        /// 单击按钮
        /// </summary>
        /// <param name="e"></param>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            // 扫描受影响数据
            if (StringUtils.EqualsIgnoreCase(e.Key, "FBtnScan"))
            {
                // Scanning runs in the background, so this handler returns at once.
                this.DoAsync(() => ScanData());
                return;
            }

            // 激活指定单据的流程实例数据
            if (StringUtils.EqualsIgnoreCase(e.Key, "FRepairOne"))
            {
                // RepairOne validates its input on the calling thread and only then queues its own
                // background work.
                this.RepairOne();
                return;
            }

            // 激活扫描出的流程实例数据
            if (StringUtils.EqualsIgnoreCase(e.Key, "FRepairAll"))
            {
                this.RepairAll();
                return;
            }

            // 回迁指定单据的工作流数据
            if (StringUtils.EqualsIgnoreCase(e.Key, "FbtnBack"))
            {
                this.MoveInst();
                return;
            }
        }
        #endregion

        #region Private Method

        #region Btn_Click
        /// <summary>
        /// 扫描未激活的数据
        /// </summary>
        private void ScanData()
        {
            StringBuilder sb = new StringBuilder(256);
            // A row counts as an orphan when its master instance id is missing from the same
            // table. UNION also removes duplicate (FINSTANCEID, FMASTERID) pairs, so a pair found
            // in two tables is listed once.
            sb.Append(" SELECT DISTINCT T1.FINSTANCEID, T1.FMASTERID FROM T_BF_INSTANCE T1 WHERE NOT EXISTS(SELECT 1 FROM T_BF_INSTANCE T2 WHERE T2.FINSTANCEID = T1.FMASTERID) ");
            sb.Append(" UNION ");
            sb.Append(" SELECT DISTINCT T1.FINSTANCEID, T1.FMASTERID FROM T_BF_INSTANCEHIS T1 WHERE NOT EXISTS(SELECT 1 FROM T_BF_INSTANCEHIS T2 WHERE T2.FINSTANCEID = T1.FMASTERID) ");
            sb.Append(" UNION ");
            sb.Append(" SELECT DISTINCT T1.FINSTANCEID, T1.FMASTERID FROM T_BF_INSTBACKUP T1 WHERE NOT EXISTS(SELECT 1 FROM T_BF_INSTBACKUP T2 WHERE T2.FINSTANCEID = T1.FMASTERID) ");
            DataSet ds = DBServiceHelper.ExecuteDataSet(Context, sb.ToString());
            // If no table comes back, _dtScan keeps whatever an earlier scan left in it.
            if (ds != null && ds.Tables.Count > 0)
            {
                this._dtScan = ds.Tables[0];
            }

            if (this._dtScan != null && this._dtScan.Rows.Count > 0)
            {
                // A header line is followed by one line per orphan row, in the order the query
                // returned them.
                this._msg.AppendLine("    InstanceId    |    MasterId    ");
                int iCount = this._dtScan.Rows.Count;
                for (int i = 0; i < iCount; i++)
                {
                    var row = this._dtScan.Rows[i];
                    this._msg.AppendFormat("    {0}    |    {1}    ", ObjectUtils.GetString(row["FINSTANCEID"]), ObjectUtils.GetString(row["FMASTERID"])).AppendLine();
                }

                // FErrorNum shows the number of scanned rows, and FInfo shows the accumulated log.
                this.Model.SetValue("FErrorNum", this._dtScan.Rows.Count);
                this.Model.SetValue("FInfo", this._msg.ToString());
                this.View.UpdateView();
            }
            else
            {
                // An empty result sets the count to 0 and reports the outcome both in FInfo and in
                // a message box.
                this.Model.SetValue("FErrorNum", 0);
                this.Model.SetValue("FInfo", "扫描结束。没有需要激活的数据。");
                this.View.UpdateView();
                this.View.ShowMessage("扫描结束。没有需要激活的数据。");
            }
        }

        /// <summary>
        /// 异步执行动作
        /// </summary>
        /// <param name="action">逻辑动作</param>
        private void DoAsync(Action action)
        {
            // A null action returns before the progress form opens, so no progress form is left
            // hanging.
            if (action == null)
            {
                return;
            }

            // 显示进度条
            ViewUtils.ShowProcessFormDefault(this.View, formResult => { }, ShowType.FormOnly, "", true);//取消事件处理，执行成功或失败，都用showErrmessage

            // The task body runs on a worker thread. Errors from the action are caught inside it,
            // logged with context and shown to the user rather than escaping the task.
            KDThread.MainWorker.QuequeTask(this.Context, () =>
            {
                try
                {
                    // Exceptions are logged and shown to the user.
                    action();
                }
                catch (Exception exc)
                {
                    LoggerWithContext.Error(this.Context, "BOS", "DataRepairToolsEdit.DoAsync Error", exc);
                    this.View.ShowErrMessage(exc.Message);
                }
                finally
                {
                    // Setting the rate to 100 in finally closes the progress form whether the
                    // action succeeded or failed.
                    this.View.Session["ProcessRateValue"] = 100;//关闭进度条
                }
            },
            ar =>
            {
                // The completion callback only logs, and it reaches failures that happen outside
                // the try block above, since that block already handles exceptions from the
                // action.
                if (!ar.Success && ar.Exception != null)
                {
                    LoggerWithContext.Error(this.Context, "BOS", "DataRepairToolsEdit.DoAsync Error", ar.Exception);
                }
            });
        }

        /// <summary>
        /// 激活指定数据；只能激活扫描到数据
        /// </summary>
        private void RepairOne()
        {
            // Both checks require a scan that found at least one row before any repair can be
            // attempted.
            if (this._dtScan == null)
            {
                // 请先执行扫描
                this.View.ShowErrMessage("请先执行扫描!");
                return;
            }
            if (this._dtScan.Rows.Count < 1)
            {
                // 没有需要激活的数据
                this.View.ShowErrMessage("没有需要激活的数据!");
                return;
            }
            string masterId = this.Model.GetValue("FMasterId") as string;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(masterId))
            {
                // 请输入MasterId
                this.View.ShowErrMessage("请输入MasterId!");
                return;
            }
            // Surrounding blanks are trimmed, so the lookup and the service call use the same id.
            masterId = masterId.Trim();

            // Single quotes are doubled to fit DataTable.Select expression syntax. For example,
            // input A'B becomes FMASTERID='A''B'. Select also skips rows already marked deleted,
            // so an id that has been repaired no longer matches.
            DataRow[] matchedRows = this._dtScan.Select(String.Format("FMASTERID='{0}'", masterId.Replace("'", "''")));
            if (matchedRows == null || matchedRows.Length==0)
            {
                // 输入的MasterId不在扫描结果中
                this.View.ShowErrMessage("输入的MasterId不在扫描结果的中!");
                return;
            }
            // masterId and matchedRows are captured by the lambda and used on the worker thread.
            this.DoAsync(() =>
            {
                JSONObject result = BusinessFlowDataServiceHelper.RepairBusinessFlowData(this.Context, masterId);
                bool success = result.GetBool("Success");
                string message = result.GetString("Message");

                // The row is removed whether the service reports success or failure, so retrying a
                // failed id needs a fresh scan.
                matchedRows[0].Delete();
                // A blank line separates this result from the earlier log text.
                this._msg.AppendLine();
                if (success)
                {
                    // 激活成功
                    this._msg.AppendLine(string.Format("MasterId={0}的数据激活成功！", masterId));
                }
                else
                {
                    // 激活失败
                    this._msg.AppendLine(string.Format("MasterId={0}的数据激活失败！错误信息：{1}", masterId, message));
                }
                // The whole accumulated log is written back, so earlier scan lines remain visible
                // above the result.
                this.Model.SetValue("FInfo", this._msg.ToString());
                this.View.UpdateView();;
            });
        }

        /// <summary>
        /// 激活全部数据；只能激活扫描到数据
        /// </summary>
        private void RepairAll()
        {
            // Same preconditions as RepairOne, checked before the user is asked to confirm.
            if (this._dtScan == null)
            {
                // 请先执行扫描
                this.View.ShowErrMessage("请先执行扫描!");
                return;
            }
            if (this._dtScan.Rows.Count < 1)
            {
                // 没有需要激活的数据
                this.View.ShowErrMessage("没有需要激活的数据!");
                return;
            }
            // 全部激活耗时长，占用资源多，对正常业务操作会有一定影响，请在空闲时执行。执行时，请勿关闭本页面，请问现在要开始执行吗？
            string msg = "全部激活耗时长，占用资源多，对正常业务操作会有一定影响，请在空闲时执行。执行时，请勿关闭本页面，请问现在要开始执行吗？";
            // The repair is queued only when the user answers Yes, and any other answer does
            // nothing.
            this.View.ShowMessage(msg, MessageBoxOptions.YesNo, answer =>
            {
                if (answer == MessageBoxResult.Yes)
                {
                    this.DoAsync(() =>
                    {
                        // The service is called once, with string.Empty in place of a single
                        // MasterId.
                        JSONObject result = BusinessFlowDataServiceHelper.RepairBusinessFlowData(this.Context, string.Empty);
                        bool success = result.GetBool("Success");
                        string message = result.GetString("Message");

                        // 清空扫描到的数据
                        this._dtScan = null;
                        // Clearing _dtScan above makes both repair buttons require a new scan
                        // before they run again.
                        this._msg.AppendLine();
                        if (success)
                        {
                            // 激活成功
                            this._msg.AppendLine(string.Format("数据全部激活成功！"));
                        }
                        else
                        {
                            // 激活失败
                            this._msg.AppendLine(string.Format("数据激活出现异常！错误信息:{0}", message));
                        }

                        this.Model.SetValue("FInfo", this._msg.ToString());
                        this.View.UpdateView();
                        // The log is cleared only after it has been displayed, so FInfo keeps the
                        // text while the next scan starts from an empty log.
                        this._msg.Clear();
                    });
                }
            });
        }

        /// <summary>
        /// 回迁指定单据的流程实例数据(从备份表到目标表)
        /// </summary>
        private void MoveInst()
        {
            // All inputs are checked on the calling thread: the business object, its Id, and then
            // the bill number.
            DynamicObject mateObject = this.Model.GetValue("FMateObject") as DynamicObject;
            if (mateObject == null)
            {
                this.View.ShowErrMessage("业务对象不能为空!");
                return;
            }
            // 业务对象ID
            string mateObjId = ObjectUtils.GetString(mateObject["Id"]);
            string mateObjName = ObjectUtils.GetString(mateObject["Name"]);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(mateObjId))
            {
                this.View.ShowErrMessage("业务对象不能为空!");
                return;
            }
            string billNo = this.Model.GetValue("FBillNo") as string;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(billNo))
            {
                this.View.ShowErrMessage("单据编号不能为空!");
                return;
            }

            DoAsync(() =>
            {
                try
                {
                    // 元数据
                    FormMetadata meta = MetaDataServiceHelper.Load(this.Context, mateObjId, true) as Core.Metadata.FormMetadata;
                    // A return inside this lambda ends only the background action, and errors are
                    // reported through the view.
                    if (meta == null)
                    {
                        this.View.ShowErrMessage("元数据加载异常!");
                        return;
                    }
                    // 单据体标识
                    Core.Metadata.FormElement.Form form = meta.BusinessInfo.GetForm();
                    // Only the first link entity of the form is used to find the parent entity and
                    // the link rows beneath it.
                    if (form != null && form.LinkSet != null && form.LinkSet.LinkEntitys.Count > 0)
                    {
                        Core.Metadata.EntityElement.LinkEntity link = form.LinkSet.LinkEntitys[0];
                        // 父实体标识
                        string parEntityKey = link.ParentEntityKey;

                        // 父实体元数据
                        Core.Metadata.EntityElement.Entity parEntity = meta.BusinessInfo.GetEntity(parEntityKey);
                        if (parEntity != null)
                        {
                            // 子实体元数据
                            Core.Metadata.EntityElement.Entity childEntity = meta.BusinessInfo.GetEntity(link.Key);

                            //父实体表定义(当前表，即业务对象主表)
                            TableDefine parDef = BusinessFlowDataServiceHelper.GetExistTableDefinition(this.Context, mateObjId, parEntityKey);

                            // Moving rows needs an existing table definition for the parent
                            // entity, since its TableNumber labels the parent row keys.
                            if (parDef != null)
                            {
                                // 要回迁的数据
                                List<SIdInfo> entityIds = new List<SIdInfo>();
                                // 单据编号字段
                                Core.Metadata.FieldElement.Field billNoField = meta.BusinessInfo.GetBillNoField();
                                if (billNoField == null)
                                {
                                    this.View.ShowErrMessage(String.Format("{0}不存在单据编号字段!", mateObjName));
                                    return;
                                }
                                string fieldName = billNoField.FieldName;
                                // The bill is looked up by its bill number field on the head
                                // entity, with quotes doubled. For example, bill AB'1 becomes
                                // FBillNo = 'AB''1' when the field is named FBillNo.
                                Core.Metadata.OQLFilter filter = Core.Metadata.OQLFilter.CreateHeadEntityFilter(string.Format("{0} = '{1}'", fieldName, billNo.Replace("'", "''")));
                                // 查询单据数据
                                DynamicObject[] bills = BusinessDataServiceHelper.LoadFromCache(this.Context, mateObjId, null, filter);
                                // Only the first bill returned is used, and an empty result stops
                                // with an error message.
                                if (!ListUtils.IsEmpty(bills))
                                {
                                    DynamicObject bill = bills[0];
                                    DynamicObjectCollection parentRows = bill[parEntity.EntryName] as DynamicObjectCollection;
                                    // A head entity has a single row, so only parentRows[0] is used; for
                                    // an entry entity every row is collected.
                                    if (parEntity is Core.Metadata.EntityElement.HeadEntity)
                                    {
                                        var entry = parentRows[0];
                                        // The first property of the row, entry[0], is taken as
                                        // that row's primary key.
                                        entityIds.Add(new SIdInfo(parDef.TableNumber, Convert.ToInt64(entry[0])));
                                        // Each link row under this parent row names a source table
                                        // and row key, and these are added as further rows to
                                        // move.
                                        DynamicObjectCollection linkCol = childEntity.DynamicProperty.GetValue(entry) as DynamicObjectCollection;
                                        AddTolstSIdInfo(entityIds, linkCol);
                                    }
                                    else
                                    {
                                        foreach (var entry in parentRows)
                                        {
                                            entityIds.Add(new SIdInfo(parDef.TableNumber, Convert.ToInt64(entry[0])));
                                            DynamicObjectCollection linkCol = childEntity.DynamicProperty.GetValue(entry) as DynamicObjectCollection;
                                            AddTolstSIdInfo(entityIds, linkCol);
                                        }
                                    }
                                }
                                else
                                {
                                    this.View.ShowErrMessage(String.Format("单据编号{0}查询结果为空!", billNo));
                                    return;
                                }

                                // Keys are grouped so the move service is called once per table.
                                // For example, (T1,5), (T2,9) and (T1,6) become T1 with [5,6] and
                                // T2 with [9].
                                if (entityIds != null && entityIds.Count > 0)
                                {
                                    var idsByTable = entityIds.GroupBy(t => t.TableNumber);
                                    foreach (var g in idsByTable)
                                    {
                                        string tbNumber = g.Key;
                                        long[] ids = g.Select<SIdInfo, long>(t => t.EntityId).ToArray();
                                        BusinessFlowDataServiceHelper.MoveInstToCurrTable(this.Context, tbNumber, ids);
                                    }
                                }
                            }
                        }
                    }

                    // 单据编号{0}数据回迁成功
                    this.View.ShowMessage(String.Format("单据编号{0}数据回迁成功!", billNo));
                }
                catch (Exception exc)
                {
                    // Errors from the metadata, data and move calls are caught here, so DoAsync's
                    // own handler does not see them.
                    Logger.Error("BOS", "MoveInst Error", exc);
                    this.View.ShowErrMessage(string.Format("回迁异常！错误信息：{0}", exc.Message));
                }
            });
        }

        /// <summary>
        /// 添加SIdInfo
        /// </summary>
        /// <param name="list">原始队列</param>
        /// <param name="colLinkDataObjects">流程链接数据集合</param>
        private static void AddTolstSIdInfo(List<SIdInfo> list, DynamicObjectCollection colLinkDataObjects)
        {
            // A null list or a null link collection adds nothing.
            if (list != null && colLinkDataObjects != null)
            {
                foreach (var linkData in colLinkDataObjects)
                {
                    // STableName gives the table holding the source row, and SID gives that row's
                    // key.
                    list.Add(new SIdInfo(
                        // 数据所在表
                        ObjectUtils.GetString(linkData["STableName"]),
                        // 数据主键
                        Convert.ToInt64(linkData["SID"])));
                }
            }
        }

        #endregion

        #endregion

        #region Agent Entity

        /// <summary>
        /// 回迁的实体
        /// </summary>
        private class SIdInfo
        {
            public SIdInfo() { }

            /// <summary>
            /// Pairs a table identifier with a row key, and TableNumber serves as the grouping key
            /// in MoveInst.
            /// </summary>
            public SIdInfo(string tableNumber, long entityId)
            {
                this.TableNumber = tableNumber;
                this.EntityId = entityId;
            }

            /// <summary>
            /// 表标识
            /// </summary>
            public string TableNumber { get; set; }

            /// <summary>
            /// 实体主键
            /// </summary>
            public long EntityId { get; set; }
        }
        #endregion
    }
}
