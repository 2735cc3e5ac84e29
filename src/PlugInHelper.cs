/*
 * Opens the windows the business-flow plug-ins use: the flow designer, the write-back rule
 * designer and the expression editor. Each method builds a DynamicFormShowParameter, or a URL
 * action for the HTML client, and passes its inputs as string custom parameters that the opened
 * form reads by name. The ExpressionConfig overload also puts its config in the view session
 * before the form is shown.
 */
using Kingdee.BOS.Business.BusinessFlowPlugIn.WritebackRule;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Resource;
using System;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn
{
    /// <summary>

    /// 插件操作帮助类

    /// </summary>

	internal class PlugInHelper
    {
        #region 变量定义

        /// <summary>

        /// 流程设计器窗口名称

        /// </summary>

        private static readonly string _actionName = "OpenUrlWindow";

        /// <summary>

        /// 反写规则设计器formid

        /// </summary>

        static readonly string DESIGER_FORMID = "BOS_BFDesignWriteBack";

        /// <summary>

        /// 表达式设置窗口formid

        /// </summary>

        static readonly string EXPRESSION_FORMID = "BOS_BFWriteBackExpression";

        #endregion

        #region 方法

        /// <summary>

        /// 打开流程设计器窗口

        /// </summary>

        public static void OpenDesignerWindow(IDynamicFormView view, string editType, string procDefId, string versionId = "")
        {
            //返回流程设计器请求地址
            if (view.Context.ClientType == ClientType.HTML)
            {
                // The HTML client receives a client action under _actionName that carries one
                // object with the URL and the window title.
                JSONArray actionList = new JSONArray();

                JSONObject flowDesignerWin = new JSONObject();
                // Values are concatenated unencoded; e.g. editType Edit and procDefId P1 with the
                // default version give
                // ...?EditType=Edit&VersionId=&ProcDefId=P1&UserToken=<token>.
                flowDesignerWin["url"] = "Silverlight/BusinessflowIDE.aspx?EditType=" + editType + "&VersionId=" + versionId + "&ProcDefId=" + procDefId + "&UserToken=" + view.Context.UserToken;
                flowDesignerWin["title"] = ResManager.LoadKDString("业务流程设计器", "002546030019372", SubSystemType.BOS, new object[0]);

                actionList.Add(flowDesignerWin);

                view.AddAction(_actionName, actionList);
            }
            else
            {
                // Other clients get a floating BOS_FLowDesigner form, where editType is always
                // passed as "0" whatever the argument, next to a fixed domainid.
                DynamicFormShowParameter openParameter = new DynamicFormShowParameter();
                openParameter.FormId = "BOS_FLowDesigner";
                openParameter.OpenStyle.ShowType = ShowType.Floating;

                openParameter.CustomParams.Add("domainid", 770.ToString());
                openParameter.CustomParams.Add("pkValue", procDefId);
                openParameter.CustomParams.Add("versionId", versionId);
                openParameter.CustomParams.Add("editType", "0");
                openParameter.Caption = ResManager.LoadKDString("业务流程设计器", "002546030019372", SubSystemType.BOS, new object[0]);
                view.ShowForm(openParameter);
            }
        }
        /// <summary>

        /// 弹出反写规则设计器窗口

        /// </summary>

        /// <param name="view">当前视图</param>

        /// <param name="targetFormId">目标单据编码</param>

        /// <param name="ruleId">规则Id</param>

        public static void ShowWriteBackRuleDesignerForm(IDynamicFormView view, string targetFormId, string ruleId, Action<FormResult> callback, string isveiw = "false", bool isCopy = false)
        {
            DynamicFormShowParameter openParameter = new DynamicFormShowParameter();
            openParameter.FormId = DESIGER_FORMID;
            // ISVIEW is passed as given, while ISCOPY is added only when copying, so its absence
            // means no copy.
            openParameter.CustomParams.Add("RULEID", ruleId);
            openParameter.CustomParams.Add("TARGETFORMID", targetFormId);
            openParameter.CustomParams.Add("ISVIEW", isveiw);
            if (isCopy)
            {
                openParameter.CustomParams.Add("ISCOPY", "true");
            }
            view.ShowForm(openParameter, callback);
        }

        /// <summary>

        /// 弹出条件表达式/计算公式/选择字段设置窗口

        /// </summary>

        /// <param name="view">当前视图</param>

        /// <param name="formId">表单标识</param>

        /// <param name="expConfig">表达式配置</param>

        /// <param name="expType">表达式类型</param>

        public static void ShowExpressionForm(IDynamicFormView view, string formId, ExpressionConfig expConfig, ExpType expType, Action<FormResult> callback)
        {
            DynamicFormShowParameter openParameter = new DynamicFormShowParameter();
            openParameter.FormId = EXPRESSION_FORMID;
            openParameter.CustomParams.Add("FORMID", formId);
            // The enum's integer value is passed as text.
            openParameter.CustomParams.Add("EXPTYPE", ((int)expType).ToString());

            // The caption defaults to condition expression and is replaced for the Expression and
            // OnlyVariableTree types.
            openParameter.Caption = ResManager.LoadKDString("条件表达式", "002546030019375", SubSystemType.BOS, new object[0]);
            if (expType == ExpType.Expression)
            {
                openParameter.Caption = ResManager.LoadKDString("计算公式", "002546030019378", SubSystemType.BOS, new object[0]);
            }
            else if (expType == ExpType.OnlyVariableTree)
            {
                openParameter.Caption = ResManager.LoadKDString("选择字段", "002546030019381", SubSystemType.BOS, new object[0]);
            }

            // The config travels through the view session rather than a custom parameter and is
            // stored before ShowForm is called.
            view.Session["ExpressionConfig"] = expConfig;
            view.ShowForm(openParameter, callback);
        }

        public static void ShowExpressionForm(IDynamicFormView view, string formId, string expression, string expType, Action<FormResult> callback)
        {
            DynamicFormShowParameter openParameter = new DynamicFormShowParameter();
            openParameter.FormId = EXPRESSION_FORMID;
            openParameter.CustomParams.Add("FORMID", formId);
            // This overload passes the expression text as a parameter and leaves the session
            // untouched.
            openParameter.CustomParams.Add("EXPRESSION", expression);
            openParameter.CustomParams.Add("EXPTYPE", expType);

            openParameter.Caption = ResManager.LoadKDString("条件表达式", "002546030019375", SubSystemType.BOS, new object[0]);
            // The string type picks the caption: "1" gives calculation formula, "2" gives field
            // selection, and any other value keeps condition expression.
            if (expType == "1")
            {
                openParameter.Caption = ResManager.LoadKDString("计算公式", "002546030019378", SubSystemType.BOS, new object[0]);
            }
            else if (expType == "2")
            {
                openParameter.Caption = ResManager.LoadKDString("选择字段", "002546030019381", SubSystemType.BOS, new object[0]);
            }
            view.ShowForm(openParameter, callback);
        }

        #endregion
    }
}
