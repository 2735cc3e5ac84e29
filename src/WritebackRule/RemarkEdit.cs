using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.WritebackRule
{
    /// <summary>
    /// 反写规则备注插件
    /// </summary>
    [Description("反写规则备注插件")]
    public class RemarkEdit : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Remark editor opened from a writeback rule list; saving writes one remark to every
        /// selected row.
        /// </summary>
        private string _firstRemark = string.Empty;
        private bool _hasValue = false;
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            this._firstRemark = ObjectUtils.Object2String(this.View.OpenParameter.GetCustomParameter("FRemark"));
            // The list passes a bool; a missing value gives false, which makes the form load
            // the remark from the first selected row.
            this._hasValue = Convert.ToBoolean(this.View.OpenParameter.GetCustomParameter("HasValue"));
        }

        /// <summary>
        /// 界面数据创建完毕后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewData(System.EventArgs e)
        {
            base.AfterCreateNewData(e);
            if (this._hasValue)
            {
                this.Model.SetValue("FRemark", this._firstRemark);
            }
            else
            {
                var businessInfo = this.View.ParentFormView.BillBusinessInfo;
                // Only the first selected row's remark is shown when the opener did not supply
                // one.
                var pkID = (this.View.ParentFormView as IListView).SelectedRowsInfo.Select(x => x.PrimaryKeyValue).First();
                QueryBuilderParemeter queryParameter = new QueryBuilderParemeter();
                queryParameter.FormId = this.View.ParentFormView.BillBusinessInfo.GetForm().Id;
                queryParameter.SelectItems.Add(new SelectorItemInfo("FRemark"));
                // Single quotes are doubled because the key is embedded in the SQL filter text.
                queryParameter.FilterClauseWihtKey = string.Format(" {0} = '{1}' ", businessInfo.GetForm().PkFieldName, (pkID ?? string.Empty).Replace("'", "''"));
                var remarkRows = QueryServiceHelper.GetDynamicObjectCollection(this.Context, queryParameter, null);
                // No matching row leaves the remark field empty.
                if (null != remarkRows && remarkRows.Count > 0)
                {
                    this.Model.SetValue("FRemark", remarkRows[0]["FRemark"]);
                }
            }

        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // Saving only applies when opened from a list, since the selected rows come from that
            // list.
            if (e.BarItemKey.EqualsIgnoreCase("tbSave") && this.View.ParentFormView is IListView)
            {
                var businessInfo = this.View.ParentFormView.BillBusinessInfo;
                var remark = ObjectUtils.Object2String(this.Model.GetValue("FRemark"));

                var pkIDs = (this.View.ParentFormView as Kingdee.BOS.Core.List.IListView).SelectedRowsInfo.Select(x => x.PrimaryKeyValue).ToArray();
                var rules = BusinessDataServiceHelper.Load(this.Context, pkIDs, businessInfo.GetDynamicObjectType());
                var remarkEntity= businessInfo.GetEntity("FCustomerSetting");
                DynamicObjectCollection remarkDatas;
                foreach (var rule in rules)
                {
                     remarkDatas = remarkEntity.DynamicProperty.GetValue(rule) as DynamicObjectCollection;
                    // A rule with no remark entry row gets one created; otherwise only its first
                    // row is overwritten.
                    if (0==remarkDatas.Count)
                    {
                        var newRemarkData = new Orm.DataEntity.DynamicObject(remarkEntity.DynamicObjectType);
                        // Index 0 is copied from the header into the new entry row before the
                        // remark is set.
                        newRemarkData[0] = rule[0];
                        newRemarkData["FRemark"] = remark;
                        remarkDatas.Add(newRemarkData);
                    }
                    else
                    {
                        remarkDatas[0]["FRemark"] = remark;
                    }
                    
                }
                // All selected rules are saved in one call, then the list is told to refresh and
                // the dialog closes.
                BusinessDataServiceHelper.Save(this.Context, businessInfo, rules, null, "");
                this.View.ReturnToParentWindow(true);
                this.View.Close();
            }
        }
    }
}
