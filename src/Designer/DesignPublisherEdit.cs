/*
 * Provides a dialog that publishes the current definition of a business flow as a new version. The
 * flow definition id is read on initialize in the same way as the cover dialog. AfterCreateNewData
 * then loads the flow metadata and proposes a serial number in FVersion. On publish, CheckMetadata
 * first rejects a version number that already exists. A version object is then built once from the
 * flow and filled with the number, description and default flag entered on the form. It is saved,
 * the operation is logged, and the version number is handed to the parent window when the new
 * version is the default.
 */
using System;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Newtonsoft.Json;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Designer
{
    public class DesignPublisherEdit : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Flow definition id taken from the open parameters; all loads and serial-number requests
        /// in this dialog use it.
        /// </summary>
        private string _procDefID = "";
        private BusinessFlowMetadata _meta;
        private BusinessFlowVersionMetadata _metaVersion;

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            object procDefID = e.Paramter.GetCustomParameter("prcDefID");

            if (procDefID != null)
            {
                this._procDefID = procDefID.ToString();
            }
            else
            {
                procDefID = e.Paramter.GetCustomParameter("inputData");
                // If prcDefID is absent, inputData holds the id as a JSON string literal, which is
                // deserialized to the bare id.
                this._procDefID = JsonConvert.DeserializeObject<string>(procDefID.ToString());
            }

        }

        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            // Loaded here because both CheckMetadata (through _meta.Id) and Publisher read _meta,
            // so this must run before any publish click.
            this._meta = (BusinessFlowMetadata)MetaDataServiceHelper.LoadByModelTypeId(this.Context, this._procDefID, 770, false);

            //生成一个新的序列号
            string sn = BusinessFlowServiceHelper.GetVersionSerialNumber(this.Context, this._procDefID);
            // FVersion only starts as a proposal; the user's value at click time is what gets
            // validated and saved.
            this.Model.SetValue("FVersion", sn);
        }

        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);
            // Lowercasing lets the bar item keys match regardless of their case.
            switch (e.BarItemKey.ToLower())
            {
                case "tbpublisher":
                    this.Publisher();
                    break;

                case "tbcancel":
                    this.View.SetClientDialogResult(MessageBoxResult.Cancel);
                    this.View.Close();
                    break;
            }
        }

        /// <summary>
        /// 发布
        /// </summary>
        private void Publisher()
        {
            // Validation runs before anything is built or saved, so a duplicate number leaves
            // _metaVersion untouched.
            if (!this.CheckMetadata())
                return;

            // The object is created only on the first successful click; a later click saves this
            // same instance again with the form values refreshed.
            if (this._metaVersion == null)
            {
                this._metaVersion = new BusinessFlowVersionMetadata();
                this._metaVersion.Name = this._meta.Name;
                this._metaVersion.ProcDefId = this._meta.Id;
                this._metaVersion.ModelTypeId = 760;

                this._metaVersion.ObjectTypeId = this._meta.ObjectTypeId;
                this._metaVersion.Flow = this._meta.Flow;
                // Each dialog generates one new Guid as the version id, and repeated saves keep
                // using that id.
                this._metaVersion.Id = Guid.NewGuid().ToString();
                this._metaVersion.DesignerXml = this._meta.DesignerXml;
                this._metaVersion.ISV = new ISV() { Name = "kingdee" };
                this._metaVersion.Status = 0;

            }

            // The version number comes from the possibly edited FVersion field, not from the
            // serial generated at startup.
            this._metaVersion.NVersion = this.Model.GetValue("FVersion").ToString();
            this._metaVersion.Description = this.Model.GetValue("FDescription") as LocaleValue;
            // The default flag is read from the form and decides below whether the parent receives
            // the version number.
            this._metaVersion.IsDefault = (bool)this.Model.GetValue("FIsSetDefaultVer");
            MetaDataServiceHelper.Save(this.Context, this._metaVersion);
            // The log entry is written only after Save returns, and it records the flow name and
            // version number that were published.
            this.WriteLog(ResManager.LoadKDString("发布", "002546030019207", SubSystemType.BOS), string.Format(ResManager.LoadKDString("业务流程“{0}”，版本号“{1}”发布成功", "002546030019210", SubSystemType.BOS), _metaVersion.Name, _metaVersion.NVersion));
            // After the save, OldId is set equal to Id.
            this._metaVersion.OldId = this._metaVersion.Id;
            this.AfterPublish(this._metaVersion.NVersion, this._metaVersion.IsDefault);
        }

        /// <summary>
        /// 检查版本是否已存在
        /// </summary>
        private bool CheckMetadata()
        {
            string vno = (string)this.Model.GetValue("FVersion");
            // Checks the number against _meta.Id, so the uniqueness test is scoped to this flow; a
            // failing check shows a notice and stops the publish.
            if (!BusinessFlowServiceHelper.ValidateVersionNo(this.Context, this._meta.Id, vno))
            {
                View.ShowMessage(string.Format(ResManager.LoadKDString("版本号为{0}的版本已经存在！", "002546030019213", SubSystemType.BOS), vno), MessageBoxType.Notice);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 发布后操作
        /// </summary>
        private void AfterPublish(string versionNumber, bool isDefaultVer)
        {
            this.View.SetClientDialogResult(MessageBoxResult.OK);
            // A default version returns its number, for example the published serial; a
            // non-default one returns "".
            string returnData = isDefaultVer ? versionNumber : "";
            this.View.SetClientReturnData(returnData);
            this.View.ReturnToParentWindow("true");
            this.View.Close();
        }

        /// <summary>
        /// 日志
        /// </summary>
        private void WriteLog(string operateName, string message)
        {
            LogObject log = new LogObject();
            // The log is marked as a client operation and tagged with this form's id.
            log.Environment = OperatingEnvironment.Client;
            log.OperateName = operateName;
            log.ObjectTypeId = this.View.BillBusinessInfo.GetForm().Id;
            log.SubSystemId = this.View.OpenParameter.SubSystemId;
            // When the dialog was opened without a subsystem id, the business-flow subsystem
            // constant is used so the log entry always has one.
            if (string.IsNullOrWhiteSpace(log.SubSystemId))
                log.SubSystemId = FormConst.BFSubSysId;

            log.Description = message;
            LogServiceHelper.WriteLog(this.Context, log);
        }

        private void NetworkCtrl()
        {
        }
    }
}
