/*
 * Lets the user pick another flow to replace an existing one. OnInitialize copies the old flow's
 * id, name, version and process definition id from the open parameters. AfterCreateNewData shows
 * the old name and version. BeforeF7Select uses the two ids to limit what the FNewFlowId lookup
 * lists. The FbtnOK button then returns the chosen flow's Id to the parent window.
 */
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Instances
{
    [Description("业务流程实例，指定新版本界面")]
    public class ChooseFlowNewVersionEdit : AbstractDynamicFormPlugIn
    {
        private string _oldFlowId;
        private string _oldFlowName;
        private string _oldFlowVersion;
        private string _procDefId;

        public override void OnInitialize(InitializeEventArgs e)
        {
            this._oldFlowId = string.Empty;
            this._oldFlowName = string.Empty;
            this._oldFlowVersion = string.Empty;
            this._procDefId = string.Empty;

            // Without a parent view all four values stay empty, so the lookup filter built later
            // compares FID and FProcDefId against empty strings.
            if (this.View.ParentFormView == null)
            {
                return;
            }

            object oldFlowId = e.Paramter.GetCustomParameter("OldFlowId");
            if (oldFlowId != null)
            {
                this._oldFlowId = oldFlowId.ToString();
            }

            object oldFlowName = e.Paramter.GetCustomParameter("OldFlowName");
            if (oldFlowName != null)
            {
                this._oldFlowName = oldFlowName.ToString();
            }

            object oldFlowVersion = e.Paramter.GetCustomParameter("OldFlowVersion");
            if (oldFlowVersion != null)
            {
                this._oldFlowVersion = oldFlowVersion.ToString();
            }

            object procDefId = e.Paramter.GetCustomParameter("ProcDefId");
            if (procDefId != null)
            {
                this._procDefId = procDefId.ToString();
            }
        }

        public override void AfterCreateNewData(EventArgs e)
        {
            // These fields only display the old flow; the flow id and process definition id stay
            // in the fields for the lookup filter.
            this.Model.SetValue("FOldVersionName", this._oldFlowName);
            this.Model.SetValue("FOldVersion", this._oldFlowVersion);
        }


        /// <summary>
        /// 参数设置
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FNewFlowId"))
            {
                // The lookup lists only flows with the same process definition, excluding the old
                // flow itself. Single quotes are doubled so each value stays inside its SQL
                // literal; for example ab'c is written as 'ab''c'.
                e.ListFilterParameter.Filter = string.Format(" FID <> '{0}' AND  FProcDefId = '{1}'",
                    this._oldFlowId.Replace("'", "''"), this._procDefId.Replace("'", "''"));
            }
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.Key, "FbtnOK"))
            {
                DynamicObject newFlow = this.Model.GetValue("FNewFlowId") as DynamicObject;

                // With nothing selected the user gets a notice, the dialog stays open and nothing
                // is returned.
                if (newFlow == null)
                {
                    // 请选择新版本
                    this.View.ShowMessage(ResManager.LoadKDString("请选择新版本", "002546030019291", SubSystemType.BOS),
                        MessageBoxType.Notice);
                    return;
                }

                // The selected flow's Id is handed to the parent before the dialog closes.
                string pk = newFlow["Id"] as string;
                this.View.ReturnToParentWindow(pk);
                this.View.Close();
            }
        }
    }
}
