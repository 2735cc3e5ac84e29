/*
 * Provides a dialog that overwrites an existing stored version of a business flow with the flow's
 * current definition. OnInitialize works out the flow definition id and fills the FCombo dropdown
 * with that flow's versions read from T_BF_DEFVERSION. AfterCreateNewData loads the flow metadata
 * into _meta and puts a fresh serial number in FVersion. The publish button then builds a version
 * object from _meta, gives it the id and version number of the chosen row, saves it, and returns
 * OK to the parent window. Publisher depends on both _meta and _versionList, so it only works
 * after the initialize and create-data steps have run.
 */
using System;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Newtonsoft.Json;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Designer
{
    public class DesignPublisherCoverEdit : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Flow definition id, set once in OnInitialize and used as the key for every query, load
        /// and serial-number call in this dialog.
        /// </summary>
        private string _procDefID = "";
        private BusinessFlowMetadata _meta;
        private BusinessFlowVersionMetadata _metaVersion;
        /// <summary>
        /// FID/FNVERSION rows for this flow, filled by BindVersionList; Publisher looks up the
        /// selected FID here to recover its version number.
        /// </summary>
        private DynamicObjectCollection _versionList;

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // The parameter key is spelled "prcDefID"; the value is used as given, with only
            // ToString applied.
            object procDefID = e.Paramter.GetCustomParameter("prcDefID");

            if (procDefID != null)
            {
                this._procDefID = procDefID.ToString();
            }
            else
            {
                // Without prcDefID, the id arrives JSON-encoded in inputData, so a value of
                // "\"abc\"" deserializes to the plain string abc.
                procDefID = e.Paramter.GetCustomParameter("inputData");
                this._procDefID = JsonConvert.DeserializeObject<string>(procDefID.ToString());
            }

            // The combo is filled during initialization, so the list of versions is in place
            // before the dialog's data is created and shown.
            this.BindVersionList();
        }

        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            // The loaded flow supplies the name, id, object type, flow and designer XML that
            // Publisher copies into the version object.
            this._meta = (BusinessFlowMetadata)MetaDataServiceHelper.LoadByModelTypeId(this.Context, this._procDefID, 770, false);

            //生成一个新的序列号
            string sn = BusinessFlowServiceHelper.GetVersionSerialNumber(this.Context, this._procDefID);
            this.Model.SetValue("FVersion", sn);
        }

        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);
            // Bar item keys are lowercased first, so "tbPublisher" and "TBPUBLISHER" both match.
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
            // The version object is built only on the first click; later clicks reuse it and
            // refresh only the description, id, old id and version number.
            if (this._metaVersion == null)
            {
                this._metaVersion = new BusinessFlowVersionMetadata();
                this._metaVersion.Name = this._meta.Name;
                this._metaVersion.ProcDefId = this._meta.Id;
                this._metaVersion.ModelTypeId = 760;

                this._metaVersion.ObjectTypeId = this._meta.ObjectTypeId;
                this._metaVersion.Flow = this._meta.Flow;
                // This generated Guid is replaced by the selected version id further down, before
                // the object is saved.
                this._metaVersion.Id = Guid.NewGuid().ToString();
                this._metaVersion.DesignerXml = this._meta.DesignerXml;
                this._metaVersion.ISV = new ISV() { Name = "kingdee" };
                this._metaVersion.Status = 0;
            }

            this._metaVersion.Description = this.Model.GetValue("FDescription") as LocaleValue;
            string vid = (string)this.Model.GetValue("FCombo");

            // The blank first combo item has value "", so leaving the combo on it lands here and
            // nothing is saved.
            if (string.IsNullOrWhiteSpace(vid))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请选择要覆盖的版本", "002546030019204", SubSystemType.BOS), "");
                return;
            }

            // Id and OldId both take the selected version's FID, so the save is keyed to the
            // covered version rather than to a new one.
            this._metaVersion.Id = vid;
            this._metaVersion.OldId = vid;
            // The covered version keeps its own number instead of the FVersion serial; for
            // example, a vid of "abc" picks the row whose FID is "abc" and copies its FNVERSION.
            this._metaVersion.NVersion = _versionList.First(t => t["FID"].ToString() == vid)["FNVERSION"].ToString();


            MetaDataServiceHelper.Save(this.Context, this._metaVersion);

            // After the save, OldId is set to match Id again before the result is returned to the
            // parent.
            _metaVersion.OldId = _metaVersion.Id;
            this.AfterPublish(_metaVersion.NVersion, _metaVersion.IsDefault);
        }

        private void AfterPublish(string versionNumber, bool isDefaultVer)
        {
            this.View.SetClientDialogResult(MessageBoxResult.OK);
            // The parent receives the version number only for a default version; otherwise it
            // receives an empty string.
            string returnData = isDefaultVer ? versionNumber : "";
            this.View.SetClientReturnData(returnData);
            this.View.ReturnToParentWindow("true");
            this.View.Close();
        }

        private void BindVersionList()
        {
            // The flow id is passed as a bound parameter; the query has no ORDER BY, so rows come
            // back in whatever order the database returns them.
            _versionList = DBServiceHelper.ExecuteDynamicObject(this.Context, "select FID,FNVERSION from T_BF_DEFVERSION where FPROCDEFID = @FPROCDEFID", null, null, CommandType.Text, new SqlParam("@FPROCDEFID", KDDbType.String, this._procDefID));

            var items = new System.Collections.Generic.List<EnumItem>();
            // A blank item at Seq 0 lets the combo start with no version selected.
            items.Add(new EnumItem() { Seq = 0, Value = "", Caption = new LocaleValue() });

            int i = 1;
            foreach (DynamicObject row in _versionList)
            {
                // The item value is the FID that Publisher reads back from FCombo, and the caption
                // shows FNVERSION; Seq runs 1, 2, 3… after the blank item.
                items.Add(new EnumItem() { Seq = i, Value = (string)row["FID"], Caption = new LocaleValue((string)row["FNVERSION"]) });
                i++;
            }

            ComboFieldEditor combo = this.View.GetControl<ComboFieldEditor>("FCombo");
            combo.SetComboItems(items);
        }
    }
}
