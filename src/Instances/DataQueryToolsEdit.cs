/*
 * Drives a business-flow data query tool form. Toolbar, button and field-change events each route
 * to a private handler that reads form fields, calls service helpers or DataQueryToolsHelper, and
 * writes a text result into the shared FQueryDataInfo field. Picking a business object in
 * FObjectType loads its metadata into _billFormMetadata. The bill picker, bill data load,
 * snapshot, tracker and relation queries all require that metadata, so the object must be chosen
 * before the bill. The compress, decompress and format buttons rewrite whatever text currently
 * sits in FQueryDataInfo, so they can be chained on an earlier result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Instances
{
    /// <summary>
    /// 业务流数据查询工具
    /// </summary>
    [HotUpdate]
    [Description("业务流数据查询工具")]
    public class DataQueryToolsEdit : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Metadata of the business object picked in FObjectType. It stays null until an object is
        /// picked and is set back to null when the selection is cleared. IsSeletedFormMetadata
        /// checks this field before each bill-based action.
        /// </summary>
        private FormMetadata _billFormMetadata;

        /// <summary>
        /// Hides the statistics panel until the stat toolbar item is clicked, then fills both
        /// drop-downs. The clean-up list is built here without the ClearUp item, so that item
        /// appears only after the tbEnableClearUpExecute toolbar item rebuilds the list.
        /// </summary>
        public override void AfterBindData(EventArgs e)
        {
            View.GetControl("FInstanceStatPanel").Visible = false;
            // 监控数据类型
            SetDataMonitorIdMenuItem();

            // 检测方式类型，冗余节点数据
            InitCleanUpMenuItem(false);
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            // Toolbar keys are compared case-insensitively, and keys other than these two do
            // nothing.
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbInstanceStat"))
            {  
                // The panel is shown and refreshed before the statistics query runs, and its
                // values are filled in afterwards.
                View.GetControl("FInstanceStatPanel").Visible = true;
                View.UpdateView("FInstanceStatPanel");
                JSONObject statInfo = DataQueryToolsHelper.GetInstanceStatInfo(this.Context);
                // Warns when FInstanceAmountCount exceeds 20,000,000 while FInstanceAmountHisCount
                // is below 5,000,000. For example, 25,000,000 and 1,000,000 trigger the warning,
                // but 25,000,000 and 6,000,000 do not. The counts below are written in either
                // case.
                if (Convert.ToInt64(statInfo["FInstanceAmountCount"]) > 20000000 && Convert.ToInt64(statInfo["FInstanceAmountHisCount"]) < 5000000)
                {
                    View.ShowWarnningMessage(ResManager.LoadKDString("当前业务流程实例数量超大，请联系系统管理，确认流程归档是否启动，或归档执行计划设置是否合理？", "00215178030046800", SubSystemType.BOS));
                }
                // 异常实例正常数据
                Model.SetValue("FInstanceCount", statInfo["FInstanceCount"]);

                // Each model field takes the statInfo value stored under the identical key. The
                // His and Back groups below repeat the same five names with a suffix, so a new
                // counter needs a form field and a helper key with matching names.
                Model.SetValue("FInstanceNodeCount", statInfo["FInstanceNodeCount"]);

                Model.SetValue("FInstanceEntryCount", statInfo["FInstanceEntryCount"]);

                Model.SetValue("FInstanceAmountCount", statInfo["FInstanceAmountCount"]);

                Model.SetValue("FInstanceSnapCount", statInfo["FInstanceSnapCount"]);

                // 已归档数据
                Model.SetValue("FInstanceHisCount", statInfo["FInstanceHisCount"]);

                Model.SetValue("FInstanceNodeHisCount", statInfo["FInstanceNodeHisCount"]);

                Model.SetValue("FInstanceEntryHisCount", statInfo["FInstanceEntryHisCount"]);

                Model.SetValue("FInstanceAmountHisCount", statInfo["FInstanceAmountHisCount"]);

                Model.SetValue("FInstanceSnapHisCount", statInfo["FInstanceSnapHisCount"]);

                // 异常实例回迁数据
                Model.SetValue("FInstanceBackCount", statInfo["FInstanceBackCount"]);

                Model.SetValue("FInstanceNodeBackCount", statInfo["FInstanceNodeBackCount"]);

                Model.SetValue("FInstanceEntryBackCount", statInfo["FInstanceEntryBackCount"]);

                Model.SetValue("FInstanceAmountBackCount", statInfo["FInstanceAmountBackCount"]);

                Model.SetValue("FInstanceSnapBackCount", statInfo["FInstanceSnapBackCount"]);
            }
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbEnableClearUpExecute"))
            {
                // 重新加载下拉框的数据
                InitCleanUpMenuItem(true);
            }
        }

        /// <summary>
        /// Keys are upper-cased with the invariant culture, so the cases match whatever casing the
        /// form uses. Unknown keys fall to the default and do nothing.
        /// </summary>
        public override void ButtonClick(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.ButtonClickEventArgs e)
        {
            switch (e.Key.ToUpperInvariant())
            {
                case "FLOADBILLDATA":
                    //加载单据数据
                    this.LoadBillData();
                    break;
                case "FQUERYSNAP":
                    //查询反写快照
                    this.QuerySnap();
                    break;
                case "FCOMPRESS":
                    // 压缩单据数据
                    this.GZipCompress();
                    break;
                case "FGETINSTANCETRACKER":
                    // 查询流程轨迹
                    this.GetInstanceTracker();
                    break;
                case "FRELATIONQUERY":
                    // 关联查询
                    this.RelationQuery();
                    break;
                case "FDECOMPRESS":
                    // 解压数据
                    this.GZipDecompress();
                    break;
                case "FFORMATXML":
                    // 格式XML
                    this.FormatXML();
                    break;
                case "FFORMATJSON":
                    // 格式JSON
                    this.FormatJSON();
                    break;
                case "FQUERYSAMEINST":
                    // 查询归档相同数据
                    this.QuerySameInst();
                    break;
                case "FGETARCHIVEFILE1":
                    // The file id field is cast directly to long. If the id is zero or negative,
                    // GetDataByFileId returns without touching the result text.
                    long archiveFileId1 = (long)Model.GetValue("FFileId1");
                    this.GetDataByFileId(archiveFileId1);
                    break;
                case "FGETARCHIVEFILE2":
                    // Both archive buttons share GetDataByFileId and differ only in which field
                    // they read. QuerySameInst compares files using these same two fields.
                    long archiveFileId2 = (long)Model.GetValue("FFileId2");
                    this.GetDataByFileId(archiveFileId2);
                    break;
                case "FQUERYINSTANCE":
                    // 查询流程实例的数据
                    this.GetQueryInstance();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each watched field triggers its work as soon as its value changes. Picking a drop-down
        /// item therefore runs the query or check at once, with no separate button.
        /// </summary>
        public override void DataChanged(DataChangedEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FObjectType"))
            {
                // 业务对象下拉框改变
                this.GetSelectedFormMetadata();
            }
            else if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FDataMonitorId"))
            {
                // 监控数据
                this.GetMonitorData();
            }
            else if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FPrivateComboCleanUp"))
            {
                // 冗余节点计划的选择
                this.ExecuteCleanUp();
            }
        }

        /// <summary>
        /// Both the bill number field and the bill id field open the same list picker. The current
        /// value of the field being selected becomes the lookup filter.
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FBillNO"))
            {
                string billNO = this.Model.GetValue("FBillNO") as string;
                this.SelectBill(billNO, 0);
            }
            else if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FBillID"))
            {
                long billID = Convert.ToInt64(this.Model.GetValue("FBillID"));
                this.SelectBill(string.Empty, billID);
            }
        }

        /// <summary>
        /// When no business object metadata is loaded, shows an advisory message and returns false.
        /// Every caller returns immediately on false.
        /// </summary>
        private bool IsSeletedFormMetadata()
        {
            if (this._billFormMetadata == null)
            {
                this.View.ShowErrMessage(Kingdee.BOS.Resource.ResManager.LoadKDString("请先选择业务对象！", "00215178030046549", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]), "", MessageBoxType.Advise);
                return false;
            }
            return true;
        }

        private void GetSelectedFormMetadata()
        {
            // enabled stays false when the selection is cleared or the object has no bill number
            // field, and that disables the bill number field below.
            bool enabled = false;
            DynamicObject dyn = this.Model.GetValue("FObjectType") as DynamicObject;
            if (dyn != null && dyn[0] != null)
            {
                string selectedFormId = dyn[0].ToString();
                // The form id is the first value of the selected base data object. Loading its
                // full metadata is what lets later actions build lists, filters and snapshot keys.
                this._billFormMetadata = (MetaDataServiceHelper.Load(this.Context, selectedFormId, true) as FormMetadata);
                // The bill number field is enabled only when the chosen object has a bill number
                // field, since SelectBill can only filter by number in that case.
                if (this._billFormMetadata.BusinessInfo.GetBillNoField() != null)
                {
                    enabled = true;
                }
            }
            else
            {
                this._billFormMetadata = null;
            }
            // The bill id and number are cleared on every object change, so they never refer to a
            // bill of the previously chosen object.
            this.Model.SetValue("FBillID", null);
            this.Model.SetValue("FBillNO", null);
            this.View.GetControl("FBillNO").Enabled = enabled;
            this.View.UpdateView("FBillNO");
        }

        /// <summary>
        /// Opens the chosen object's list as a single-select lookup with quick filter. The list is
        /// prefiltered either by a partial bill number match or by exact id, and the picked row's
        /// key and number are written back to the form.
        /// </summary>
        private void SelectBill(string billNO, long billID)
        {
            if (!this.IsSeletedFormMetadata())
            {
                return;
            }
            ListShowParameter par = new ListShowParameter();
            par.FormId = this._billFormMetadata.Id;
            par.IsShowQuickFilter = true;
            par.IsLookUp = true;
            par.MultiSelect = false;
            Field billNoField = this._billFormMetadata.BusinessInfo.GetBillNoField();
            if (!string.IsNullOrWhiteSpace(billNO) && billNoField != null)
            {
                // Builds a contains filter. Single quotes are doubled so the typed number stays
                // inside the literal; for example, AB'1 becomes like '%AB''1%'. If the object has
                // no bill number field, this branch is skipped even when a number was typed.
                par.ListFilterParameter.Filter = string.Format(" {0} like '%{1}%' ", billNoField.Key, billNO.Replace("'", "''"));
            }
            else if (billID > 0)
            {
                // Reached only when no usable number was given. With neither a number nor a
                // positive id, the list opens unfiltered.
                par.ListFilterParameter.Filter = string.Format(" FId = {0} ", billID);
            }
            // The callback runs when the lookup closes. A cancelled or empty selection leaves the
            // current id and number unchanged.
            this.View.ShowForm(par, delegate(FormResult result)
            {
                object returnData = result.ReturnData;
                if (returnData != null && returnData is ListSelectedRowCollection)
                {
                    ListSelectedRowCollection lstSelectedRows = returnData as ListSelectedRowCollection;
                    if (lstSelectedRows != null && lstSelectedRows.Count > 0)
                    {
                        // Only the first selected row is used, which matches MultiSelect being
                        // false.
                        this.Model.SetValue("FBillID", lstSelectedRows[0].PrimaryKeyValue);
                        this.Model.SetValue("FBillNO", lstSelectedRows[0].BillNo);
                    }
                }
            });
        }

        /// <summary>
        /// Replaces the text in FQueryDataInfo with the output of DataQueryToolsHelper.Compress.
        /// Empty or whitespace input only shows a message and leaves the field as it is.
        /// </summary>
        private void GZipCompress()
        {
            string str = this.Model.GetValue("FQueryDataInfo") as string;
            if (string.IsNullOrWhiteSpace(str))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("压缩数据内容为空。", "00215178000026682", SubSystemType.BOS, new object[0]), "", MessageBoxType.Advise);
                return;
            }
            this.Model.SetValue("FQueryDataInfo", DataQueryToolsHelper.Compress(str));
        }

        private void GZipDecompress()
        {
            string str = this.Model.GetValue("FQueryDataInfo") as string;
            if (string.IsNullOrWhiteSpace(str))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("解压数据内容为空。", "00215178000026683", SubSystemType.BOS, new object[0]), "", MessageBoxType.Advise);
                return;
            }
            // Strips the xzip wrapper tags before the Base64 check, so text that still carries
            // those tags decompresses. Anything that fails the check is rejected before Decompress
            // receives it.
            str = str.Replace("<xzip>", "").Replace("</xzip>", "");
            if (!str.IsBase64Formatted())
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("数据格式不合法，不能解压。", "00215178030046552", SubSystemType.BOS, new object[0]), "", MessageBoxType.Advise);
                return;
            }
            this.Model.SetValue("FQueryDataInfo", DataQueryToolsHelper.Decompress(str));
        }

        /// <summary>
        /// Reformats the current result text as XML in place; empty input only shows a message.
        /// </summary>
        private void FormatXML()
        {
            string str = this.Model.GetValue("FQueryDataInfo") as string;
            if (string.IsNullOrWhiteSpace(str))
            {
                this.View.ShowErrMessage("格式化数据内容为空。", "", MessageBoxType.Advise);
                return;
            }
            this.Model.SetValue("FQueryDataInfo", DataQueryToolsHelper.FormatXML(str));
        }

        /// <summary>
        /// Reformats the current result text as JSON in place; empty input only shows a message.
        /// </summary>
        private void FormatJSON()
        {
            string str = this.Model.GetValue("FQueryDataInfo") as string;
            if (string.IsNullOrWhiteSpace(str))
            {
                this.View.ShowErrMessage("格式化数据内容为空。", "", MessageBoxType.Advise);
                return;
            }
            this.Model.SetValue("FQueryDataInfo", DataQueryToolsHelper.FormatJSON(str));
        }

        private void LoadBillData()
        {
            long billID = Convert.ToInt64(this.Model.GetValue("FBillID"));
            string billNO = Convert.ToString(this.Model.GetValue("FBillNO"));
            // Needs a chosen object plus either a bill number or a positive id. If the object is
            // missing, the metadata check shows its message; if both bill values are missing, it
            // returns without any message.
            if (!this.IsSeletedFormMetadata() || (string.IsNullOrWhiteSpace(billNO) && billID <= 0))
            {
                return;
            }
            // Both the id and the number are passed to the helper. An empty result is replaced by
            // a not-found message rather than left blank.
            string billData = DataQueryToolsHelper.LoadBillData(this.Context, this._billFormMetadata.BusinessInfo, billID, billNO);
            if (string.IsNullOrWhiteSpace(billData))
            {
                billData = ResManager.LoadKDString("没有找到符合条件的单据数据。", "00215178000026685", SubSystemType.BOS, new object[0]);
            }
            this.Model.SetValue("FQueryDataInfo", billData);
        }

        /// <summary>
        /// Looks up the write-back snapshot of the chosen bill. It tries the default snapshot type
        /// first, then the t_BF_InstanceSnapHis table, then t_BF_SnapBackUp, and stops at the first
        /// lookup that returns rows.
        /// </summary>
        private void QuerySnap()
        {
            if (!this.IsSeletedFormMetadata())
            {
                return;
            }
            // Only the first link entity is used to build the key. An object with several link
            // entities is therefore looked up through that one alone.
            List<LinkEntity> links = this._billFormMetadata.BusinessInfo.GetForm().LinkSet.LinkEntitys;
            if (links == null || links.Count == 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("业务对象没有关联关系配置。", "00215178000026686", SubSystemType.BOS, new object[0]), "", MessageBoxType.Advise);
                return;
            }
            long billID = Convert.ToInt64(this.Model.GetValue("FBillID"));
            if (billID <= 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("单据内码不能为空。", "00215178000026687", SubSystemType.BOS, new object[0]), "", MessageBoxType.Advise);
                return;
            }
            // The key is form id, first link entity's parent key plus _Link, and bill id, joined
            // by commas. For example, form X, entity FEntity and id 100 give X,FEntity_Link,100.
            // The same key is reused for all three tables.
            string snapshotKey = string.Format("{0},{1},{2}", this._billFormMetadata.Id, links[0].ParentEntityKey + "_Link", billID);
            Kingdee.BOS.Core.BusinessFlow.SheetSnapshotType sshType = new Kingdee.BOS.Core.BusinessFlow.SheetSnapshotType();
            DynamicObject[] snaps = BusinessDataServiceHelper.Load(this.Context, new object[]
            {
                snapshotKey
            }, sshType);
            if (snaps == null || snaps.Length == 0)
            {
                sshType = new Kingdee.BOS.Core.BusinessFlow.SheetSnapshotType("t_BF_InstanceSnapHis");
                snaps = BusinessDataServiceHelper.Load(this.Context, new object[]
                {
                    snapshotKey
                }, sshType);
                if (snaps == null || snaps.Length == 0)
                {
                    sshType = new Kingdee.BOS.Core.BusinessFlow.SheetSnapshotType("t_BF_SnapBackUp");
                    snaps = BusinessDataServiceHelper.Load(this.Context, new object[]
                    {
                        snapshotKey
                    }, sshType);
                }
            }
            if (snaps != null && snaps.Length > 0)
            {
                // sshType still holds whichever type found the rows, so the body property is read
                // through the type that matches the table the snapshot came from.
                string snapTextBody = (string)sshType.XmlBodyProperty.GetValue(snaps[0]);
                if (string.IsNullOrWhiteSpace(snapTextBody))
                {
                    snapTextBody = ResManager.LoadKDString("快照内容为空，可能是数据已经被压缩转存。", "00215178030046866", SubSystemType.BOS, new object[0]);
                }
                this.Model.SetValue("FQueryDataInfo", snapTextBody);
            }
            else
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("该单据没有反写快照。", "00215178030046556", SubSystemType.BOS, new object[0]), "", MessageBoxType.Advise);
            }
        }

        /// <summary>
        /// Fetches the tracker rows for this bill under the form's id. The output lists the
        /// distinct instance ids, then one comma-separated line per row under a fixed header.
        /// </summary>
        private void GetInstanceTracker()
        {
            if (!this.IsSeletedFormMetadata())
            {
                return;
            }
            long billID = Convert.ToInt64(this.Model.GetValue("FBillID"));
            if (billID <= 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("单据内码不能为空。", "00215178000026687", SubSystemType.BOS, new object[0]), "", MessageBoxType.Advise);
                return;
            }
            List<BusinessFlowTracker> btks = BusinessFlowDataServiceHelper.GetInstanceEntry(this.Context, this._billFormMetadata.BusinessInfo.GetForm().Id, new long[]
            {
                billID
            });
            StringBuilder strResult = new StringBuilder();
            // Distinct collapses repeats so each instance id appears once. For example, rows with
            // instances 5, 5 and 7 print 5,7.
            string distinctInstances = string.Join(",", btks.Select((BusinessFlowTracker t) => t.InstanceId).Distinct());
            strResult.AppendFormat(ResManager.LoadKDString("关联的业务流程实例：{0}", "00215178030046557", SubSystemType.BOS, new object[0]), distinctInstances).AppendLine();
            strResult.AppendLine();
            // The same header and row format is repeated in GetQueryInstance, so a change to the
            // columns has to be made in both places.
            strResult.AppendLine("RouteId       InstanceId       SourceTableName       SourceId       TargetTableName       TargetId       FirstNode       CreateTime");
            foreach (BusinessFlowTracker bf in btks)
            {
                strResult.AppendFormat("{0},  {1},  {2},  {3},  {4},  {5},  {6},  {7}", new object[]
                {
                    bf.Id,
                    bf.InstanceId,
                    bf.SourceTableName,
                    bf.SourceId,
                    bf.TargetTableName,
                    bf.TargetId,
                    bf.FirstNode,
                    bf.CreateTime
                }).AppendLine();
            }
            this.Model.SetValue("FQueryDataInfo", strResult.ToString());
        }

        /// <summary>
        /// Prints the elapsed milliseconds of the target-entity lookup, then the targets grouped by
        /// form id. Each group is headed by its form id and row count, followed by one indented
        /// EntityKey_TargetId_DataStatus line per target. After writing the text, it also opens the
        /// relation query form in a new tab.
        /// </summary>
        private void RelationQuery()
        {
            if (!this.IsSeletedFormMetadata())
            {
                return;
            }
            long billID = Convert.ToInt64(this.Model.GetValue("FBillID"));
            if (billID <= 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("单据内码不能为空。", "00215178000026687", SubSystemType.BOS, new object[0]), "", MessageBoxType.Advise);
                return;
            }
            // When FTargetObjectType is empty, an empty target key is passed to the service.
            string targetEntityKey = string.Empty;
            DynamicObject dyn = this.Model.GetValue("FTargetObjectType") as DynamicObject;
            if (dyn != null && dyn[0] != null)
            {
                targetEntityKey = dyn[0].ToString();
            }
            StringBuilder strResult = new StringBuilder();
            // DateTime.Now is read immediately before and after the service call, so the reported
            // time covers only that call and not the text building.
            DateTime dtStart = DateTime.Now;
            List<TargetEntityInfo> targetInfo = BusinessFlowDataServiceHelper.GetTargetEntityInfo(this.Context, this._billFormMetadata.BusinessInfo.GetForm().Id, string.Empty, new long[]
            {
                billID
            }, targetEntityKey);
            DateTime dtEnd = DateTime.Now;
            TimeSpan spanTime = dtEnd - dtStart;
            strResult.AppendFormat(ResManager.LoadKDString("接口调用耗时：{0}毫秒", "00215178030046799", SubSystemType.BOS, new object[0]), spanTime.TotalMilliseconds).AppendLine();
            if (targetInfo != null && targetInfo.Count > 0)
            {
                // For example, three targets in form A and one in form B print A（3） followed by
                // three lines, then B（1） followed by one line.
                var grp = from t in targetInfo
                          group t by t.FormId;
                int lstCount;
                foreach (var item in grp)
                {
                    lstCount = item.Count();
                    strResult.AppendFormat("{0}（{1}）", item.Key, lstCount).AppendLine();
                    foreach (TargetEntityInfo tg in item)
                    {
                        strResult.AppendFormat("    {0}_{1}_{2}", tg.EntityKey, tg.TargetId, tg.DataStatus).AppendLine();
                    }
                }

            }
            else
            {
                strResult.AppendLine(ResManager.LoadKDString("没有找到单据相关流程数据。", "00215178000026930", SubSystemType.BOS, new object[0]));
            }
            // The text is written before the relation form opens, so the result stays on this form
            // after the new tab appears.
            this.Model.SetValue("FQueryDataInfo", strResult.ToString());

            // 显示关联查询界面
            ShowRelationQuery();
        }


        /// <summary>
        /// 显示关联界面
        /// </summary>
        private void ShowRelationQuery()
        {
            // Passes the chosen form id and the current bill id and number, all as strings, to the
            // BF_RelationQuery form. It is only called from RelationQuery, after that method has
            // checked _billFormMetadata and the bill id.
            DynamicFormShowParameter showParameter = new DynamicFormShowParameter();
            showParameter.FormId = "BF_RelationQuery";
            showParameter.OpenStyle.ShowType = ShowType.MainNewTabPage;
            showParameter.CustomParams.Add("BillFormId", this._billFormMetadata.Id);
            showParameter.CustomParams.Add("BillId", Convert.ToString(this.Model.GetValue("FBillID")));
            showParameter.CustomParams.Add("BillNo", Convert.ToString(this.Model.GetValue("FBillNO")));
            this.View.ShowForm(showParameter);
        }




        /// <summary>
        /// Sends both archive file ids to ComparerArchiveFile and shows the text it returns. An
        /// empty result is reported as no duplicate instances found.
        /// </summary>
        private void QuerySameInst()
        {
            long fileId1 = (long)Model.GetValue("FFileId1");
            long fileId2 = (long)Model.GetValue("FFileId2");
            string result = BusinessFlowDataServiceHelper.ComparerArchiveFile(this.Context, fileId1, fileId2);
            if (string.IsNullOrWhiteSpace(result))
            {
                result = ResManager.LoadKDString("没有发现重复的流程实例。", "00215178030046558", SubSystemType.BOS, new object[0]);
            }
            this.Model.SetValue("FQueryDataInfo", result);
        }

        /// <summary>
        /// Ids of zero or less return silently. Archive content is decompressed before display,
        /// while the not-found message is shown as plain text.
        /// </summary>
        private void GetDataByFileId(long fileId)
        {
            if (fileId <= 0)
            {
                return;
            }
            string result = BusinessFlowDataServiceHelper.GetArchiveFile(this.Context, fileId);
            if (string.IsNullOrWhiteSpace(result))
            {
                result = ResManager.LoadKDString("没有找到对应的归档文件。", "00215178030046559", SubSystemType.BOS, new object[0]);
            }
            else
            {
                result = DataQueryToolsHelper.Decompress(result);
            }
            this.Model.SetValue("FQueryDataInfo", result);
        }

        /// <summary>
        /// 根据流程实例查询，并判断是否已经归档
        /// </summary>
        private void GetQueryInstance()
        {
            // The input is a comma-separated list of instance ids; for example, 101,102 gives two
            // entries. The pieces are passed as strings without trimming, so any spaces around
            // them are kept.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Model.GetValue("FInstanceIds")))
            {
                this.View.ShowMessage(Kingdee.BOS.Resource.ResManager.LoadKDString("请输入流程实例内码。", "00215178030046547", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]), MessageBoxType.Advise);
                return;
            }
            string[] instanceIds = this.Model.GetValue("FInstanceIds").ToString().Split(new char[]
            {
                ','
            });
            List<BusinessFlowTracker> bfTracks = BusinessFlowDataServiceHelper.GetBusinessFlowTracker(this.Context, instanceIds);
            // No rows means the ids were not found in the tracker data. The message reports this
            // as either no such instance or an instance already archived to file.
            if (bfTracks.Count==0)
            {
                this.Model.SetValue("FQueryDataInfo", Kingdee.BOS.Resource.ResManager.LoadKDString("没有对应流程实例数据，或者流程实例已归档到文件。", "00215178030046548", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]));

            }
            else
            {

                StringBuilder strResult = new StringBuilder();

                strResult.AppendLine("RouteId       InstanceId       SourceTableName       SourceId       TargetTableName       TargetId       FirstNode       CreateTime");

                foreach (BusinessFlowTracker bf in bfTracks)
                {
                    strResult.AppendFormat("{0},  {1},  {2},  {3},  {4},  {5},  {6},  {7}", new object[]
                    {
                        bf.Id,
                        bf.InstanceId,
                        bf.SourceTableName,
                        bf.SourceId,
                        bf.TargetTableName,
                        bf.TargetId,
                        bf.FirstNode,
                        bf.CreateTime
                    }).AppendLine();
                }
                this.Model.SetValue("FQueryDataInfo", strResult.ToString());
            }
       

        }

        /// <summary>
        /// 监控项
        /// </summary>
        private void SetDataMonitorIdMenuItem()
        {
            // The first item has an empty value and serves only as a prompt, which GetMonitorData
            // ignores. The other values are parsed as int and sent to GetDataMonitorById, so any
            // new item must carry a numeric value.
            List<PrivateEnumItem> enums = new List<PrivateEnumItem>();

            enums.Add(new PrivateEnumItem
            {
                Value = "",
                Caption = new LocaleValue("选择监控数据类型")
            });
            enums.Add(new PrivateEnumItem
            {
                Value = "1001",
                Caption = new LocaleValue("快照回迁监控数据")
            });
            enums.Add(new PrivateEnumItem
            {
                Value = "1002",
                Caption = new LocaleValue("实例回迁监控数据")
            });
            enums.Add(new PrivateEnumItem
            {
                Value = "1003",
                Caption = new LocaleValue("实例压缩归档异常监控数据")
            });
            enums.Add(new PrivateEnumItem
            {
                Value = "1004",
                Caption = new LocaleValue("实例文件归档回迁监控数据")
            });


            PrivateComboFieldEditor privateComboFieldEditor = this.View.GetControl<PrivateComboFieldEditor>("FDataMonitorId");

            privateComboFieldEditor.SetComboItems(enums);
        }
        /// <summary>
        /// 监控数据
        /// </summary>
        private void GetMonitorData()
        {
            // Does nothing when the monitor field is null or holds the empty prompt value.
            if (this.Model.GetValue("FDataMonitorId") != null)
            {
                if (!string.IsNullOrWhiteSpace(this.Model.GetValue("FDataMonitorId").ToString()))
                {
                    // For example, selecting the 1003 item requests monitor data with id 1003.
                    int monitorId = Convert.ToInt32(this.Model.GetValue("FDataMonitorId"));
                    this.Model.SetValue("FQueryDataInfo", DataQueryToolsHelper.GetDataMonitorById(this.Context, monitorId));

                }
            }
        }

        #region 清理冗余节点
        /// <summary>
        /// 清理检测项
        /// </summary>
        private void InitCleanUpMenuItem(bool includeClearUp)
        {
            // Each value except the empty prompt is the name of a BFTableCheckHelper method that
            // ExecuteCleanUp invokes by reflection, so renaming either side requires renaming the
            // other. The ClearUp item is added only when includeClearUp is true.
            List<PrivateEnumItem> enums = new List<PrivateEnumItem>();

            enums.Add(new PrivateEnumItem
            {
                Value = "",
                Caption = new LocaleValue("选择检测方式类型")
            });
            enums.Add(new PrivateEnumItem
            {
                Value = "Analysis",
                Caption = new LocaleValue("冗余节点分析")
            });
            enums.Add(new PrivateEnumItem
            {
                Value = "ExportCleanUpSql",
                Caption = new LocaleValue("导出清理冗余节点SQL")
            });

            if (includeClearUp)
            {
                enums.Add(new PrivateEnumItem
                {
                    Value = "ClearUp",
                    Caption = new LocaleValue("冗余节点清理")
                });
            }
            PrivateComboFieldEditor privateComboFieldEditor = this.View.GetControl<PrivateComboFieldEditor>("FPrivateComboCleanUp");

            privateComboFieldEditor.SetComboItems(enums);
        }

        /// <summary>
        /// 执行检测项
        /// </summary>
        private void ExecuteCleanUp()
        {
            // The prompt item's empty value ends the method before any helper is created.
            string cleanUpCode = ObjectUtils.Object2String(this.Model.GetValue("FPrivateComboCleanUp"));
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(cleanUpCode))
            {
                return;
            }

            BFTableCheckHelper helper = new BFTableCheckHelper(this.Context);
            // GetMethod looks up a public method by its exact name. A value with no matching
            // method yields null, and a message is shown instead.
            MethodInfo mi = typeof(BFTableCheckHelper).GetMethod(cleanUpCode);
            try
            {
                if (mi == null)
                {
                    this.Model.SetValue("FQueryDataInfo", "没找到对应的检测方式");
                    return;
                }

                // Passing null arguments means the target method must take no parameters. Whatever
                // it returns is written to the result field.
                var returnData = mi.Invoke(helper, null);

                this.Model.SetValue("FQueryDataInfo", returnData);

            }
            finally
            {
                // The finally block refreshes the result field on every exit path, including the
                // early return for an unknown method and any exception thrown by Invoke.
                this.View.UpdateView("FQueryDataInfo");
            }
        }
        #endregion
    }
}
