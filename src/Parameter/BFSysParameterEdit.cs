/*
 * Adjusts the business flow system parameter form and its parent view as data is bound and edited.
 * After binding, the parent's organization combo is reduced to a single entry with value "0", and
 * three archive month fields are normalized. Rule entry rows are capped at ten, and rule
 * selections that repeat existing rows are rejected. Before binding, a blank or zero hold-days
 * value is replaced by its field default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Parameter
{
    [Description("业务流程系统参数")]
    public class BFSysParameterEdit : AbstractDynamicFormPlugIn
    {
        public override void AfterBindData(EventArgs e)
        {
            var formView = View.ParentFormView;
            if (formView != null)
            {
                formView = View.ParentFormView;
                var combo = formView.GetControl<ComboFieldEditor>("FOrgId");

                var comboItemList = new List<EnumItem>();
                // A single item with value "0" replaces all combo items. If the user's first user
                // type is not Administrator, the caption becomes a warning that is also shown as a
                // tooltip, and the organization choose button is hidden.
                var enumObj = new EnumItem(
                    new DynamicObject(EnumItem.EnumItemType));
                comboItemList.Add(enumObj);
                enumObj.Value = "0";
                if (Model.UserTypes[0] != UserType.Administrator)
                {
                    var caption = ResManager.LoadKDString("请以Administrator用户设置本系统参数", "002406000004077",
                        SubSystemType.BOS);
                    enumObj.Caption = new LocaleValue(caption, Context.UserLocale.LCID);
                    combo.SetToolTip(caption);
                    formView.GetControl<Button>("FbtnOrgChoose").Visible = false;
                }
                else
                {
                    enumObj.Caption = new LocaleValue(
                        ResManager.LoadKDString("【数据中心】", "002014030005656", SubSystemType.BOS),
                        Context.UserLocale.LCID);
                }
                combo.SetComboItems(comboItemList);
                formView.Model.SetValue("FOrgId", "0");
                View.SendAynDynamicFormAction(formView);
            }
            
            var changed = false; 
            // The non-short-circuit | makes every field get corrected; with || the later fields
            // would be skipped once one had changed. Any correction resets DataChanged, so the
            // form is not marked as edited by these adjustments.
            changed = changed | ChangedArchiveMonthValue("FMonthToHis");
            changed = changed | ChangedArchiveMonthValue("FMonthToBK");
            changed = changed | ChangedArchiveMonthValue("FMonthToFile");
            if (changed)
            {
                Model.DataChanged = false;
            }
        }

        /// <summary>
        /// An empty or non-numeric value parses as 0 before correction. The field is written and
        /// refreshed only when CorrectArchiveMonthNum returns a different number, and the return
        /// value reports whether that happened.
        /// </summary>
        private bool ChangedArchiveMonthValue(string key)
        {
            int.TryParse(Convert.ToString(Model.GetValue(key)), out int month);
            int newMonth = BusinessFlowConfig.CorrectArchiveMonthNum(month);
            if (newMonth == month)
            {
                return false;
            }
            Model.SetValue(key, newMonth);
            View.UpdateView(key);
            return true;
        }

        public override void BeforeCreateNewEntryRow(BeforeCreateNewEntryEventArgs e)
        {
            base.BeforeCreateNewEntryRow(e);
            if (StringUtils.EqualsIgnoreCase(e.Entity.Key, "FWBLogEntity"))
            {
                var count = Model.GetEntryRowCount("FWBLogEntity");
                // Counts the rows already present plus those being added; for example, 8 existing
                // and 3 new make 11, which cancels the add and throws.
                if (count + e.RowCount > 10)
                {
                    e.Cancel = true;
                    throw new KDException("", ResManager.LoadKDString("最多只能配置10条反写规则", "0025366000005240", SubSystemType.BOS));
                }
            }
        }

        public override void AfterF7Select(AfterF7SelectEventArgs e)
        {
            base.AfterF7Select(e);
            if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FWBRule"))
            {
                var entity = this.View.BusinessInfo.GetEntity("FWBLogEntity");
                var logRows = Model.GetEntityDataObject(entity);
                List<ListSelectedRow> duplicateRows = new List<ListSelectedRow>();
                // Selected rules are matched to existing rows by FWBRule_Id, ignoring case.
                foreach (var returnData in e.SelectRows)
                {
                    if (logRows.Any(x => StringUtils.EqualsIgnoreCase(x["FWBRule_Id"].ToString(), returnData.PrimaryKeyValue)))
                    {
                        duplicateRows.Add(returnData);
                    }
                }
                var stb = new StringBuilder();
                int lineNo = 1;
                foreach (var row in duplicateRows)
                {
                    stb.AppendLine(lineNo + "." + row.Name);
                    lineNo++;
                }
                // One duplicate cancels the whole selection, including any new rules in it. The
                // numbered names of the duplicates are shown above the notice text.
                e.Cancel = duplicateRows.Count > 0;
                if (e.Cancel)
                {
                    stb.AppendLine(ResManager.LoadKDString("上面反写规则已经存在，不能重复添加。", "0025366000005405", SubSystemType.BOS));
                    this.View.ShowMessage(stb.ToString(), MessageBoxType.Notice);
                }
            }
        }

        public override void BeforeBindData(EventArgs e)
        {
            base.BeforeBindData(e);
            var daysField = View.BusinessInfo.GetField("FHoldDays");
            var value = ObjectUtils.Object2String(View.Model.GetValue(daysField));
            // A blank or zero FHoldDays is replaced by the field default, if one is defined,
            // before data is bound. Other values are kept.
            if (string.IsNullOrWhiteSpace(value) || value == "0")
            {
                if (daysField.DefValue != null)
                {
                    View.Model.SetValue(daysField.Key, daysField.DefValue.Value);
                }
            }
        }
    }
}
