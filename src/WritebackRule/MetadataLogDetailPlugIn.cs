using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using System;
using System.ComponentModel;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.WritebackRule
{
    /// <summary>
    /// Shows the time, user and XML of a metadata change, passed in by the opener as custom
    /// parameters.
    /// </summary>
    [HotUpdate]
    [Description("元数据日志详情")]
    public class MetadataLogDetailPlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        private string _modifyTime = string.Empty;

        private string _modifierName = string.Empty;

        private string _xml = string.Empty;

        /// <summary>
        /// 初始化事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // Missing parameters give empty strings, so the fields below are set to blank rather
            // than null.
            this._modifyTime = ObjectUtils.Object2String(this.View.OpenParameter.GetCustomParameter("MetaDataModifyTime"));
            this._modifierName = ObjectUtils.Object2String(this.View.OpenParameter.GetCustomParameter("MetaDataModifierName"));
            this._xml = ObjectUtils.Object2String(this.View.OpenParameter.GetCustomParameter("MetaDataXML"));
        }

        /// <summary>
        /// 界面数据创建完毕后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewData(System.EventArgs e)
        {
            base.AfterCreateNewData(e);

            // Values are read at initialize and written here because the model's data only exists
            // once new data is created.
            this.Model.SetValue("FCreateTime", this._modifyTime);
            this.Model.SetValue("FUserName", this._modifierName);
            this.Model.SetValue("FMetaXml", this._xml);
        }
    }
}
