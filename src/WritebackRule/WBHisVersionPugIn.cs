/*
 * Form plug-in that lists the change log of one rule's metadata and opens viewers for it.
 * OnInitialize reads the rule id. AfterCreateNewData then loads the log through
 * MetaDataServiceHelper and fills the FEntity entry with each record's time, modifier, edit type
 * and key. ButtonClick sends FBTBVIEW to a single-record detail form and FBTNDIFF to the
 * BOS_TextDiff form. For the diff it passes the same six parameter names that TextDiffPlugin
 * reads. All steps share the entry key and the metadata type value.
 */
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.WritebackRule
{
    [Description("反写规则历史版本插件")]
    [HotUpdate]
    public class WBHisVersionPugIn : AbstractDynamicFormPlugIn
    {
        private string _wbRuleId = string.Empty;

        private string _entitykey = "FEntity";

        /// <summary>
        /// The same value goes to GetMetadataLog and to every GetMetadataLogDetail call, so list
        /// and detail lookups must stay on the same type.
        /// </summary>
        private int _metaType = 6;

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            this._wbRuleId = ObjectUtils.Object2String(base.View.OpenParameter.GetCustomParameter("WbRuleId"));
        }

        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            DynamicObjectCollection logList = MetaDataServiceHelper.GetMetadataLog(base.Context, this._wbRuleId, this._metaType);
            // With no log records, only a notice is shown and the method returns before
            // BeginIniti, so the Begin/End pair is never left half-open.
            if (logList == null || logList.Count == 0)
            {
                base.View.ShowMessage(ResManager.LoadKDString("没有修改记录", "00215178000005723", SubSystemType.FORM, new object[0]), MessageBoxType.Notice);
                return;
            }
            // The row creation and value setting are wrapped in a BeginIniti/EndIniti batch, with
            // one new row per log record in the order the service returns them.
            base.Model.BeginIniti();
            foreach (DynamicObject log in logList)
            {
                // The count is read before the row is created, so it equals the new row's index
                // when the row is appended last: with 2 rows present, index 2 addresses the third
                // row.
                int index = base.Model.GetEntryRowCount(this._entitykey);
                base.Model.CreateNewEntryRow(this._entitykey);
                base.Model.SetValue("FModifyTime", ObjectUtils.GetString(log["FCREATETIME"]), index);
                base.Model.SetValue("FModifierName", ObjectUtils.GetString(log["FNAME"]), index);
                base.Model.SetValue("FEditType", ObjectUtils.GetString(log["FEditType"]), index);
                // The log key is stored as a string; the view and diff handlers turn it back with
                // Object2Int, falling back to 0.
                base.Model.SetValue("FID", ObjectUtils.GetString(log["PK"]), index);
            }
            base.Model.EndIniti();
            base.Model.ClearNoDataRow();
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            // Upper-casing the key makes the match independent of how the button key is cased.
            switch (e.Key.ToUpper())
            {
                case "FBTBVIEW":
                    this.ViewModifyLog();
                    break;
                case "FBTNDIFF":
                    this.ViewDiffLog();
                    break;
            }
        }

        /// <summary>
        /// Shows the detail of the current entry row. It loads that record's detail by FID and
        /// passes it as formatted XML, with its time and modifier, to BOS_ViewMetadataLogDetail.
        /// </summary>
        private void ViewModifyLog()
        {
            DynamicObject row = null;
            int rowIndex = 0;
            // If no current row is found, row stays null and the user gets a notice instead of a
            // form.
            base.Model.TryGetEntryCurrentRow(this._entitykey, ref row, ref rowIndex);
            if (row == null)
            {
                base.View.ShowMessage(ResManager.LoadKDString("请选中需要查看的修改记录。", "00215178000005725", SubSystemType.FORM, new object[0]), MessageBoxType.Notice);
                return;
            }
            string metaDataLogDetail = MetaDataServiceHelper.GetMetadataLogDetail(base.Context, ObjectUtils.Object2Int(row["FID"], 0), this._metaType);
            DynamicFormShowParameter parameter = new DynamicFormShowParameter();
            parameter.FormId = "BOS_ViewMetadataLogDetail";
            parameter.ParentPageId = base.View.PageId;
            parameter.CustomParams.Add("MetaDataModifyTime", ObjectUtils.Object2String(row["FModifyTime"]));
            parameter.CustomParams.Add("MetaDataModifierName", ObjectUtils.Object2String(row["FModifierName"]));
            parameter.CustomParams.Add("MetaDataXML", metaDataLogDetail.ToFormattedXmlString());
            base.View.ShowForm(parameter);
        }

        /// <summary>
        /// Compares two selected log records in BOS_TextDiff. Fewer than two selected rows only
        /// shows a notice.
        /// </summary>
        private void ViewDiffLog()
        {
            EntryGrid entryControl = base.View.GetControl<EntryGrid>(this._entitykey);
            int[] selectedRows = entryControl.GetSelectedRows();
            if (selectedRows.Length < 2)
            {
                base.View.ShowMessage(ResManager.LoadKDString("请选择两条修改记录进行差异对比", "00215265000005106", SubSystemType.FORM, new object[0]), MessageBoxType.Notice);
                return;
            }
            // Only the lowest and highest selected indexes are used, so any rows in between are
            // ignored; a selection of {4, 1, 2} compares rows 1 and 4.
            int minRowIndex = selectedRows.Min();
            int maxRowIndex = selectedRows.Max();
            Entity entry = base.Model.BusinessInfo.GetEntity(this._entitykey);
            DynamicObject first = base.Model.GetEntityDataObject(entry, minRowIndex);
            DynamicObject second = base.Model.GetEntityDataObject(entry, maxRowIndex);
            // A missing data object for either index gets the same notice as too few selected
            // rows.
            if (first == null || second == null)
            {
                base.View.ShowMessage(ResManager.LoadKDString("请选择两条修改记录进行差异对比", "00215265000005106", SubSystemType.FORM, new object[0]), MessageBoxType.Notice);
                return;
            }
            string firstDetail = MetaDataServiceHelper.GetMetadataLogDetail(base.Context, ObjectUtils.Object2Int(first["FID"], 0), this._metaType);
            string secondDetail = MetaDataServiceHelper.GetMetadataLogDetail(base.Context, ObjectUtils.Object2Int(second["FID"], 0), this._metaType);
            DynamicFormShowParameter parameter = new DynamicFormShowParameter();
            parameter.FormId = "BOS_TextDiff";
            parameter.ParentPageId = base.View.PageId;
            // The lower-index row fills the Dest* parameters (right column) and the higher-index
            // row fills Src* (left column).
            parameter.CustomParams.Add("DestModifyTime", ObjectUtils.Object2String(first["FModifyTime"]));
            parameter.CustomParams.Add("DestModifierName", ObjectUtils.Object2String(first["FModifierName"]));
            parameter.CustomParams.Add("DestText", firstDetail.ToFormattedXmlString());
            parameter.CustomParams.Add("SrcModifyTime", ObjectUtils.Object2String(second["FModifyTime"]));
            parameter.CustomParams.Add("SrcModifierName", ObjectUtils.Object2String(second["FModifierName"]));
            parameter.CustomParams.Add("SrcText", secondDetail.ToFormattedXmlString());
            base.View.ShowForm(parameter);
        }
    }
}
