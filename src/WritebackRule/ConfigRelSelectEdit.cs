/*
 * Drives a formula editor dialog over one form's fields. OnInitialize collects the expression,
 * form id and expression type from the open parameters, and may take an ExpressionConfig that the
 * parent view left in its session. AfterCreateNewData fills the expression and description fields
 * from whichever source is present. AfterBindData disables operator buttons by type and locks the
 * fields when the config says so. GetExpressionTreeData builds the field tree and records every
 * node in lstNodes for the search button to walk. Edits arrive through the ExpressionChanged
 * custom event into FExpresssionBak, and the tbOK bar item returns either that plain string or the
 * updated config to the parent.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.WritebackRule
{
    /// <summary>
    /// 【业务规则】回写规则配置条件字段选择窗口插件
    /// </summary>
    [HotUpdate]
    public class ExpressionEdit : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// 公式编辑页面&公式编辑页面间参数传递
        /// </summary>
        public const string ExpConfigSessionName = "ExpressionConfig";
        /// <summary>
        /// 树节点集合
        /// </summary>
        List<TreeNode> lstNodes = new List<TreeNode>();

        /// <summary>
        /// 父控件表单ID
        /// </summary>
        private string _formId;
        /// <summary>
        /// 公式翻译上下文
        /// </summary>
        private ExpTransContext _expTransContext;
        /// <summary>
        /// 公式内容
        /// </summary>
        private string _expression;
        /// <summary>
        /// 公式配置对象
        /// </summary>
        private ExpressionConfig _expConfig;
        /// <summary>
        /// 表达式类型
        /// </summary>
        private ExpType _exptype;
        /// <summary>
        /// 是否锁定编辑
        /// </summary>
        private bool _locked;
        /// <summary>
        /// 查询索引
        /// </summary>
        private int _searchIndex = 0;
        /// <summary>
        /// 查询关键词
        /// </summary>
        private string _searchKey = string.Empty;
        /// <summary>
        /// 是否按钮点击
        /// </summary>
        private bool _isButtonClick = false;

        /// <summary>
        /// 初始化
        /// </summary>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            // EXPRESSION supplies the starting formula only when the parent hands over no
            // ExpressionConfig; AfterCreateNewData prefers the config when both are present.
            object exp = e.Paramter.GetCustomParameter("EXPRESSION");
            if (exp != null)
            {
                this._expression = exp.ToString();
            }

            object formid = e.Paramter.GetCustomParameter("FORMID");
            if (formid != null)
            {
                this._formId = formid.ToString();

                // The translation context exists only when FORMID is given; every later
                // TranslateFormula call and the metadata load in GetExpressionTreeData rely on
                // this form id.
                this._expTransContext = ExpTransHelper.CreateContext(this.Context, this._formId);
            }

            object type = e.Paramter.GetCustomParameter("EXPTYPE");
            if (type != null)
            {
                // EXPTYPE arrives as a number and is cast straight to ExpType; when it is absent,
                // _exptype keeps its default value, which decides the button set AfterBindData
                // disables.
                this._exptype = (ExpType)Convert.ToInt32(type);
            }

            if (this.View.ParentFormView != null && this.View.ParentFormView.Session.ContainsKey(ExpConfigSessionName))
            {
                // The parent passes the richer configuration through its session rather than as an
                // open parameter; it is read with as, so an entry of another type leaves
                // _expConfig null.
                this._expConfig = this.View.ParentFormView.Session[ExpConfigSessionName] as ExpressionConfig;

                // Removing the entry consumes the handoff, so a later opening from the same parent
                // without a fresh entry falls back to the EXPRESSION parameter.
                this.View.ParentFormView.Session.Remove(ExpConfigSessionName);
            }
        }

        /// <summary>
        /// 新建后，进行公式赋值
        /// </summary>
        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);

            string exp = string.Empty;
            LocaleValue expDesc = null;
            LocaleValue condDesc = null;

            // Without a config, the condition description is translated from the raw expression.
            // With one, the stored description and lock flag are taken over unchanged, and only
            // the expression description is recomputed below.
            if (this._expConfig == null)
            {
                exp = this._expression;
                condDesc = ExpTransHelper.TranslateFormula(this.Context, this._expTransContext, exp);
            }
            else
            {
                exp = this._expConfig.Expression;
                condDesc = this._expConfig.ExpressionDesc;
                this._locked = this._expConfig.Locked;
            }

            expDesc = ExpTransHelper.TranslateFormula(this.Context, this._expTransContext, exp);

            this.View.Model.SetValue("FExpression", exp);
            // FExpresssionBak starts equal to FExpression because it is the field
            // ExpressionChanged keeps current and tbOK returns.
            this.View.Model.SetValue("FExpresssionBak", exp);
            this.View.Model.SetValue("FExpressionDesc", expDesc.ToString());
            this.View.Model.SetValue("FConditionDesc", condDesc);
        }
        /// <summary>
        /// 界面数据绑定后
        /// </summary>
        public override void AfterBindData(EventArgs e)
        {
            //表达式类型时
            if (this._exptype == ExpType.Expression)
            {
                // For the Expression type the arithmetic and parenthesis buttons stay usable while
                // every comparison and logical operator, Contains included, is disabled.
                this.View.GetControl("FEQUAL").Enabled = false;
                this.View.GetControl("FNOTEQUAL").Enabled = false;
                this.View.GetControl("FLESSTHEN").Enabled = false;
                this.View.GetControl("FMORETHEN").Enabled = false;
                this.View.GetControl("FLESSEQUAL").Enabled = false;
                this.View.GetControl("FMOREEQUAL").Enabled = false;
                this.View.GetControl("FAnd").Enabled = false;
                this.View.GetControl("FOr").Enabled = false;
                this.View.GetControl("FContains").Enabled = false;

            }
            //只显示变量树
            else if (this._exptype == ExpType.OnlyVariableTree)
            {
                // OnlyVariableTree disables every operator button, parentheses included, leaving
                // only field picks from the tree.
                this.View.GetControl("FADD").Enabled = false;
                this.View.GetControl("FSUBTRACTION").Enabled = false;
                this.View.GetControl("FMULTIPLICATION").Enabled = false;
                this.View.GetControl("FDIVISON").Enabled = false;
                this.View.GetControl("FEQUAL").Enabled = false;
                this.View.GetControl("FNOTEQUAL").Enabled = false;
                this.View.GetControl("FLESSTHEN").Enabled = false;
                this.View.GetControl("FMORETHEN").Enabled = false;
                this.View.GetControl("FLESSEQUAL").Enabled = false;
                this.View.GetControl("FMOREEQUAL").Enabled = false;
                this.View.GetControl("FAnd").Enabled = false;
                this.View.GetControl("FOr").Enabled = false;
                this.View.GetControl("FLEFT").Enabled = false;
                this.View.GetControl("FRIGHT").Enabled = false;
                this.View.GetControl("FContains").Enabled = false;
            }

            //锁定时禁用控件
            if (this._locked)
            {
                // With the OK item hidden, AfterBarItemClick can only close without returning
                // anything, and the four value fields become read-only.
                this.View.GetMainBarItem("tbOK").Visible = false;
                this.View.GetControl("FExpression").Enabled = false;
                this.View.GetControl("FExpresssionBak").Enabled = false;
                this.View.GetControl("FExpressionDesc").Enabled = false;
                this.View.GetControl("FConditionDesc").Enabled = false;
            }


            // These two properties set how the expression box behaves on focus; with
            // SelectAllOnGotFocus false, focusing it does not select the whole text.
            this.View.GetControl("FExpression").SetCustomPropertyValue("FocusSelectMode", -1);
            this.View.GetControl("FExpression").SetCustomPropertyValue("SelectAllOnGotFocus", false);
        }
        /// <summary>
        /// 自定义事件
        /// </summary>
        public override void CustomEvents(CustomEventsArgs e)
        {
            base.CustomEvents(e);

            if (e.EventName == "ExpressionChanged")
            {
                // The edited expression text arrives as the event argument. It updates only the
                // backup field, leaving FExpression as it was, and both description fields get the
                // same fresh translation.
                string exp = e.EventArgs;
                this.View.Model.SetValue("FExpresssionBak", exp);
                LocaleValue expDesc = ExpTransHelper.TranslateFormula(this.Context, this._expTransContext, exp);
                this.View.Model.SetValue("FExpressionDesc", expDesc.ToString());
                this.View.Model.SetValue("FConditionDesc", expDesc.ToString());
            }
        }

        /// <summary>
        /// 操作执行前事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);
            //在执行自定义操作之前进行表达式合法性的检验
            if (string.Equals(e.Operation.FormOperation.Operation, "DoNothing", StringComparison.OrdinalIgnoreCase))
            {
                bool legality = this.CheckConditions("");
                if (!legality)
                {
                    e.Result.IsSuccess = false;
                }
            }
        }
        /// <summary>
        /// 按钮点击事件
        /// </summary>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);

            //查询按钮
            if (StringUtils.EqualsIgnoreCase(e.Key, "FSearchBtn"))
            {
                string searchKey = ObjectUtils.Object2String(this.Model.GetValue("FSearchText"));
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(searchKey))
                {
                    // Repeating the previous key continues from the stored position, and a new key
                    // restarts at the first match. With three matches, clicks select matches 0, 1
                    // and 2. The fourth click finds the index equal to the count, resets it and
                    // reports the end, and the fifth starts over.
                    this._searchIndex = (searchKey == this._searchKey) ? this._searchIndex : 0;

                    TreeView tree = this.View.GetControl<TreeView>("FSourceTree");

                    // lstNodes holds the entity and field nodes built by GetExpressionTreeData, so
                    // nothing is found until the tree data has been loaded. Matching is a
                    // case-sensitive substring test on the node key or display name.
                    List<TreeNode> matchedNodes = this.lstNodes.FindAll(x => x.id.Contains(searchKey) || x.text.Contains(searchKey));

                    if (matchedNodes.Count > 0)
                    {
                        if (matchedNodes.Count == this._searchIndex)
                        {
                            this._searchIndex = 0;
                            // 已是最后的查询字段
                            this.View.ShowMessage(ResManager.LoadKDString("已是最后的查询字段", "00215178000005981", SubSystemType.BOS), MessageBoxType.Notice);

                            return;
                        }

                        TreeNode node = matchedNodes[this._searchIndex];

                        tree.SetFocus();
                        tree.Select(node.id);
                        this._searchIndex = this._searchIndex + 1;
                        this._searchKey = searchKey;
                        // The flag is set before the node is checked, so that a TreeNodeClick
                        // raised by this selection does not reset the position just advanced.
                        this._isButtonClick = true;
                        tree.SetNodesChecked(node.id);
                    }
                    else
                    {
                        // 没有对应的字段
                        this.View.ShowMessage(ResManager.LoadKDString("没有对应的字段", "00215178000005982", SubSystemType.BOS), MessageBoxType.Notice);
                    }
                }
                else
                {
                    // 请输入需要查询的字段名称或标识
                    this.View.ShowMessage(ResManager.LoadKDString("请输入需要查询的字段名称或标识", "00215178000006095", SubSystemType.BOS), MessageBoxType.Notice);
                }
            }
        }
        /// <summary>
        /// 公式较验
        /// </summary>
        private bool CheckConditions(string expression)
        {
            return true;
        }

        /// <summary>
        /// 获取树节点数据
        /// </summary>
        public override List<TreeNode> GetTreeViewData(TreeNodeArgs treeNodeArgs)
        {
            TreeView treeView = this.View.GetControl<TreeView>("FSourceTree");

            return this.GetExpressionTreeData();
        }

        /// <summary>
        /// 节点单击事件，处理查询文本框查询条件清空
        /// </summary>
        public override void TreeNodeClick(TreeNodeArgs e)
        {
            base.TreeNodeClick(e);
            // Only a click made by the user resets the search; the flag set by the search button
            // suppresses the reset once and is then cleared.
            if (!this._isButtonClick)
            {
                this._searchKey = string.Empty;
                this._searchIndex = 0;
            }
            this._isButtonClick = false;
        }

        /// <summary>
        /// 节点双击事件，处理查询文本框查询条件清空
        /// </summary>
        public override void TreeNodeDoubleClick(TreeNodeArgs e)
        {
            base.TreeNodeDoubleClick(e);
            // A double click always resets the search, whatever the flag says.
            this._searchKey = string.Empty;
            this._searchIndex = 0;
        }

        /// <summary>
        /// 获取表达式树数据
        /// </summary>
        private List<TreeNode> GetExpressionTreeData()
        {
            bool isStandard = this.Context.IsStandardEdition();
            
            //滤除组织属性
            List<TreeNode> result = new List<TreeNode>();

            // Metadata is loaded for the form id from the open parameters. Each entity other than
            // a sub-entry entity becomes a top-level node, and its remaining fields become that
            // node's children.
            FormMetadata formMeta = MetaDataServiceHelper.Load(this.View.Context, this._formId, true) as FormMetadata;
            foreach (Entity entry in formMeta.BusinessInfo.Entrys)
            {
                if (entry.EntityType != EntityType.SubEntryEntity)
                {
                    TreeNode parentNode = new TreeNode
                    {
                        id = entry.Key,
                        text = entry.Name
                    };

                    result.Add(parentNode);
                    // Each node also goes into the flat lstNodes list, which the search walks in
                    // this insertion order, with an entity ahead of its fields.
                    this.lstNodes.Add(parentNode);

                    foreach (Field field in entry.Fields)
                    {
                        // 标准版不展示组织属性
                        if (isStandard && field is OrgField)
                        {
                            continue;
                        }
                        // 只显示变量树时不展示多语言文本字段
                        if (this._exptype == ExpType.OnlyVariableTree && field is MultiLangTextField)
                        {
                            continue;
                        }
                        // Proxy and image fields are left out of the tree.
                        if (field is ProxyField)
                        {
                            continue;
                        }
                        if (field is ImageField)
                        {
                            continue;
                        }
                        //字段没有静态名称则已删除标准字段不初始展示
                        if (string.IsNullOrEmpty(field.FieldName))
                        {
                            continue;
                        }

                        TreeNode node = new TreeNode
                        {
                            id = field.Key,
                            text = field.Name
                        };
                        parentNode.children.Add(node);
                        this.lstNodes.Add(node);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 工具条点击事件
        /// </summary>
        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            if (e.BarItemKey == "tbOK")
            {
                // The backup field is returned rather than FExpression because only it follows the
                // ExpressionChanged edits.
                string exp = this.View.Model.GetValue("FExpresssionBak") as string;
                LocaleValue desc = this.View.Model.GetValue("FConditionDesc") as LocaleValue;
                if (this._expConfig == null)
                {
                    // A caller that sent no config gets the plain expression string back.
                    this.View.ReturnToParentWindow(exp); //将公式返回
                }
                else
                {
                    // With a config, the description is translated again from the final
                    // expression, with the current condition description passed in. The same
                    // config object is then updated and handed back to the parent.
                    desc = ExpTransHelper.TranslateFormula(this.Context, this._expTransContext, exp, desc);
                    this._expConfig.Expression = exp;
                    this._expConfig.ExpressionDesc = desc;
                    this.View.ReturnToParentWindow(this._expConfig);
                }
                this.View.Close();
            }
            else
            {
                // Any other bar item closes the dialog without returning a value to the parent.
                this.View.Close();
            }
        }
    }

    /// <summary>
    /// 表达式配置信息
    /// </summary>
    class ExpressionConfig
    {
        /// <summary>
        /// 锁定
        /// </summary>
        public bool Locked { get; set; }

        /// <summary>
        /// 表达式
        /// </summary>
        public string Expression { get; set; }

        /// <summary>
        /// 表达式描述
        /// </summary>
        public LocaleValue ExpressionDesc { get; set; }
    }
}
