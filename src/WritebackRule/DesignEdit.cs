/*
 * Loads, edits and saves a write-back rule's metadata in a designer form. OnInitialize reads the
 * open parameters and fills the combo lists and caption dictionaries. AfterCreateNewData loads or
 * creates the metadata, copies its expressions into a temporary rule element and binds the rule to
 * model fields. AfterBindData then sets control visibility and locking. Expression fields are
 * edited through an expression dialog whose results go into the temporary element, while plain
 * settings live in the model; GetRule merges both back into the metadata before SaveValidate and
 * the metadata save. Most field changes rebuild three read-only description texts.
 */
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.StatusElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.WritebackRule
{
    /// <summary>
    /// 反写规则设计插件
    /// </summary>
    [Description("反写规则设计插件")]
    [HotUpdate]
    public class DesignEdit : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// 当前编辑器的ISV名称
        /// </summary>
        private string _SupplierName = string.Empty;

        /// <summary>
        /// 反写规则ID
        /// </summary>
        private string _ruleId;

        /// <summary>
        /// 执行操作的显示名称
        /// </summary>
        private Dictionary<string, string> _dctOperation = new Dictionary<string, string>();

        /// <summary>
        /// 分配方式的显示名称
        /// </summary>
        private Dictionary<string, string> _dctDistributeType = new Dictionary<string, string>();

        /// <summary>
        /// 反写类型的显示名称
        /// </summary>
        private Dictionary<string, string> _dctWriteBackType = new Dictionary<string, string>();

        /// <summary>
        /// 超额检查方式的显示名称
        /// </summary>
        private Dictionary<string, string> _dctExcessCheckType = new Dictionary<string, string>();

        /// <summary>
        /// 上游单据状态字段的显示名称
        /// </summary>
        private Dictionary<string, string> _dctSourceStatusField = new Dictionary<string, string>();

        /// <summary>
        /// 反写回退值的显示名称
        /// </summary>
        private Dictionary<string, string> _dctWriteBackValueType = new Dictionary<string, string>();

        /// <summary>
        /// 上下游单据类型
        /// </summary>
        private enum BillType
        {
            /// <summary>
            /// Makes LoadBusinessInfo read FSourceFormId from the model when no form id is passed.
            /// </summary>
            SourceForm,
            /// <summary>
            /// Makes LoadBusinessInfo fall back to FTargetFormId instead; CheckLinkSet is the
            /// caller that uses it.
            /// </summary>
            TargetForm
        }

        /// <summary>
        /// Names the seven expression pairs (expression text plus localized description) on the
        /// temporary rule element. BuildExpressConfig reads the pair and SaveExpressConfig writes
        /// it; BeforeF7Select maps each expression field key to one member.
        /// </summary>
        private enum ExpressionKey
        {
            /// <summary>
            /// 满足条件
            /// </summary>
            Condition,

            /// <summary>
            /// 反写值计算公式
            /// </summary>
            Formula,

            /// <summary>
            /// 反写来源字段
            /// </summary>
            SourceCommitField,

            /// <summary>
            /// 最大数量分配公式
            /// </summary>
            MaxDistributeFormula,

            /// <summary>
            /// 关闭检查公式
            /// </summary>
            CloseCheckFormula,

            /// <summary>
            /// 超额检查公式
            /// </summary>
            ExcessCheckFormula,

            /// <summary>
            /// 超额级别选择公式
            /// </summary>
            ExcessSelectFormula,
        }

        /// <summary>
        /// 下游单据ID
        /// </summary>
        private string _targetFormId;

        /// <summary>
        /// 反写元数据
        /// </summary>
        private WriteBackRuleMetadata _metadata;

        /// <summary>
        /// 临时替换表达式元数据
        /// </summary>
        private WriteBackRuleMetadata _tmpMetadata;

        /// <summary>
        /// 上游单据元数据
        /// </summary>
        private BusinessInfo _sourceBusinessInfo;

        /// <summary>
        /// 是否预览状态
        /// </summary>
        private bool _isView = false;

        /// <summary>
        /// 是否拷贝新建反写规则
        /// </summary>
        private bool _isCopy = false;

        /// <summary>
        /// 当前开发者类型
        /// </summary>
        private ISV _currentISV;

        /// <summary>
        /// Set just before a close that BeforeClosed must let through: after the unsaved-changes
        /// prompt is answered No, or answered Yes and the save succeeded.
        /// </summary>
        private bool isClose = false;

        public override void OnInitialize(InitializeEventArgs e)
        {
            // Each custom parameter is optional, and a missing one leaves its field at the
            // default. A form opened without RULEID therefore starts a new rule in
            // AfterCreateNewData.
            if (e.Paramter.GetCustomParameter("RULEID") != null)
            {
                _ruleId = (e.Paramter.GetCustomParameter("RULEID")).ToString();
            }

            if (e.Paramter.GetCustomParameter("TARGETFORMID") != null)
            {
                _targetFormId = (e.Paramter.GetCustomParameter("TARGETFORMID")).ToString();
            }

            if (e.Paramter.GetCustomParameter("ISVIEW") != null)
            {
                // Only the exact lowercase string "true" turns preview on, so "True" or "1" leave
                // it false. The same holds for ISCOPY below.
                _isView = (e.Paramter.GetCustomParameter("ISVIEW")).ToString() == "true";
            }
            if (e.Paramter.GetCustomParameter("ISCOPY") != null)
            {
                _isCopy = (e.Paramter.GetCustomParameter("ISCOPY")).ToString() == "true";
            }

            // The combo lists and caption dictionaries are filled once here. The dictionaries use
            // Add, so running these binders a second time on the same instance would throw on
            // duplicate keys. Most binders also set a default value, which BindRule later replaces
            // with the loaded rule's values.
            int localeId = this.Context.UserLocale.LCID;
            this.BindOperationNumberEnumList(localeId);
            this.BindDistributeTypeEnumList(localeId);
            this.BindWriteBackTypeEnumList(localeId);
            this.BindBillClosePolicyEnumList(localeId);
            this.BindExcessCheckTypeEnumList(localeId);
            this.BindExcessTypeSelectEnumList(localeId);
            this.BindFWriteBackFallbackValueEnumList(localeId);
            // 取设计器的ISV名称
            if (this.View.OpenParameter.FormMetaData.ISV != null)
            {
                // The designer form's ISV name is only a fallback. It is used to build an ISV when
                // the data center reports no current ISV, and is then overwritten by the name of
                // whichever ISV was chosen.
                this._SupplierName = this.View.OpenParameter.FormMetaData.ISV.Name;
            }
            // _currentISV is never null after this line, so CopyRule and the new-rule branch can
            // assign it to metadata directly.
            this._currentISV = DataCenterService.GetCurrentISV() ?? new ISV { Name = this._SupplierName };
            this._SupplierName = this._currentISV.Name;
        }

        public override void AfterCreateNewData(EventArgs e)
        {
            // A rule id loads the stored metadata by model type. If nothing is found, the code
            // falls through to building a new rule below.
            if (!string.IsNullOrWhiteSpace(_ruleId))
            {
                //根据反写规则ID，获取反写规则元数据
                _metadata = (WriteBackRuleMetadata)MetaDataServiceHelper.LoadByModelTypeId(Context, _ruleId, 780, false);
                if (_metadata != null)
                {
                    // OldId marks the metadata as already saved. When it is set, AfterBindData
                    // hides the enable check box and SaveDesigner logs "saved" rather than
                    // "created".
                    _metadata.OldId = _ruleId;
                    // The loaded rule's own target form replaces any TARGETFORMID parameter.
                    _targetFormId = _metadata.TargetFormId;
                }
            }

            if (_metadata == null)
            {
                // A new rule gets a fresh GUID for both the metadata and its root element, and the
                // target form passed in. It also gets status "Z", the unchecked state of
                // FForbidStatus, which keeps ValidateStatus from locking fields.
                _metadata = new WriteBackRuleMetadata();
                _metadata.Id = System.Guid.NewGuid().ToString();
                _metadata.Rule.Id = _metadata.Id;
                _metadata.Rule.TargetFormId = _targetFormId;
                _metadata.Rule.AutoFitFreeFlow = true;
                // With this default excess type, AfterBindData hides all five excess-check
                // controls and SaveValidate skips the excess checks.
                _metadata.Rule.ExcessCheckType = ExcessCheckType.GiveWarningWhilePushAgain;
                _metadata.ModelTypeId = 780;  // 反写规则的ModelTypeId
                _metadata.ISV = _currentISV;
                _metadata.ForbidStatus = "Z";
            }

            // Copying runs after loading, so ISCOPY together with RULEID duplicates a stored rule.
            // With no rule loaded, it only re-identifies the freshly built one.
            if (_isCopy)
            {
                _metadata = CopyRule(_metadata);
            }

            // When the metadata has no source form id, LoadBusinessInfo falls back to the model's
            // FSourceFormId value. It returns null if that is empty too, and SetCloseFieldList
            // then does nothing.
            _sourceBusinessInfo = LoadBusinessInfo(_metadata.SourceFormId, BillType.SourceForm);

            //初始化临时的表达式编辑器，用于保存及绑定
            InitTempRule();

            //绑定反写规则
            BindRule();

            // Order matters here. The temporary rule must exist before BindRule reads its
            // descriptions, and the close-field key list must be filled before SetCloseFieldStatus
            // looks up the chosen key to build the status lists.
            SetCloseFieldList();
            SetCloseFieldStatus("FEntityCloseFieldKey");
            SetCloseFieldStatus("FBillCloseFieldKey");
        }

        public override void AfterBindData(EventArgs e)
        {
            // Visibility follows the stored rule. The "allow excess" type hides every excess
            // control, Forbid and Warning show the check formula and message, and the
            // condition-based type shows all five. ExessCheckTypeChange applies the same table
            // when the user changes the type.
            switch (_metadata.Rule.ExcessCheckType)
            {
                case ExcessCheckType.GiveWarningWhilePushAgain:
                    View.GetControl("FExcessSelectFormula").Visible = false;
                    View.GetControl("FExcessSelectTrue").Visible = false;
                    View.GetControl("FExcessSelectFalse").Visible = false;
                    View.GetControl("FExcessCheckFormula").Visible = false;
                    View.GetControl("FExcessCheckMessage").Visible = false;
                    break;

                case ExcessCheckType.Forbid:
                case ExcessCheckType.Warning:
                    View.GetControl("FExcessSelectFormula").Visible = false;
                    View.GetControl("FExcessSelectTrue").Visible = false;
                    View.GetControl("FExcessSelectFalse").Visible = false;
                    View.GetControl("FExcessCheckFormula").Visible = true;
                    View.GetControl("FExcessCheckMessage").Visible = true;
                    break;

                case ExcessCheckType.SelectCheckTypeByCondition:
                    View.GetControl("FExcessSelectFormula").Visible = true;
                    View.GetControl("FExcessSelectTrue").Visible = true;
                    View.GetControl("FExcessSelectFalse").Visible = true;
                    View.GetControl("FExcessCheckFormula").Visible = true;
                    View.GetControl("FExcessCheckMessage").Visible = true;
                    break;
            }

            // A blank message gets a default text, so the excess message field is never shown
            // empty. GetRule then reads that text back and SaveValidate sees a message.
            if (Model.GetValue("FExcessCheckMessage") == null || string.IsNullOrWhiteSpace(Model.GetValue("FExcessCheckMessage").ToString()))
            {
                Model.SetValue("FExcessCheckMessage", ResManager.LoadKDString("超出可用数额！", "002546030019405"));
            }

            View.UpdateView("FExcessCheckMessage");

            //设置反写规则配置说明提示
            string tip = ("★" + ResManager.LoadKDString("配置反写规则的编码、名称、描述；", "002546030023187"));
            tip += "\n★" + ResManager.LoadKDString("勾选自动适用于自由流程选项后，下游单据走自由流程时，此反写规则会执行。", "002546030024401");
            tip += "\n★" + ResManager.LoadKDString("勾选自动适用于全部业务流程选项后，无需把本反写规则配置在流程图连线上，即会被执行。", "002546030024402");
            // The three tip lines are joined with newlines into FRemarks1. DataChanged skips its
            // description refresh for this field.
            Model.SetValue("FRemarks1", tip);
            View.UpdateView("FRemarks1");

            // 校验同步开发的付费dll及单据的开发方信息，进行权限控制
            ValidatePackageId();

            // ValidatePackageId locks everything for other developers' rules or in preview mode.
            // ValidateStatus then locks the key fields of enabled rules, so both can apply
            // together.
            ValidateStatus();
            // Unticking FForbidStatus here means a new rule is saved with status "Z" unless the
            // user ticks the box.
            if (string.IsNullOrWhiteSpace(_metadata.OldId) && IsPermission())
            {//只有新建的规则且有管理权限时，才可以设置启用
                View.GetControl("FForbidStatus").Visible = true;
                Model.SetValue("FForbidStatus", false);
            }
            else
            {
                View.GetControl("FForbidStatus").Visible = false;
            }

            // Clears the changed flag after all the load-time SetValue calls. Without this,
            // BeforeClosed would ask to save a form the user has not touched.
            Model.DataChanged = false;
            // The fallback-value controls apply only to the Cover write-back type.
            // WriteBackType_ChangeEvent repeats this rule when the type changes.
            if (_metadata.Rule.WriteBackType == WriteBackType.Cover)
            {
                View.GetControl("FWriteBackFallbackValue").Visible = true;
                View.GetControl("FWriteBackFallbackLable").Visible = true;
            }
            else
            {
                View.GetControl("FWriteBackFallbackValue").Visible = false;
                View.GetControl("FWriteBackFallbackLable").Visible = false;
            }
        }

        /// <summary>
        /// 判断反写规则管理权限
        /// </summary>
        /// <returns></returns>
        private bool IsPermission()
        {
            // Checks a function permission on the write-back business object using a fixed
            // permission item id. Only the Passed flag of the result is used.
            Context ctx = this.Context;
            PermissionAuthResult result = PermissionServiceHelper.FuncPermissionAuth(ctx, new BusinessObject()
            {
                Id = "BOS_BFWriteBack"
            }, "06392ee0a61143de86232dcc4e9d9344");
            return result.Passed;
        }

        /// <summary>
        /// 工具条按钮点击事件
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            // The save key is matched exactly, while the history key is matched case-insensitively
            // by upper-casing.
            if (e.BarItemKey == "tbSave")
            {
                // On success, the changed flag is cleared before Close, so BeforeClosed lets the
                // window go without prompting. The parent receives "true".
                if (SaveDesigner())
                {
                    View.ShowMessage(ResManager.LoadKDString("规则保存成功！", "002546030019408"), MessageBoxType.Notice);
                    Model.DataChanged = false;
                    View.ReturnToParentWindow("true");
                    this.View.Close();
                }
            }
            else if (e.BarItemKey.ToUpper() == "TBHISVERSION")
            {
                // Opens the history form as a child of this page and passes the rule id. For a
                // rule opened without RULEID, that parameter is null.
                var fshowParameter = new DynamicFormShowParameter()
                {
                    FormId = "BOS_BF_WBHisVesion",
                    ParentPageId = this.View.PageId
                };
                fshowParameter.CustomParams.Add("WbRuleId", this._ruleId);
                View.ShowForm(fshowParameter);
            }
        }

        /// <summary>
        /// 拷贝反写规则
        /// </summary>
        /// <param name="srcRule">拷贝源</param>
        /// <returns></returns>
        private WriteBackRuleMetadata CopyRule(WriteBackRuleMetadata srcRule)
        {
            // The clone gets a new id on both the metadata and the root element. OldId and
            // OldLayoutViewId are emptied so it is treated as unsaved, and status "Z" keeps it
            // unlocked. It takes the current ISV and has no package id, so ValidatePackageId
            // leaves it editable.
            WriteBackRuleMetadata rule = srcRule.Clone() as WriteBackRuleMetadata;
            rule.Id = Guid.NewGuid().ToString();
            rule.OldId = "";
            rule.OldLayoutViewId = "";
            rule.Rule.Id = rule.Id;
            rule.ForbidStatus = "Z";
            rule.ISV = _currentISV;
            rule.PackageId = null;
            return rule;
        }

        /// <summary>
        /// 初始化临时的表达式编辑器，用于保存及绑定
        /// </summary>
        private void InitTempRule()
        {
            // Descriptions are translated against the form their expression runs on: Condition and
            // Formula against the target form, the rest against the source form. This matches the
            // form field BeforeF7Select passes to the expression dialog. Because a form id is
            // passed, the BillType argument does not change which form loads here.
            BusinessInfo targetBusinessInfo = string.IsNullOrWhiteSpace(_metadata.TargetFormId) ? null : LoadBusinessInfo(_metadata.TargetFormId, BillType.SourceForm);
            BusinessInfo sourceBusinessInfo = string.IsNullOrWhiteSpace(_metadata.SourceFormId) ? null : LoadBusinessInfo(_metadata.SourceFormId, BillType.SourceForm);
            ExpTransContext targetFormExpTransCtx = targetBusinessInfo == null ? null : new ExpTransContext(targetBusinessInfo);
            ExpTransContext sourceFormExpTransCtx = sourceBusinessInfo == null ? null : new ExpTransContext(sourceBusinessInfo);

            // The temporary element holds the editable expression state for the whole session. The
            // dialogs read and write it, and GetRule copies it into _metadata.Rule only at save
            // time.
            _tmpMetadata = new WriteBackRuleMetadata();
            _tmpMetadata.Rule = new WriteBackRuleElement();
            WriteBackRuleElement ruleElement = _metadata.Rule;
            WriteBackRuleElement tmpRuleElement = _tmpMetadata.Rule;

            tmpRuleElement.Condition = ruleElement.Condition;
            // Each pair copies the expression text unchanged. Its description is built by
            // ExpTransHelper.TranslateFormula from the stored expression and description, with a
            // null context when that form is not set.
            tmpRuleElement.ConditionDesc = ExpTransHelper.TranslateFormula(Context, targetFormExpTransCtx, ruleElement.Condition, ruleElement.ConditionDesc);
            tmpRuleElement.Formula = ruleElement.Formula;
            tmpRuleElement.FormulaDesc = ExpTransHelper.TranslateFormula(Context, targetFormExpTransCtx, ruleElement.Formula, ruleElement.FormulaDesc);

            tmpRuleElement.SourceCommitFieldKey = ruleElement.SourceCommitFieldKey;
            tmpRuleElement.SourceCommitFieldName = ExpTransHelper.TranslateFormula(Context, sourceFormExpTransCtx, ruleElement.SourceCommitFieldKey, ruleElement.SourceCommitFieldName);
            tmpRuleElement.MaxDistributeFormula = ruleElement.MaxDistributeFormula;
            tmpRuleElement.MaxDistributeFormulaDesc = ExpTransHelper.TranslateFormula(Context, sourceFormExpTransCtx, ruleElement.MaxDistributeFormula, ruleElement.MaxDistributeFormulaDesc);

            tmpRuleElement.CloseCheckFormula = ruleElement.CloseCheckFormula;
            tmpRuleElement.CloseCheckFormulaDesc = ExpTransHelper.TranslateFormula(Context, sourceFormExpTransCtx, ruleElement.CloseCheckFormula, ruleElement.CloseCheckFormulaDesc);

            tmpRuleElement.ExcessCheckFormula = ruleElement.ExcessCheckFormula;
            tmpRuleElement.ExcessCheckFormulaDesc = ExpTransHelper.TranslateFormula(Context, sourceFormExpTransCtx, ruleElement.ExcessCheckFormula, ruleElement.ExcessCheckFormulaDesc);

            tmpRuleElement.ExcessSelectFormula = ruleElement.ExcessSelectFormula;
            tmpRuleElement.ExcessSelectFormulaDesc = ExpTransHelper.TranslateFormula(Context, sourceFormExpTransCtx, ruleElement.ExcessSelectFormula, ruleElement.ExcessSelectFormulaDesc);
        }

        /// <summary>
        /// 绑定反写规则到控件上
        /// </summary>
        private void BindRule()
        {
            // Plain settings come from _metadata.Rule. Expression fields show the description text
            // held by the temporary element, because the model keeps only display text for them.
            WriteBackRuleElement ruleElement = _metadata.Rule;
            WriteBackRuleElement tmpRuleElement = _tmpMetadata.Rule;

            Model.SetValue("FId", _metadata.Id);
            Model.SetValue("FKey", _metadata.Id);    // 默认值：反写规则ID
            Model.SetValue("FName", _metadata.Name);
            // Description is written only when it has text; otherwise the field keeps its own
            // default.
            if (_metadata.Description != null && !string.IsNullOrWhiteSpace((string)_metadata.Description))
            {
                Model.SetValue("FDescription", _metadata.Description);
            }

            Model.SetValue("FTargetFormId", _metadata.TargetFormId);
            Model.SetValue("FSourceFormId", _metadata.SourceFormId);
            Model.SetValue("FAutoFitFreeFlow", ruleElement.AutoFitFreeFlow);
            Model.SetValue("FAutoFitAllFlows", ruleElement.AutoFitAllFlows);

            Model.SetValue("FCondition", tmpRuleElement.ConditionDesc.ToString());
            // GetOpNumberWithDefault supplies the operation when the rule stores none.
            Model.SetValue("FOperationNumber", ruleElement.GetOpNumberWithDefault());
            Model.SetValue("FWriteBackType", ruleElement.WriteBackType);
            Model.SetValue("FSourceCommitFieldKey", tmpRuleElement.SourceCommitFieldName.ToString());
            Model.SetValue("FFormula", tmpRuleElement.FormulaDesc.ToString());
            Model.SetValue("FDistributeType", ruleElement.DistributeType);
            Model.SetValue("FMaxDistributeFormula", tmpRuleElement.MaxDistributeFormulaDesc.ToString());
            // The fallback value and the two branch excess types are written as enum names, which
            // are the item values their combos were given in OnInitialize.
            Model.SetValue("FWriteBackFallbackValue", ruleElement.WriteBackFallbackValue.ToString());
            Model.SetValue("FCloseCheckFormula", tmpRuleElement.CloseCheckFormulaDesc.ToString());
            // The close-field key and status combos may not yet hold items for these values.
            // SetCloseFieldList and SetCloseFieldStatus refill them afterwards and write the saved
            // values again.
            Model.SetValue("FEntityCloseFieldKey", ruleElement.EntityCloseFieldKey);
            Model.SetValue("FEntityCloseFieldSuccesStatus", ruleElement.EntityCloseFieldSuccesStatus);
            Model.SetValue("FEntityCloseFieldFailStatus", ruleElement.EntityCloseFieldFailStatus);

            Model.SetValue("FBillClosePolicy", ruleElement.BillClosePolicy);
            Model.SetValue("FBillCloseFieldKey", ruleElement.BillCloseFieldKey);
            Model.SetValue("FBillCloseFieldSuccesStatus", ruleElement.BillCloseFieldSuccesStatus);
            Model.SetValue("FBillCloseFieldFailStatus", ruleElement.BillCloseFieldFailStatus);

            Model.SetValue("FExcessCheckFormula", tmpRuleElement.ExcessCheckFormulaDesc.ToString());
            Model.SetValue("FExcessCheckMessage", ruleElement.ExcessCheckMessage);
            Model.SetValue("FExcessCheckType", ruleElement.ExcessCheckType);
            Model.SetValue("FExcessSelectFormula", tmpRuleElement.ExcessSelectFormulaDesc.ToString());
            Model.SetValue("FExcessSelectTrue", ruleElement.ExcessSelectTrue.ToString());
            Model.SetValue("FExcessSelectFalse", ruleElement.ExcessSelectFalse.ToString());

            //刷新设计文本
            SetWriteBackDesc();
            SetCloseCheckDesc();
            SetExcessCheckDesc();
        }

        /// <summary>
        /// 保存设计
        /// </summary>
        /// <returns></returns>
        private bool SaveDesigner()
        {
            // 绑定主表的数据到对象
            GetRule();

            // GetRule has already copied the form into _metadata, so a failed check leaves the
            // metadata holding the edited values. The user corrects the focused field and saves
            // again.
            if (!SaveValidate())
            {
                return false;
            }

            OperateOption op = OperateOption.Create();
            op.SetVariableValue("EditType", "8");
            MetaDataServiceHelper.Save(Context, _metadata, op);

            string operateName = string.Empty;
            string log = ResManager.LoadKDString("保存", "002546030019411");
            // A blank OldId means this is the first save of the rule. The log then says it was
            // created and whether it was enabled (status "A") or not.
            if (string.IsNullOrWhiteSpace(_metadata.OldId))
            {
                operateName = string.Format(ResManager.LoadKDString("反写规则“{0}”创建成功，", "002546000005642"), _metadata.Name);
                if (_metadata.ForbidStatus == "A")
                {
                    operateName += ResManager.LoadKDString("并且已启用", "002546000005643");
                }
                else
                {
                    operateName += ResManager.LoadKDString("但未启用", "002546000005644");
                }
            }
            else
            {
                operateName = string.Format(ResManager.LoadKDString("反写规则“{0}”保存成功", "002546030019414"), _metadata.Name);
            }
            WriteLog(log, operateName);
            // Marks the metadata as saved, so another save in the same session logs as an update.
            _metadata.OldId = _metadata.Id;
            return true;
        }

        /// <summary>
        /// 保存时检查数据（如果有必填字段，也可以在此检查）
        /// </summary>
        /// <returns></returns>
        private bool SaveValidate()
        {   //行号、行状态两个字段不可以设置为相同
            // Both pairs compare only when the closed value is filled. For example, closed "B"
            // with open "B" fails, while two blank values pass.
            if (!string.IsNullOrWhiteSpace(_metadata.Rule.EntityCloseFieldSuccesStatus) && _metadata.Rule.EntityCloseFieldSuccesStatus == _metadata.Rule.EntityCloseFieldFailStatus)
            {
                View.ShowErrMessage(
                    ResManager.LoadKDString("“行关闭状态值”与“行未关闭状态值”不能相同。", "002546030019417"),
                    "", MessageBoxType.Notice);
                View.GetControl("FEntityCloseFieldFailStatus").SetFocus();
                return false;
            }
            if (!string.IsNullOrWhiteSpace(_metadata.Rule.BillCloseFieldSuccesStatus) && _metadata.Rule.BillCloseFieldSuccesStatus == _metadata.Rule.BillCloseFieldFailStatus)
            {
                View.ShowErrMessage(
                    ResManager.LoadKDString("“关闭状态值”与“未关闭状态值”不能相同。", "002546030019420"),
                    "", MessageBoxType.Notice);
                View.GetControl("FBillCloseFieldFailStatus").SetFocus();
                return false;
            }
            // The excess checks apply to every type except the one that allows excess. The
            // condition-based type also needs its selection formula.
            if (_metadata.Rule.ExcessCheckType != ExcessCheckType.GiveWarningWhilePushAgain)
            {
                if (string.IsNullOrWhiteSpace(_metadata.Rule.ExcessCheckFormula))
                {
                    View.ShowErrMessage(
                        ResManager.LoadKDString("超额检查公式不能为空。", "002546030019423"),
                        "", MessageBoxType.Notice);
                    View.GetControl("FExcessCheckFormula").SetFocus();
                    return false;
                }

                if (string.IsNullOrWhiteSpace((string)_metadata.Rule.ExcessCheckMessage))
                {
                    View.ShowErrMessage(
                      ResManager.LoadKDString("超额提示信息。", "002546030019426"),
                      "", MessageBoxType.Notice);
                    View.GetControl("FExcessCheckMessage").SetFocus();
                    return false;
                }

                if (_metadata.Rule.ExcessCheckType == ExcessCheckType.SelectCheckTypeByCondition && string.IsNullOrWhiteSpace(_metadata.Rule.ExcessSelectFormula))
                {
                    View.ShowErrMessage(
                      ResManager.LoadKDString("级别选择公式不能为空", "002546030026805"),
                      "", MessageBoxType.Notice);
                    View.GetControl("FExcessSelectFormula").SetFocus();
                    return false;
                }
            }
            // Formula and source field are required for every rule. The messages take their field
            // captions from the form's metadata.
            if (string.IsNullOrWhiteSpace(_metadata.Rule.Formula))
            {
                View.ShowErrMessage(
                    string.Format(ResManager.LoadKDString("{0}不能为空。", "002546030019429"), View.BillBusinessInfo.GetField("FFormula").Name.ToString()),
                    "", MessageBoxType.Notice);
                View.GetControl("FFormula").SetFocus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(_metadata.Rule.SourceCommitFieldKey))
            {
                View.ShowErrMessage(
                    string.Format(ResManager.LoadKDString("{0}不能为空。", "002546030019429"), View.BillBusinessInfo.GetField("FSourceCommitFieldKey").Name.ToString()),
                    "", MessageBoxType.Notice);
                View.GetControl("FSourceCommitFieldKey").SetFocus();
                return false;
            }

            // StartCheck comes last, so the link-set check on the target form runs only after
            // every field check has passed.
            if (!this.StartCheck())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 启用时的检查
        /// </summary>
        /// <returns></returns>
        private bool StartCheck()
        {
            // Only rules saved as enabled (status "A", from a ticked FForbidStatus) must have a
            // usable link set on the target form; disabled rules pass.
            bool isValid = true;
            if (_metadata.Rule.ForbidStatus == "A")
            {
                isValid = (isValid && this.CheckLinkSet());
            }
            return isValid;
        }

        /// <summary>
        /// 检查下游单据的单据关联配置是否存在
        /// </summary>
        /// <returns></returns>
        private bool CheckLinkSet()
        {
            // Reads the target form from FTargetFormId in the model. With no target form, the
            // check fails without showing a message.
            BusinessInfo targetFormBusinessInfo = LoadBusinessInfo("", BillType.TargetForm);
            if (targetFormBusinessInfo == null)
            {
                return false;
            }
            LinkTableSet linkTableSet = targetFormBusinessInfo.GetForm().LinkSet;
            // This default message names the target form. It is replaced when the formula check
            // below fails.
            string message = ResManager.LoadKDString("下游单据{0}的单据关联配置未设定，无法支持联查、反写", "002546030026778", SubSystemType.BOS, new object[]
            {
                targetFormBusinessInfo.GetForm().Name.ToString()
            });
            bool hasError = false;
            if (linkTableSet == null)
            {
                hasError = true;
            }
            else if (linkTableSet.LinkEntitys == null || linkTableSet.LinkEntitys.Count == 0)
            {
                hasError = true;
            }
            else
            {
                // Only the first link entity is inspected. Both its parent entity key and its
                // table name must be set.
                LinkEntity linkEntity = linkTableSet.LinkEntitys[0];
                if (string.IsNullOrWhiteSpace(linkEntity.ParentEntityKey) || string.IsNullOrWhiteSpace(linkEntity.TableName))
                {
                    hasError = true;
                }
                else
                {
                    // Each formula variable that is a field of the target form must sit in the
                    // header, a sub-header, or the entity named by ParentEntityKey (compared
                    // case-insensitively). Variables that are not target-form fields are not
                    // checked, and the first offending field stops the loop.
                    string[] exprVariables = CalcExprParser.GetExprVariables(_metadata.Rule.Formula);
                    Field field;
                    foreach (string key in exprVariables)
                    {
                        field = targetFormBusinessInfo.GetField(key);
                        if (field != null && !(field.Entity is HeadEntity) && !(field.Entity is SubHeadEntity) && !field.EntityKey.EqualsIgnoreCase(linkEntity.ParentEntityKey))
                        {
                            message = ResManager.LoadKDString("反写值计算公式所用的字段，必须是单据头及关联主单据体中的字段。", "002546030026779", SubSystemType.BOS, new object[0]);
                            hasError = true;
                            break;
                        }
                    }
                }
            }
            if (hasError)
            {
                this.View.ShowErrMessage(message, "", MessageBoxType.Notice);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取规则数据
        /// </summary>
        private void GetRule()
        {   //从主表数据对象中获取，然后在放置到规则元数据对象中
            // Model values flow into _metadata here, the reverse of BindRule. Expression texts
            // come from the temporary element, and only the current locale's description is
            // replaced with the text shown in the field.
            WriteBackRuleElement ruleElement = _metadata.Rule;
            _metadata.Id = Model.GetValue("FKey").ToString();
            _metadata.Rule.Id = _metadata.Id;    // 根元素ID，与WriteBackRuleMetadata的Id必须保持一致
            _metadata.Name = Model.GetValue("FName") as LocaleValue;
            _metadata.Description = Model.GetValue("FDescription") as LocaleValue;

            // The base-data field's id property gives the form id string directly rather than the
            // referenced object. A blank id is stored as an empty string.
            string targetFormId = ((BaseDataField)Model.BillBusinessInfo.GetField("FTargetFormId")).RefIDDynamicProperty.GetValue(Model.DataObject) as string;
            if (string.IsNullOrWhiteSpace(targetFormId))
            {
                ruleElement.TargetFormId = string.Empty;
            }
            else
            {
                ruleElement.TargetFormId = targetFormId;
            }

            string sourceFormId = ((BaseDataField)Model.BillBusinessInfo.GetField("FSourceFormId")).RefIDDynamicProperty.GetValue(Model.DataObject) as string;
            if (string.IsNullOrWhiteSpace(sourceFormId))
            {
                ruleElement.SourceFormId = string.Empty;
            }
            else
            {
                ruleElement.SourceFormId = sourceFormId;
            }

            ruleElement.AutoFitFreeFlow = Convert.ToBoolean(Model.GetValue("FAutoFitFreeFlow"));
            ruleElement.AutoFitAllFlows = Convert.ToBoolean(Model.GetValue("FAutoFitAllFlows"));

            // A ticked FForbidStatus maps to "A" and an unticked one to "Z". The value is also
            // copied to the metadata, where ValidateStatus and SaveDesigner read it.
            ruleElement.ForbidStatus = Convert.ToBoolean(Model.GetValue("FForbidStatus")) ? "A" : "Z";
            _metadata.ForbidStatus = ruleElement.ForbidStatus;
            ruleElement.Condition = _tmpMetadata.Rule.Condition;
            ruleElement.ConditionDesc = _tmpMetadata.Rule.ConditionDesc;
            // Only the current user's locale entry is overwritten. Descriptions in other locales
            // keep whatever the expression dialog or InitTempRule put there.
            ruleElement.ConditionDesc[Context.UserLocale.LCID] = Convert.ToString(Model.GetValue("FCondition"));

            ruleElement.OperationNumber = Model.GetValue("FOperationNumber") as string;

            // Throughout this method, blank combos fall back to defaults: Add, TopDown,
            // NotProcess, AllRowsClosed, Forbid, and the allow-excess type for both branch types.
            // Parsing ignores case and expects enum names.
            if (string.IsNullOrWhiteSpace(Model.GetValue("FWriteBackType") as string))
            {
                ruleElement.WriteBackType = WriteBackType.Add;
            }
            else
            {
                ruleElement.WriteBackType = (WriteBackType)Enum.Parse(typeof(WriteBackType), Model.GetValue("FWriteBackType") as string, true);
            }

            ruleElement.SourceCommitFieldKey = _tmpMetadata.Rule.SourceCommitFieldKey;
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(ruleElement.SourceCommitFieldKey))
            {
                // 会出现前面的框设置输入框的默认值，但是input框显示的是原生值的情况，此时FSourceCommitFieldKey和input框的值是不一致的，且会将空格在后台保存
                // 将末尾空格删掉
                ruleElement.SourceCommitFieldKey = ruleElement.SourceCommitFieldKey.Trim();
            }
            ruleElement.SourceCommitFieldName = _tmpMetadata.Rule.SourceCommitFieldName;
            ruleElement.SourceCommitFieldName[Context.UserLocale.LCID] = Convert.ToString(Model.GetValue("FSourceCommitFieldKey"));
            ruleElement.Formula = _tmpMetadata.Rule.Formula;
            ruleElement.FormulaDesc = _tmpMetadata.Rule.FormulaDesc;
            ruleElement.FormulaDesc[Context.UserLocale.LCID] = Convert.ToString(Model.GetValue("FFormula"));
            if (string.IsNullOrWhiteSpace(Model.GetValue("FDistributeType") as string))
            {
                ruleElement.DistributeType = DistributeType.TopDown;
            }
            else
            {
                ruleElement.DistributeType = (DistributeType)Enum.Parse(typeof(DistributeType), Model.GetValue("FDistributeType") as string, true);
            }

            ruleElement.MaxDistributeFormula = _tmpMetadata.Rule.MaxDistributeFormula;
            ruleElement.MaxDistributeFormulaDesc = _tmpMetadata.Rule.MaxDistributeFormulaDesc;
            ruleElement.MaxDistributeFormulaDesc[Context.UserLocale.LCID] = Convert.ToString(Model.GetValue("FMaxDistributeFormula"));

            string writeBackFallbackValue = Convert.ToString(Model.GetValue("FWriteBackFallbackValue"));
            if (string.IsNullOrWhiteSpace(writeBackFallbackValue))
            {
                ruleElement.WriteBackFallbackValue = EWriteBackFallbackValue.NotProcess;
            }
            else
            {
                ruleElement.WriteBackFallbackValue = (EWriteBackFallbackValue)Enum.Parse(typeof(EWriteBackFallbackValue), writeBackFallbackValue, true);
            }

            ruleElement.CloseCheckFormula = _tmpMetadata.Rule.CloseCheckFormula;
            ruleElement.CloseCheckFormulaDesc = _tmpMetadata.Rule.CloseCheckFormulaDesc;
            ruleElement.CloseCheckFormulaDesc[Context.UserLocale.LCID] = Convert.ToString(Model.GetValue("FCloseCheckFormula"));
            // Close-field keys and status values are stored as the raw strings of their combos.
            // Blank selections give empty or null strings, which SaveValidate treats as unset.
            ruleElement.EntityCloseFieldKey = Model.GetValue("FEntityCloseFieldKey") as string;
            ruleElement.EntityCloseFieldSuccesStatus = Model.GetValue("FEntityCloseFieldSuccesStatus") as string;
            ruleElement.EntityCloseFieldFailStatus = Model.GetValue("FEntityCloseFieldFailStatus") as string;

            string billClosePolicy = Convert.ToString(Model.GetValue("FBillClosePolicy"));
            if (string.IsNullOrWhiteSpace(billClosePolicy))
            {
                ruleElement.BillClosePolicy = BillClosePolicy.AllRowsClosed;
            }
            else
            {
                ruleElement.BillClosePolicy = (BillClosePolicy)Enum.Parse(typeof(BillClosePolicy), billClosePolicy, true);
            }

            ruleElement.BillCloseFieldKey = Model.GetValue("FBillCloseFieldKey") as string;
            ruleElement.BillCloseFieldSuccesStatus = Model.GetValue("FBillCloseFieldSuccesStatus") as string;
            ruleElement.BillCloseFieldFailStatus = (string)Model.GetValue("FBillCloseFieldFailStatus");

            ruleElement.ExcessCheckFormula = _tmpMetadata.Rule.ExcessCheckFormula;
            ruleElement.ExcessCheckFormulaDesc = _tmpMetadata.Rule.ExcessCheckFormulaDesc;
            ruleElement.ExcessCheckFormulaDesc[Context.UserLocale.LCID] = Convert.ToString(Model.GetValue("FExcessCheckFormula"));
            // The whole LocaleValue from the message field is stored, not just the current
            // locale's text.
            ruleElement.ExcessCheckMessage = Model.GetValue("FExcessCheckMessage") as LocaleValue;
            if (string.IsNullOrWhiteSpace(Model.GetValue("FExcessCheckType") as string))
            {
                ruleElement.ExcessCheckType = ExcessCheckType.Forbid;
            }
            else
            {
                ruleElement.ExcessCheckType = (ExcessCheckType)Enum.Parse(typeof(ExcessCheckType), Model.GetValue("FExcessCheckType") as string, true);
            }

            ruleElement.ExcessSelectFormula = _tmpMetadata.Rule.ExcessSelectFormula;
            ruleElement.ExcessSelectFormulaDesc = _tmpMetadata.Rule.ExcessSelectFormulaDesc;
            ruleElement.ExcessSelectFormulaDesc[Context.UserLocale.LCID] = Convert.ToString(Model.GetValue("FExcessSelectFormula"));
            string excessSelectTrue = Convert.ToString(Model.GetValue("FExcessSelectTrue"));
            if (string.IsNullOrWhiteSpace(excessSelectTrue))
            {
                ruleElement.ExcessSelectTrue = ExcessCheckType.GiveWarningWhilePushAgain;
            }
            else
            {
                ruleElement.ExcessSelectTrue = (ExcessCheckType)Enum.Parse(typeof(ExcessCheckType), excessSelectTrue, true);
            }

            string excessSelectFalse = Convert.ToString(Model.GetValue("FExcessSelectFalse"));
            if (string.IsNullOrWhiteSpace(excessSelectFalse))
            {
                ruleElement.ExcessSelectFalse = ExcessCheckType.GiveWarningWhilePushAgain;
            }
            else
            {
                ruleElement.ExcessSelectFalse = (ExcessCheckType)Enum.Parse(typeof(ExcessCheckType), excessSelectFalse, true);
            }
        }

        /// <summary>
        /// 绑定枚举列表
        /// </summary>
        /// <param name="localeId"></param>
        private void BindOperationNumberEnumList(int localeId)
        {
            // Item values are the operation names, and _dctOperation maps the same names to
            // captions for ReadEnumItemCaption. The default is Save.
            var items = new List<EnumItem>();
            items.Add(new EnumItem { Seq = 0, Value = "Save", Caption = new LocaleValue(ResManager.LoadKDString("保存", "002546030019411"), localeId) });
            items.Add(new EnumItem { Seq = 1, Value = "Audit", Caption = new LocaleValue(ResManager.LoadKDString("审核", "002546030019432"), localeId) });
            _dctOperation.Add("Save", ResManager.LoadKDString("保存", "002546030019411"));
            _dctOperation.Add("Audit", ResManager.LoadKDString("审核", "002546030019432"));
            View.GetControl<ComboFieldEditor>("FOperationNumber").SetComboItems(items);
            Model.SetValue("FOperationNumber", "Save");
        }

        /// <summary>
        /// 绑定枚举列表
        /// </summary>
        /// <param name="localeId"></param>
        private void BindDistributeTypeEnumList(int localeId)
        {
            // Values match the DistributeType names that GetRule parses. _dctDistributeType
            // supplies the captions used in the write-back description.
            var items = new List<EnumItem>();
            items.Add(new EnumItem { Seq = 0, Value = "TopDown", Caption = new LocaleValue(ResManager.LoadKDString("自上而下", "002546030019435"), localeId) });
            items.Add(new EnumItem { Seq = 1, Value = "Weight", Caption = new LocaleValue(ResManager.LoadKDString("按权重", "002546030019438"), localeId) });
            _dctDistributeType.Add("TopDown", ResManager.LoadKDString("自上而下", "002546030019435"));
            _dctDistributeType.Add("Weight", ResManager.LoadKDString("按权重", "002546030019438"));
            View.GetControl<ComboFieldEditor>("FDistributeType").SetComboItems(items);
            Model.SetValue("FDistributeType", 0);
        }

        /// <summary>
        /// 绑定枚举列表
        /// </summary>
        /// <param name="localeId"></param>
        private void BindWriteBackTypeEnumList(int localeId)
        {
            // Values match the WriteBackType names parsed by GetRule and GetWriteBackType. Only
            // Cover shows the fallback-value controls.
            var items = new List<EnumItem>();
            items.Add(new EnumItem { Seq = 0, Value = "Add", Caption = new LocaleValue(ResManager.LoadKDString("累加", "002546030019441"), localeId) });
            items.Add(new EnumItem { Seq = 1, Value = "Lessen", Caption = new LocaleValue(ResManager.LoadKDString("扣减", "002546030019444"), localeId) });
            items.Add(new EnumItem { Seq = 2, Value = "Cover", Caption = new LocaleValue(ResManager.LoadKDString("覆盖", "002546030019447"), localeId) });
            _dctWriteBackType.Add("Add", ResManager.LoadKDString("累加", "002546030019441"));
            _dctWriteBackType.Add("Lessen", ResManager.LoadKDString("扣减", "002546030019444"));
            _dctWriteBackType.Add("Cover", ResManager.LoadKDString("覆盖", "002546030019447"));
            View.GetControl<ComboFieldEditor>("FWriteBackType").SetComboItems(items);
            Model.SetValue("FWriteBackType", 0);
        }

        /// <summary>
        /// 绑定流程设置关闭标志
        /// </summary>
        /// <param name="localeId"></param>
        private void BindBillClosePolicyEnumList(int localeId)
        {
            var items = new List<EnumItem>();
            string allRowsClosed = ResManager.LoadKDString("全部分录均关闭后，关闭整单", "002546030024329");
            string oneRowClosed = ResManager.LoadKDString("任一分录关闭后，即关闭整单", "002546030024330");
            items.Add(new EnumItem { Seq = 0, Value = "AllRowsClosed", Caption = new LocaleValue(allRowsClosed, localeId) });
            items.Add(new EnumItem { Seq = 1, Value = "OneRowClosed", Caption = new LocaleValue(oneRowClosed, localeId) });
            // The combo is filled and defaulted to AllRowsClosed only when the form defines
            // FBillClosePolicy.
            if (View.BillBusinessInfo.GetField("FBillClosePolicy") != null)
            {
                View.GetControl<ComboFieldEditor>("FBillClosePolicy").SetComboItems(items);
                Model.SetValue("FBillClosePolicy", "AllRowsClosed");
            }
        }

        /// <summary>
        /// 绑定枚举列表
        /// </summary>
        /// <param name="localeId"></param>
        private void BindExcessCheckTypeEnumList(int localeId)
        {
            // All four excess types are offered and mapped to captions. SetExcessCheckDesc reads
            // _dctExcessCheckType to name the types chosen for the true and false branches.
            var items = new List<EnumItem>();
            string forbid = ResManager.LoadKDString("禁止超额", "002546030019450");
            string warning = ResManager.LoadKDString("允许超额一次", "002546030019453");
            string GiveWarningWhilePushAgain = ResManager.LoadKDString("允许超额", "002546030019456");
            string SelectCheckTypeByCondition = ResManager.LoadKDString("根据上游单据条件选择级别", "002546030026806");

            items.Add(new EnumItem { Seq = 0, Value = ExcessCheckType.Forbid.ToString(), Caption = new LocaleValue(forbid, localeId) });
            items.Add(new EnumItem { Seq = 1, Value = ExcessCheckType.Warning.ToString(), Caption = new LocaleValue(warning, localeId) });
            items.Add(new EnumItem { Seq = 2, Value = ExcessCheckType.GiveWarningWhilePushAgain.ToString(), Caption = new LocaleValue(GiveWarningWhilePushAgain, localeId) });
            items.Add(new EnumItem { Seq = 3, Value = ExcessCheckType.SelectCheckTypeByCondition.ToString(), Caption = new LocaleValue(SelectCheckTypeByCondition, localeId) });

            _dctExcessCheckType.Add(ExcessCheckType.Forbid.ToString(), forbid);
            _dctExcessCheckType.Add(ExcessCheckType.Warning.ToString(), warning);
            _dctExcessCheckType.Add(ExcessCheckType.GiveWarningWhilePushAgain.ToString(), GiveWarningWhilePushAgain);
            _dctExcessCheckType.Add(ExcessCheckType.SelectCheckTypeByCondition.ToString(), SelectCheckTypeByCondition);
            View.GetControl<ComboFieldEditor>("FExcessCheckType").SetComboItems(items);
            Model.SetValue("FExcessCheckType", 0);
        }

        /// <summary>
        /// 绑定枚举列表
        /// </summary>
        /// <param name="localeId"></param>
        private void BindExcessTypeSelectEnumList(int localeId)
        {
            // The true and false combos share one list of three types. The condition-based type is
            // left out, so a branch cannot select another conditional check.
            var items = new List<EnumItem>();
            string forbid = ResManager.LoadKDString("禁止超额", "002546030019450");
            string warning = ResManager.LoadKDString("允许超额一次", "002546030019453");
            string GiveWarningWhilePushAgain = ResManager.LoadKDString("允许超额", "002546030019456");

            items.Add(new EnumItem { Seq = 0, Value = ExcessCheckType.Forbid.ToString(), Caption = new LocaleValue(forbid, localeId) });
            items.Add(new EnumItem { Seq = 1, Value = ExcessCheckType.Warning.ToString(), Caption = new LocaleValue(warning, localeId) });
            items.Add(new EnumItem { Seq = 2, Value = ExcessCheckType.GiveWarningWhilePushAgain.ToString(), Caption = new LocaleValue(GiveWarningWhilePushAgain, localeId) });
            View.GetControl<ComboFieldEditor>("FExcessSelectTrue").SetComboItems(items);
            Model.SetValue("FExcessSelectTrue", 0);
            View.GetControl<ComboFieldEditor>("FExcessSelectFalse").SetComboItems(items);
            Model.SetValue("FExcessSelectFalse", 0);
        }

        /// <summary>
        /// 绑定枚举列表
        /// </summary>
        /// <param name="localeId"></param>
        private void BindFWriteBackFallbackValueEnumList(int localeId)
        {
            // Unlike the other binders, this one sets no default value. BindRule writes the rule's
            // fallback value, and GetRule reads a blank one as NotProcess.
            var items = new List<EnumItem>();
            string notProcess = ResManager.LoadKDString("不处理", "002546000005357");
            string clear = ResManager.LoadKDString("清空", "002546000005358");
            string fieldDefaultValue = ResManager.LoadKDString("字段缺省值", "002546000005359");

            items.Add(new EnumItem { Seq = 0, Value = EWriteBackFallbackValue.NotProcess.ToString(), Caption = new LocaleValue(notProcess, localeId) });
            items.Add(new EnumItem { Seq = 1, Value = EWriteBackFallbackValue.Clear.ToString(), Caption = new LocaleValue(clear, localeId) });
            items.Add(new EnumItem { Seq = 2, Value = EWriteBackFallbackValue.FieldDefaultValue.ToString(), Caption = new LocaleValue(fieldDefaultValue, localeId) });

            _dctWriteBackValueType.Add(EWriteBackFallbackValue.NotProcess.ToString(), notProcess);
            _dctWriteBackValueType.Add(EWriteBackFallbackValue.Clear.ToString(), clear);
            _dctWriteBackValueType.Add(EWriteBackFallbackValue.FieldDefaultValue.ToString(), fieldDefaultValue);
            ComboFieldEditor control = View.GetControl<ComboFieldEditor>("FWriteBackFallbackValue");
            control.SetComboItems(items);
        }

        #region 表达式编辑器

        /// <summary>
        /// 编辑控件弹出选择窗口前事件（弹出表达式编辑器）
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            // Each listed expression field cancels the normal selection and opens the expression
            // dialog instead. FCondition and FFormula use the target form and the others use the
            // source form; the source field picker offers only the variable tree. Other fields
            // keep the default behaviour.
            switch (e.FieldKey)
            {
                case "FCondition":
                    e.Cancel = true;
                    ShowExpressionForm(ExpressionKey.Condition, e.FieldKey, "FTargetFormId", ExpType.Formula);
                    break;

                case "FSourceCommitFieldKey":
                    e.Cancel = true;
                    ShowExpressionForm(ExpressionKey.SourceCommitField, e.FieldKey, "FSourceFormId", ExpType.OnlyVariableTree);
                    break;

                case "FFormula":
                    e.Cancel = true;
                    ShowExpressionForm(ExpressionKey.Formula, e.FieldKey, "FTargetFormId", ExpType.Expression);
                    break;

                case "FMaxDistributeFormula":
                    e.Cancel = true;
                    ShowExpressionForm(ExpressionKey.MaxDistributeFormula, e.FieldKey, "FSourceFormId", ExpType.Expression);
                    break;

                case "FCloseCheckFormula":
                    e.Cancel = true;
                    ShowExpressionForm(ExpressionKey.CloseCheckFormula, e.FieldKey, "FSourceFormId", ExpType.Formula);
                    break;

                case "FExcessCheckFormula":
                    e.Cancel = true;
                    ShowExpressionForm(ExpressionKey.ExcessCheckFormula, e.FieldKey, "FSourceFormId", ExpType.Formula);
                    break;

                case "FExcessSelectFormula":
                    e.Cancel = true;
                    ShowExpressionForm(ExpressionKey.ExcessSelectFormula, e.FieldKey, "FSourceFormId", ExpType.Formula);
                    break;

                default:
                    return;
            }
        }

        /// <summary>
        /// 显示表达式设计器
        /// </summary>
        /// <param name="expKey"></param>
        /// <param name="fieldKey"></param>
        /// <param name="formIdField"></param>
        /// <param name="expType"></param>
        private void ShowExpressionForm(ExpressionKey expKey, string fieldKey, string formIdField, ExpType expType)
        {
            // The chosen form must be set first. Otherwise a message names the unset upstream or
            // downstream form and no dialog opens.
            DynamicObject formIdObj = (DynamicObject)Model.GetValue(formIdField);
            if (formIdObj == null)
            {
                if (formIdField.Equals("FSourceFormId"))
                {
                    View.ShowMessage(ResManager.LoadKDString("请先选择上游单据。", "002546030019459"), MessageBoxType.Notice);
                }
                else
                {
                    View.ShowMessage(ResManager.LoadKDString("请先选择下游单据。", "002546030019462"), MessageBoxType.Notice);
                }

                return;
            }

            string expressionFormId = formIdObj["Id"].ToString();
            // The dialog receives a config built from the temporary element, including whether it
            // opens locked.
            ExpressionConfig expConfig = BuildExpressConfig(expKey, fieldKey);

            PlugInHelper.ShowExpressionForm(
                View,
                expressionFormId,
                expConfig,
                expType,
                (result) =>
                {
                    // The callback acts only on an ExpressionConfig result, so closing the dialog
                    // without one leaves both the temporary element and the field unchanged.
                    // Writing the field fires DataChanged, which refreshes the description texts.
                    if (result.ReturnData != null && result.ReturnData is ExpressionConfig)
                    {
                        var returnData = result.ReturnData as ExpressionConfig;
                        var displayText = SaveExpressConfig(expKey, returnData);

                        Model.SetValue(fieldKey, displayText);
                    }
                });
        }

        /// <summary>
        /// 构造表达式配置对象
        /// </summary>
        /// <param name="expKey"></param>
        /// <param name="fieldKey"></param>
        /// <returns></returns>
        private ExpressionConfig BuildExpressConfig(ExpressionKey expKey, string fieldKey)
        {
            string expression = "";
            LocaleValue expressionDesc = null;
            WriteBackRuleElement ruleElement = _tmpMetadata.Rule;
            // The text currently shown in the field is read before the switch. It replaces the
            // current-locale description passed to the dialog, and a blank field becomes an empty
            // entry.
            string newDisplayText = View.Model.GetValue(fieldKey) as string;
            bool isLocked = GetFormulaFieldLockStatus(fieldKey);

            // Each of the seven ExpressionKey members has a case, so expressionDesc is set before
            // its locale indexer is written below.
            switch (expKey)
            {
                case ExpressionKey.Condition:
                    expression = ruleElement.Condition;
                    expressionDesc = ruleElement.ConditionDesc;
                    break;

                case ExpressionKey.Formula:
                    expression = ruleElement.Formula;
                    expressionDesc = ruleElement.FormulaDesc;
                    break;

                case ExpressionKey.SourceCommitField:
                    expression = ruleElement.SourceCommitFieldKey;
                    expressionDesc = ruleElement.SourceCommitFieldName;
                    break;

                case ExpressionKey.MaxDistributeFormula:
                    expression = ruleElement.MaxDistributeFormula;
                    expressionDesc = ruleElement.MaxDistributeFormulaDesc;
                    break;

                case ExpressionKey.CloseCheckFormula:
                    expression = ruleElement.CloseCheckFormula;
                    expressionDesc = ruleElement.CloseCheckFormulaDesc;
                    break;

                case ExpressionKey.ExcessCheckFormula:
                    expression = ruleElement.ExcessCheckFormula;
                    expressionDesc = ruleElement.ExcessCheckFormulaDesc;
                    break;

                case ExpressionKey.ExcessSelectFormula:
                    expression = ruleElement.ExcessSelectFormula;
                    expressionDesc = ruleElement.ExcessSelectFormulaDesc;
                    break;

                default:
                    break;
            }
            expressionDesc[Context.UserLocale.LCID] = string.IsNullOrWhiteSpace(newDisplayText) ? string.Empty : newDisplayText;
            return new ExpressionConfig
            {
                Expression = expression,
                ExpressionDesc = expressionDesc,
                Locked = isLocked
            };
        }

        /// <summary>
        /// 保存表达式配置对象
        /// </summary>
        /// <param name="expKey"></param>
        /// <param name="expConfig"></param>
        /// <returns></returns>
        private string SaveExpressConfig(ExpressionKey expKey, ExpressionConfig expConfig)
        {
            // The returned expression and description replace the pair on the temporary element.
            // _metadata.Rule stays untouched until GetRule runs on save.
            string expression = expConfig.Expression;
            LocaleValue expressionDesc = expConfig.ExpressionDesc;
            WriteBackRuleElement ruleElement = _tmpMetadata.Rule;

            switch (expKey)
            {
                case ExpressionKey.Condition:
                    ruleElement.Condition = expression;
                    ruleElement.ConditionDesc = expressionDesc;
                    break;

                case ExpressionKey.Formula:
                    ruleElement.Formula = expression;
                    ruleElement.FormulaDesc = expressionDesc;
                    break;

                case ExpressionKey.SourceCommitField:
                    ruleElement.SourceCommitFieldKey = expression;
                    ruleElement.SourceCommitFieldName = expressionDesc;
                    // 反写字段的校验提醒，若该字段开启了允许复制，则进行提示
                    this.CheckSourceCommitField();
                    break;

                case ExpressionKey.MaxDistributeFormula:
                    ruleElement.MaxDistributeFormula = expression;
                    ruleElement.MaxDistributeFormulaDesc = expressionDesc;
                    break;

                case ExpressionKey.CloseCheckFormula:
                    ruleElement.CloseCheckFormula = expression;
                    ruleElement.CloseCheckFormulaDesc = expressionDesc;
                    break;

                case ExpressionKey.ExcessCheckFormula:
                    ruleElement.ExcessCheckFormula = expression;
                    ruleElement.ExcessCheckFormulaDesc = expressionDesc;
                    break;

                case ExpressionKey.ExcessSelectFormula:
                    ruleElement.ExcessSelectFormula = expression;
                    ruleElement.ExcessSelectFormulaDesc = expressionDesc;
                    break;

                default:
                    break;
            }

            // Returns the description's current-locale text, which ShowExpressionForm writes into
            // the display field.
            return expressionDesc.ToString();
        }

        #endregion 表达式编辑器

        /// <summary>
        /// 字段值变化事件
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            // Changing the source form reloads its metadata and rebuilds the close-field key
            // lists. The close status lists are rebuilt when a close key changes.
            switch (e.Field.Key)
            {
                case "FSourceFormId":
                    // Passing an empty id makes LoadBusinessInfo read the newly chosen form from
                    // the model.
                    _sourceBusinessInfo = LoadBusinessInfo("", BillType.SourceForm);
                    SetCloseFieldList();
                    break;

                case "FEntityCloseFieldKey":
                case "FBillCloseFieldKey":
                    SetCloseFieldStatus(e.Field.Key);
                    break;

                case "FExcessCheckType":
                    ExessCheckTypeChange();
                    break;

                case "FWriteBackType":
                    WriteBackType_ChangeEvent();
                    break;
            }

            // FRemarks1 to FRemarks4 hold the tip and the three descriptions. Skipping them stops
            // the description writes from triggering another refresh of themselves; every other
            // field change rebuilds all three descriptions.
            if (!e.Field.Key.EqualsIgnoreCase("FRemarks1") && !e.Field.Key.EqualsIgnoreCase("FRemarks2")
                && !e.Field.Key.EqualsIgnoreCase("FRemarks3") && !e.Field.Key.EqualsIgnoreCase("FRemarks4"))
            {
                SetWriteBackDesc();
                SetCloseCheckDesc();
                SetExcessCheckDesc();
            }
        }

        /// <summary>
        /// 超额检查方式改变事件
        /// </summary>
        private void ExessCheckTypeChange()
        {
            // A blank type counts as Forbid, the same default GetRule uses. The visibility table
            // matches AfterBindData.
            string checkType = (string)Model.GetValue("FExcessCheckType");
            ExcessCheckType excessCheckType = ExcessCheckType.Forbid;
            if (!string.IsNullOrWhiteSpace(checkType))
            {
                excessCheckType = (ExcessCheckType)Enum.Parse(typeof(ExcessCheckType), checkType, true);
            }
            switch (excessCheckType)
            {
                case ExcessCheckType.GiveWarningWhilePushAgain:
                    View.GetControl("FExcessSelectFormula").Visible = false;
                    View.GetControl("FExcessSelectTrue").Visible = false;
                    View.GetControl("FExcessSelectFalse").Visible = false;
                    View.GetControl("FExcessCheckFormula").Visible = false;
                    View.GetControl("FExcessCheckMessage").Visible = false;
                    break;

                case ExcessCheckType.Forbid:
                case ExcessCheckType.Warning:
                    View.GetControl("FExcessSelectFormula").Visible = false;
                    View.GetControl("FExcessSelectTrue").Visible = false;
                    View.GetControl("FExcessSelectFalse").Visible = false;
                    View.GetControl("FExcessCheckFormula").Visible = true;
                    View.GetControl("FExcessCheckMessage").Visible = true;
                    break;

                case ExcessCheckType.SelectCheckTypeByCondition:
                    View.GetControl("FExcessSelectFormula").Visible = true;
                    View.GetControl("FExcessSelectTrue").Visible = true;
                    View.GetControl("FExcessSelectFalse").Visible = true;
                    View.GetControl("FExcessCheckFormula").Visible = true;
                    View.GetControl("FExcessCheckMessage").Visible = true;
                    break;
            }
        }

        /// <summary>
        /// 反写类型改变事件
        /// </summary>
        private void WriteBackType_ChangeEvent()
        {
            // Reads the type from the model rather than the metadata, so the controls follow the
            // unsaved choice.
            WriteBackType type = this.GetWriteBackType();
            if (type == WriteBackType.Cover)
            {
                View.GetControl("FWriteBackFallbackValue").Visible = true;
                View.GetControl("FWriteBackFallbackLable").Visible = true;
            }
            else
            {
                View.GetControl("FWriteBackFallbackValue").Visible = false;
                View.GetControl("FWriteBackFallbackLable").Visible = false;
            }
        }

        /// <summary>
        /// 获取反写类型
        /// </summary>
        /// <returns></returns>
        private WriteBackType GetWriteBackType()
        {
            // The combo value must be an enum name; parsing ignores case.
            string writeBackType = (string)Model.GetValue("FWriteBackType");
            return (WriteBackType)Enum.Parse(typeof(WriteBackType), writeBackType, true);
        }

        /// <summary>
        /// 判断反写字段是否有开启允许复制
        /// 仅做提醒，不阻止保存操作
        /// </summary>
        private void CheckSourceCommitField()
        {
            // Each guard ends the check silently: no source form, no temporary rule, a blank
            // source field, metadata that is not a form, or a key the form does not define.
            DynamicObject sourceFormModel = this.Model.GetValue("FSourceFormId") as DynamicObject;
            if (sourceFormModel == null)
            {
                return;
            }
            // The form id is read from the first property of the referenced object.
            var formId = ObjectUtils.GetString(sourceFormModel[0]);
            var fieldKey = this._tmpMetadata?.Rule?.SourceCommitFieldKey;
            if (this._tmpMetadata?.Rule == null)
            {
                return;
            }
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldKey))
            {
                return;
            }
            var formMetadata = MetaDataServiceHelper.Load(this.Context, formId, true);
            if (!(formMetadata is FormMetadata sourceMetadata))
            {
                return;
            }
            var field = sourceMetadata.BusinessInfo.GetField(this._tmpMetadata.Rule.SourceCommitFieldKey);
            if (field == null)
            {
                return;
            }
            // A copy-controlled field only raises a warning; saving is not blocked.
            var isCopyControl = field.IsCopyControl();
            if (isCopyControl)
            {
                var message = string.Format(
                    ResManager.LoadKDString("反写上游单据字段{0}已开启允许复制，会导致复制单据时复制字段值。如需取消字段复制，请进入BOS设计器在相应字段的“功能控制”属性设置。", "002546030048347"),
                    ObjectUtils.GetString(this._tmpMetadata.Rule.SourceCommitFieldName));
                this.View.ShowWarnningMessage(message);
            }
        }

        /// <summary>
        /// 设置下拉选项列表
        /// </summary>
        /// <param name="fieldKey"></param>
        private void SetCloseFieldStatus(string fieldKey)
        {
            // With no key chosen, or no upstream form, the status lists keep their previous items.
            string sourceFieldKey = (string)Model.GetValue(fieldKey);
            if (string.IsNullOrWhiteSpace(sourceFieldKey) || _sourceBusinessInfo == null)
            {
                return;
            }

            // Only a BillStatusField yields status items. Any other field, or a key the source
            // form lacks, is logged at info level, and the status lists keep their old items.
            BillStatusField statusField = _sourceBusinessInfo.GetField(sourceFieldKey) as BillStatusField;
            if (statusField == null)
            {
                Kingdee.BOS.Log.LoggerWithContext.Info(Context
                                    , ResManager.LoadKDString("业务流程反写规则", "002546000002418")
                                    , string.Format(ResManager.LoadKDString("WritebackRule.DesignEdit.SetCloseFieldStatus方法，寻找实体【{0}】中标示为【{1}】的字段失败！此字段不在当前实体！", "002546000002419")
                                    , _sourceBusinessInfo.GetForm().Name.ToString(), sourceFieldKey
                                    ));
                return;
            }
            List<EnumItem> comboItems = new List<EnumItem>();
            // A blank first item lets the user clear the status. Each status item then supplies
            // the value, id and caption.
            EnumItem comboItem = new EnumItem() { Value = "", EnumId = "", Caption = null };
            comboItems.Add(comboItem);
            foreach (StatusItem item in statusField.StatusItems)
            {
                comboItem = new EnumItem(new DynamicObject(EnumItem.EnumItemType))
                {
                    Value = item.StatusValue,
                    EnumId = item.StatusValue,
                    Caption = item.StatusName
                };
                comboItems.Add(comboItem);
            }
            // The same list fills both the closed and open combos of the chosen key. The saved
            // values from _metadata.Rule are written back rather than the current selections.
            if (fieldKey.Equals("FEntityCloseFieldKey"))
            {
                View.GetControl<ComboFieldEditor>("FEntityCloseFieldSuccesStatus").SetComboItems(comboItems);
                Model.SetValue("FEntityCloseFieldSuccesStatus", _metadata.Rule.EntityCloseFieldSuccesStatus);
                View.GetControl<ComboFieldEditor>("FEntityCloseFieldFailStatus").SetComboItems(comboItems);
                Model.SetValue("FEntityCloseFieldFailStatus", _metadata.Rule.EntityCloseFieldFailStatus);
            }
            else if (fieldKey.Equals("FBillCloseFieldKey"))
            {
                View.GetControl<ComboFieldEditor>("FBillCloseFieldSuccesStatus").SetComboItems(comboItems);
                Model.SetValue("FBillCloseFieldSuccesStatus", _metadata.Rule.BillCloseFieldSuccesStatus);

                View.GetControl<ComboFieldEditor>("FBillCloseFieldFailStatus").SetComboItems(comboItems);
                Model.SetValue("FBillCloseFieldFailStatus", _metadata.Rule.BillCloseFieldFailStatus);
            }
        }

        /// <summary>
        /// 加载单据模型
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="billType"></param>
        /// <returns></returns>
        private BusinessInfo LoadBusinessInfo(string formId = "", BillType billType = BillType.SourceForm)
        {
            // An explicit form id wins. Otherwise the id comes from the model's source or target
            // form field, chosen by billType, and a null reference or blank id returns null before
            // any load.
            string billFormId = "";
            string fieldKey = "FSourceFormId";
            if (billType == BillType.TargetForm)
            {
                fieldKey = "FTargetFormId";
            }
            if (!string.IsNullOrWhiteSpace(formId))
            {
                billFormId = formId;
            }
            else
            {
                DynamicObject billForm = (DynamicObject)Model.GetValue(fieldKey);
                if (billForm == null)
                {
                    return null;
                }

                billFormId = billForm["Id"].ToString();
            }
            if (string.IsNullOrWhiteSpace(billFormId))
            {
                return null;
            }
            // The loaded metadata is cast to FormMetadata and its BusinessInfo is returned.
            FormMetadata formMetadata = (FormMetadata)MetaDataServiceHelper.Load(Context, billFormId, true);
            return formMetadata.BusinessInfo;
        }

        /// <summary>
        /// 设置下拉选项列表
        /// </summary>
        private void SetCloseFieldList()
        {
            // Nothing is rebuilt without a source form.
            if (_sourceBusinessInfo == null)
            {
                return;
            }

            // Both key combos get the same status-field list, and the saved keys from
            // _metadata.Rule are reselected. These writes sit between BeginIniti and EndIniti.
            Model.BeginIniti();
            var comboItems = GetFieldEnumList();
            View.GetControl<ComboFieldEditor>("FEntityCloseFieldKey").SetComboItems(comboItems);
            Model.SetValue("FEntityCloseFieldKey", _metadata.Rule.EntityCloseFieldKey);
            View.GetControl<ComboFieldEditor>("FBillCloseFieldKey").SetComboItems(comboItems);
            Model.SetValue("FBillCloseFieldKey", _metadata.Rule.BillCloseFieldKey);
            Model.EndIniti();

            // Both key fields are redrawn so the new items and values show.
            View.UpdateView("FEntityCloseFieldKey");
            View.UpdateView("FBillCloseFieldKey");
        }

        private List<EnumItem> GetFieldEnumList()
        {
            List<EnumItem> comboItems = new List<EnumItem>();
            // The key-to-name dictionary is rebuilt from scratch on each call, so
            // ReadEnumItemCaption finds only status fields of the current source form.
            _dctSourceStatusField = new Dictionary<string, string>();
            // Only BillStatusField fields qualify. The list starts with a blank item, so no key
            // need be chosen.
            IEnumerable<Field> statusFields = _sourceBusinessInfo.GetFieldList().Where(t => t is BillStatusField);
            EnumItem comboItem = new EnumItem() { Value = "", EnumId = "", Caption = null };
            comboItems.Add(comboItem);
            foreach (Field field in statusFields)
            {
                comboItem = new EnumItem(new DynamicObject(EnumItem.EnumItemType))
                {
                    Value = field.Key,
                    EnumId = field.Key,
                    Caption = field.Name
                };
                comboItems.Add(comboItem);
                _dctSourceStatusField.Add(field.Key, field.Name.ToString());
            }

            return comboItems;
        }

        /// <summary>
        /// 校验框架付费相关功能支持
        /// </summary>
        private void ValidatePackageId()
        {
            // A rule without a package id counts as the current developer's. Otherwise
            // DataCenterService compares its package with the current ISV's id and code, which are
            // empty when no ISV is known.
            bool isSamePackage = string.IsNullOrWhiteSpace(this._metadata.PackageId);
            if (!isSamePackage)
            {
                string isvId = string.Empty;
                string isvCode = string.Empty;
                if (this._currentISV != null)
                {
                    isvId = this._currentISV.Id ?? string.Empty;
                    isvCode = this._currentISV.DevCode ?? string.Empty;
                }
                // 校验当前登录的用户是否为该规则的开发者
                isSamePackage = DataCenterService.IsSameIsv(this.Context, this._metadata.PackageId, isvId, isvCode);
            }
            if (!isSamePackage || this._isView)
            {
                // 非本开发者的规则或预览状态：锁定全部字段，并隐藏保存按钮
                foreach (Field field in View.BusinessInfo.GetFieldList())
                {
                    LockFieldEditor(field.Key);
                }
                View.GetMainBarItem("tbSave").Visible = false;
            }
        }

        /// <summary>
        /// 校验状态锁定
        /// </summary>
        private void ValidateStatus()
        {
            // 已启用的反写规则，锁定关键字段
            if (this._metadata.ForbidStatus != "Z")
            {
                // 规则ID不可编辑
                this.LockFieldEditor("FKey");
                // 上下游单据 不可编辑
                this.LockFieldEditor("FTargetFormId");
                this.LockFieldEditor("FSourceFormId");
                // 反写规则被执行方式 不可编辑
                this.LockFieldEditor("FOperationNumber");
                // 反写类型 不可编辑
                this.LockFieldEditor("FWriteBackType");
                // The source commit field joins the locked set. LockFieldEditor turns it into a
                // plain text box, and GetFormulaFieldLockStatus also opens its dialog locked.
                this.LockFieldEditor("FSourceCommitFieldKey");
            }
        }

        private void LockFieldEditor(string fieldKey)
        {
            // Expression fields are not disabled but switched to the plain TextBox edit style.
            // FExcessSelectFormula is not in this list, so it is disabled like any other field.
            if (fieldKey.EqualsIgnoreCase("FCondition") ||
                fieldKey.EqualsIgnoreCase("FFormula") ||
                fieldKey.EqualsIgnoreCase("FSourceCommitFieldKey") ||
                fieldKey.EqualsIgnoreCase("FMaxDistributeFormula") ||
                fieldKey.EqualsIgnoreCase("FCloseCheckFormula") ||
                fieldKey.EqualsIgnoreCase("FExcessCheckFormula")
                )
            {
                this.View.GetFieldEditor(fieldKey, 0).SetTextEditStyle(Core.DynamicForm.PlugIn.ControlModel.FieldEditor.TextEditStyle.TextBox);
            }
            else
            {
                View.GetControl(fieldKey).Enabled = false;   // 不能是只读可编辑状态
            }
        }

        private bool GetFormulaFieldLockStatus(string fieldKey)
        {
            // Any package id locks every expression dialog, even for the rule's own developer;
            // preview mode does the same.
            if (!string.IsNullOrWhiteSpace(this._metadata.PackageId) || this._isView)
            {
                return true;
            }

            // 未启用的反写规则，公式字段不锁定
            if (_metadata.ForbidStatus.EqualsIgnoreCase("Z"))
            {
                return false;
            }

            // An enabled rule locks only the source field's dialog, and other expressions stay
            // editable, matching ValidateStatus.
            if (fieldKey.EqualsIgnoreCase("FSourceCommitFieldKey"))
            {
                return true;
            }
            return false;
        }

        public override void BeforeClosed(BeforeClosedEventArgs e)
        {
            // The prompt appears only when the user changed something and no answer has been given
            // yet. The close is cancelled first and redone from the answer callback.
            base.BeforeClosed(e);
            if (!isClose && Model.DataChanged)
            {
                e.Cancel = true;//先取消关闭窗口事件
                this.View.ShowMessage(ResManager.LoadKDString("内容已经修改，是否保存？", "002546030019465")
                                , MessageBoxOptions.YesNoCancel
                                , (result) =>
                                {
                                    // Yes closes only after a successful save, so a failed save
                                    // keeps the form open with its error shown. No closes without
                                    // saving, and Cancel does nothing.
                                    if (result == MessageBoxResult.Yes)//是，保存
                                    {
                                        if (this.SaveDesigner())
                                        {
                                            // isClose is set before Close so that the nested
                                            // BeforeClosed call passes.
                                            this.isClose = true;
                                            this.View.ReturnToParentWindow("true");
                                            this.View.Close();
                                        }
                                    }
                                    else if (result == MessageBoxResult.No)//不保存
                                    {
                                        this.isClose = true;
                                        this.View.Close();
                                    }
                                }
                                , string.Empty
                                , MessageBoxType.Notice);
            }
        }

        /// <summary>
        /// 反写规则描述
        /// </summary>
        private void SetWriteBackDesc()
        {
            // Placeholders are {0} target bill, {1} operation, {2} condition sentence, {3}
            // formula, {4} write-back type, {5} source bill, {6} source field, {7} distribution
            // limit and {8} distribution type. For example, a rule with formula description "Qty"
            // and type Add puts "Qty" in {3} and the Add caption in {4}.
            string desc = ResManager.LoadKDString("[ {0} ] 在 [ {1} ] 时，", "002546030023783")
                + "\n{2}\n"
                + ResManager.LoadKDString("把 [ {0} ] 的 [ {3} ] ，", "002546030023786")
                + "\n"
                + ResManager.LoadKDString("[ {4} ] 到 [ {5}.{6} ]；", "002546030023789")
                + "\n"
                + ResManager.LoadKDString("如果 [ {5} ] 有多行对应，则每源行以 [ {7} ] 为上限，", "002546030023792")
                + "\n"
                + ResManager.LoadKDString("[ {8} ] 进行分配；", "002546030023795");

            string cond = ResManager.LoadKDString("如果满足条件 [ {0} ] ，", "002546030019468");

            string billText = ReadBillName();
            string sourceBillText = ReadBillName("FSourceFormId");
            string operationName = ReadEnumItemCaption("FOperationNumber");
            string writeBackTypeName = ReadEnumItemCaption("FWriteBackType");

            // A blank condition expression gives the unconditional sentence even if a description
            // exists. Otherwise the description is preferred, with the raw expression as fallback.
            string condition = _tmpMetadata.Rule.Condition;
            string conditionStr = _tmpMetadata.Rule.ConditionDesc.ToString();
            if (string.IsNullOrWhiteSpace(conditionStr))
            {
                conditionStr = condition;
            }
            if (string.IsNullOrWhiteSpace(condition))
            {
                cond = ResManager.LoadKDString("不限条件，", "002546030019471");
            }
            else
            {
                cond = string.Format(cond, conditionStr);
            }

            // An unset formula, source field or limit shows the caption of its own designer field
            // instead.
            string formula = _tmpMetadata.Rule.FormulaDesc.ToString();
            if (string.IsNullOrWhiteSpace(formula))
            {
                formula = View.BillBusinessInfo.GetField("FFormula").Name.ToString();
            }

            string sourceKey = _tmpMetadata.Rule.SourceCommitFieldName.ToString();
            if (string.IsNullOrWhiteSpace(sourceKey))
            {
                sourceKey = View.BillBusinessInfo.GetField("FSourceCommitFieldKey").Name.ToString();
            }

            string limit = _tmpMetadata.Rule.MaxDistributeFormulaDesc.ToString();
            if (string.IsNullOrWhiteSpace(limit))
            {
                limit = View.BillBusinessInfo.GetField("FMaxDistributeFormula").Name.ToString();
            }

            string allotRule = ReadEnumItemCaption("FDistributeType");

            var result = string.Format(desc, billText, operationName, cond, formula, writeBackTypeName, sourceBillText, sourceKey, limit, allotRule);

            // Cover appends the fallback-value sentence. A missing or unknown value leaves the
            // caption null, which formats as an empty bracket.
            WriteBackType type = this.GetWriteBackType();
            if (type == WriteBackType.Cover)
            {
                string afterValue = Model.GetValue("FWriteBackFallbackValue") as string;
                string afterValueText;
                _dctWriteBackValueType.TryGetValue(afterValue ?? string.Empty, out afterValueText);
                string fallbackValueDesc = string.Format(ResManager.LoadKDString("\n反写回退值为 [ {0} ]；", "002546000005781"), afterValueText);
                result += fallbackValueDesc;
            }
            Model.SetValue("FRemarks2", result);
        }

        /// <summary>
        /// 关闭流程检查描述
        /// </summary>
        private void SetCloseCheckDesc()
        {
            // The whole-bill close line depends on the policy: all rows closed or the current row
            // closed, with blank meaning AllRowsClosed.
            string RowCloseTypetext = "";
            string billClosePolicy = Convert.ToString(Model.GetValue("FBillClosePolicy"));
            BillClosePolicy billClosePolicyEnumItem = BillClosePolicy.AllRowsClosed;
            if (!string.IsNullOrWhiteSpace(billClosePolicy))
            {
                billClosePolicyEnumItem = (BillClosePolicy)Enum.Parse(typeof(BillClosePolicy), billClosePolicy, true);
            }

            if (billClosePolicyEnumItem == BillClosePolicy.AllRowsClosed)
            {
                //全部行关闭时
                RowCloseTypetext = ResManager.LoadKDString("如果[ {0} ] 全部行均为 [ {3} ] 时，", "002546030023810");
            }
            else
            {
                //任一行关闭时
                RowCloseTypetext = ResManager.LoadKDString("如果[ {0} ] 当前行状态为 [ {3} ] 时，", "002546030024331");
            }

            // Placeholders are {0} source bill, {1} row close formula, {2} row close field,
            // {3}/{4} its closed and open values, {5} bill close field, and {6}/{7} its closed and
            // open values. {3} is reused in the policy line.
            var desc = ResManager.LoadKDString("反写执行完毕后，", "002546030023798")
                + "\n"
                + ResManager.LoadKDString("如果源单 [ {0} ] 行满足条件 [ {1} ]，", "002546030023801")
                + "\n"
                + ResManager.LoadKDString("则设置 [ {0}.{2} ] 为 [ {3} ]，", "002546030023804")
                + "\n"
                + ResManager.LoadKDString("否则设置 [ {0}.{2} ] 为 [ {4} ]；", "002546030023807")
                + "\n\n"
                + RowCloseTypetext
                + "\n"
                + ResManager.LoadKDString("设置 [ {0}.{5} ] 为 [ {6} ]，", "002546030023813")
                + "\n"
                + ResManager.LoadKDString("否则设置 [ {0}.{5} ] 为 [ {7} ]", "002546030023816");

            string sourceBillText = ReadBillName("FSourceFormId");

            string subFormula = _tmpMetadata.Rule.CloseCheckFormulaDesc.ToString();
            if (string.IsNullOrWhiteSpace(subFormula))
            {
                subFormula = View.BillBusinessInfo.GetField("FCloseCheckFormula").Name.ToString();
            }
            // Each absent name or status caption falls back to the caption of the designer field
            // that holds it.
            string subKey = ReadEnumItemCaption("FEntityCloseFieldKey");
            if (string.IsNullOrWhiteSpace(subKey))
            {
                subKey = View.BillBusinessInfo.GetField("FEntityCloseFieldKey").Name.ToString();
            }
            string subSuccessValue = ReadSrcFormEnumItemCaption("FEntityCloseFieldKey", "FEntityCloseFieldSuccesStatus");
            if (string.IsNullOrWhiteSpace(subSuccessValue))
            {
                subSuccessValue = View.BillBusinessInfo.GetField("FEntityCloseFieldSuccesStatus").Name.ToString();
            }
            string subFailValue = ReadSrcFormEnumItemCaption("FEntityCloseFieldKey", "FEntityCloseFieldFailStatus");
            if (string.IsNullOrWhiteSpace(subFailValue))
            {
                subFailValue = View.BillBusinessInfo.GetField("FEntityCloseFieldFailStatus").Name.ToString();
            }

            string key = ReadEnumItemCaption("FBillCloseFieldKey");
            if (string.IsNullOrWhiteSpace(key))
            {
                key = View.BillBusinessInfo.GetField("FBillCloseFieldKey").Name.ToString();
            }

            string successValue = ReadSrcFormEnumItemCaption("FBillCloseFieldKey", "FBillCloseFieldSuccesStatus");
            if (string.IsNullOrWhiteSpace(successValue))
            {
                successValue = View.BillBusinessInfo.GetField("FBillCloseFieldSuccesStatus").Name.ToString();
            }

            string failValue = ReadSrcFormEnumItemCaption("FBillCloseFieldKey", "FBillCloseFieldFailStatus");
            if (string.IsNullOrWhiteSpace(failValue))
            {
                failValue = View.BillBusinessInfo.GetField("FBillCloseFieldFailStatus").Name.ToString();
            }

            var result = string.Format(desc, sourceBillText, subFormula, subKey, subSuccessValue, subFailValue, key, successValue, failValue);

            Model.SetValue("FRemarks3", result);
        }

        /// <summary>
        /// 设置超额提示描述
        /// </summary>
        private void SetExcessCheckDesc()
        {
            // desc1 to desc4 describe, in order: no check; a check before write-back that forbids
            // it; a check after write-back that cancels it; and a condition choosing between two
            // types.
            string desc1 = ResManager.LoadKDString("反写过程不对源单 [ {0} ] 进行超额检查", "002546030019474");
            string desc2 = ResManager.LoadKDString("反写前，检查源单 [ {0} ] 是否满足条件 [ {1} ]，", "002546030023819") + "\n"
                + ResManager.LoadKDString("如果满足，则禁止反写，提示 [ {2} ]", "002546030023822");
            string desc3 = ResManager.LoadKDString("反写后，检查源单 [ {0} ] 是否满足条件 [ {1} ]，", "002546030023825") + "\n"
                + ResManager.LoadKDString("如果满足，则终止并取消反写，提示 [ {2} ]", "002546030023828");

            string desc4 = ResManager.LoadKDString("检查源单[ {0} ] 是否满足条件 [ {1} ]，", "002546030026807") + "\n"
                + ResManager.LoadKDString("如果满足，则 [ {2} ]，", "002546030026808") + "\n"
                + ResManager.LoadKDString("否则，[ {3} ]", "002546030026809");

            string billtext = ReadBillName("FSourceFormId");

            // A blank type reads as Forbid, as in GetRule.
            ExcessCheckType excessCheckType = ExcessCheckType.Forbid;
            string excessCheckTypeStr = Model.GetValue("FExcessCheckType") as string;
            if (string.IsNullOrWhiteSpace(excessCheckTypeStr))
            {
                excessCheckType = ExcessCheckType.Forbid;
            }
            else
            {
                excessCheckType = (ExcessCheckType)Enum.Parse(typeof(ExcessCheckType), excessCheckTypeStr, true);
            }

            string selectFormula = _tmpMetadata.Rule.ExcessSelectFormulaDesc.ToString();
            if (string.IsNullOrWhiteSpace(selectFormula))
            {
                selectFormula = View.BillBusinessInfo.GetField("FExcessSelectFormula").Name.ToString();
            }

            string selectTrueString = Convert.ToString(Model.GetValue("FExcessSelectTrue"));
            string selectTrueItem = string.Empty;
            // Captions for the true and false branches come from _dctExcessCheckType. An unknown
            // value gives null and an empty bracket.
            _dctExcessCheckType.TryGetValue(selectTrueString, out selectTrueItem);
            string selectFalseString = Convert.ToString(Model.GetValue("FExcessSelectFalse"));
            string selectFalseItem = string.Empty;
            _dctExcessCheckType.TryGetValue(selectFalseString, out selectFalseItem);

            string formula = _tmpMetadata.Rule.ExcessCheckFormulaDesc.ToString();
            if (string.IsNullOrWhiteSpace(formula))
            {
                formula = View.BillBusinessInfo.GetField("FExcessCheckFormula").Name.ToString();
            }

            LocaleValue excessCheckMessageLocal = Model.GetValue("FExcessCheckMessage") as LocaleValue;
            string message = excessCheckMessageLocal == null ? "" : excessCheckMessageLocal.ToString();
            if (string.IsNullOrWhiteSpace(message))
            {
                message = View.BillBusinessInfo.GetField("FExcessCheckMessage").Name.ToString();
            }

            string excessCheckDesc = "";

            // Warning uses the before-write-back text and Forbid the after-write-back text. Only
            // the condition-based type uses the selection formula and the branch captions.
            switch (excessCheckType)
            {
                case ExcessCheckType.GiveWarningWhilePushAgain:
                    excessCheckDesc = string.Format(desc1, billtext);
                    break;

                case ExcessCheckType.Warning:
                    excessCheckDesc = string.Format(desc2, billtext, formula, message);
                    break;

                case ExcessCheckType.Forbid:
                    excessCheckDesc = string.Format(desc3, billtext, formula, message);
                    break;

                case ExcessCheckType.SelectCheckTypeByCondition:
                    excessCheckDesc = string.Format(desc4, billtext, selectFormula, selectTrueItem, selectFalseItem);
                    break;
            }

            Model.SetValue("FRemarks4", excessCheckDesc);
        }

        /// <summary>
        /// 读取单据名称
        /// </summary>
        /// <param name="billFieldKey"></param>
        /// <returns></returns>
        private string ReadBillName(string billFieldKey = "FTargetFormId")
        {
            // Defaults to the target form field. An unset form or a blank name falls back to the
            // field's caption.
            var target = Model.GetValue(billFieldKey);
            if (target == null)
            {
                return Model.BillBusinessInfo.GetField(billFieldKey).Name.ToString();
            }

            LocaleValue bill = ((DynamicObject)target)["Name"] as LocaleValue;
            if (bill == null || string.IsNullOrWhiteSpace(bill.ToString()))
            {
                return Model.BillBusinessInfo.GetField(billFieldKey).Name.ToString();
            }

            return bill.ToString();
        }

        /// <summary>
        /// 读取枚举项的标题
        /// </summary>
        /// <param name="comboFieldKey"></param>
        /// <returns></returns>
        private string ReadEnumItemCaption(string comboFieldKey)
        {
            // Only four combos have caption dictionaries. Any other key, or a value not in its
            // dictionary, returns null, since TryGetValue sets the out value to its default.
            string comboItemValue = Convert.ToString(Model.GetValue(comboFieldKey));
            if (string.IsNullOrWhiteSpace(comboItemValue))
            {
                return "";
            }

            string caption = "";

            switch (comboFieldKey)
            {
                case "FOperationNumber":
                    _dctOperation.TryGetValue(comboItemValue, out caption);
                    break;

                case "FWriteBackType":
                    _dctWriteBackType.TryGetValue(comboItemValue, out caption);
                    break;

                case "FDistributeType":
                    _dctDistributeType.TryGetValue(comboItemValue, out caption);
                    break;

                case "FEntityCloseFieldKey":
                case "FBillCloseFieldKey":
                    _dctSourceStatusField.TryGetValue(comboItemValue, out caption);
                    break;
            }

            return caption;
        }

        /// <summary>
        /// 读取枚举项的标题
        /// </summary>
        /// <param name="statusFieldKey"></param>
        /// <param name="statusValueKey"></param>
        /// <returns></returns>
        private string ReadSrcFormEnumItemCaption(string statusFieldKey, string statusValueKey)
        {
            // Returns empty for a blank key, no source form, a key that is not a status field, or
            // a blank value. For example, value "C" with no matching status item (compared
            // case-insensitively) returns "C" itself.
            string sourceFieldKey = Convert.ToString(Model.GetValue(statusFieldKey));
            if (string.IsNullOrWhiteSpace(sourceFieldKey))
            {
                return "";
            }

            if (_sourceBusinessInfo == null)
            {
                return "";
            }

            BillStatusField statusField = _sourceBusinessInfo.GetField(sourceFieldKey) as BillStatusField;
            if (statusField == null)
            {
                return "";
            }

            string statusValue = Convert.ToString(Model.GetValue(statusValueKey));
            if (string.IsNullOrWhiteSpace(statusValue))
            {
                return "";
            }

            StatusItem statusItem = statusField.StatusItems.FirstOrDefault(item => item.StatusValue.EqualsIgnoreCase(statusValue));
            if (statusItem == null)
            {
                return statusValue;
            }
            return statusItem.StatusName.ToString();
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="operateName"></param>
        /// <param name="message"></param>
        private void WriteLog(string operateName, string message)
        {
            // SaveDesigner passes the save label as the operation name and the created-or-saved
            // sentence as the description. The object type is this designer form's id.
            LogObject logObj = new LogObject();
            logObj.Environment = OperatingEnvironment.Web;
            logObj.OperateName = operateName;
            logObj.ObjectTypeId = View.BillBusinessInfo.GetForm().Id;
            logObj.SubSystemId = View.OpenParameter.SubSystemId;
            logObj.Description = message;
            LogServiceHelper.WriteLog(Context, logObj);
        }
    }
}
