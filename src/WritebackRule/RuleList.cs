/*
 * A list plug-in for write-back rules. It builds a subsystem tree and turns a clicked node or a
 * keyword search into a SQL filter on the rule's target form subsystem. Toolbar buttons open the
 * rule designer to create, view or copy rules after function-permission checks. It blocks deleting
 * rules that have a package id, loads, edits and saves the network-control type of the selected
 * rules, and opens the remark and history forms. _groupRootNode is built in TreeLoadData, rebuilt
 * by the keyword query and read by TreeNodeClick. A second plug-in ANDs FSysStatus = '0' onto the
 * list filter.
 */
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Orm.DataEntity;

using System.ComponentModel;
using Kingdee.BOS.Core.BusinessFlow;

using Kingdee.BOS.Core.Metadata.EntityElement;

using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.WritebackRule
{
	/// <summary>
	/// 反写规则列表界面
	/// </summary>
	[Description("反写规则列表插件"), HotUpdate]
	public class RuleList : AbstractListPlugIn
	{
		/// <summary>
		/// 树型控件根节点
		/// </summary>
		private TreeNode _groupRootNode = null;
		/// <summary>
		/// Set in OnInitialize from the list open parameter. When true, double-click does not open
		/// the designer and the return button is shown.
		/// </summary>
		private bool isLookUp;

		/// <summary>
		/// 获取单据列表当前选中的行
		/// </summary>
		protected ListSelectedRow SelectedRow
		{
			// Returns null when the view is not a list view. OpenRule reads this for its
			// permission check.
			get
			{
				IListView view = this.View as IListView;
				if (view == null)
				{
					return null;
				}
				else
				{
					return view.CurrentSelectedRowInfo;
				}
			}
		}

		/// <summary>
		/// 列表删除按钮操作
		/// </summary>
		/// <param name="e"></param>
		public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
		{
			// Only the Delete operation is inspected; every other operation passes through
			// untouched.
			if (string.Equals(e.Operation.FormOperation.Operation, "Delete", StringComparison.OrdinalIgnoreCase))
			{
				#region （删除）提示不能删除内置的反写规则
				// With no ids there is nothing to check, so the delete is cancelled without a
				// message.
				if (e.Ids == null || e.Ids.Length == 0)
				{
					e.Cancel = true;
					return;
				}
				// Whole rules are loaded to read FPackageId. The first rule with a non-blank
				// package id shows an error naming that rule and cancels the entire delete, so
				// none of the selected rules are removed, even user-made ones.
				DynamicObject[] rules = BusinessDataServiceHelper.Load(this.Context, e.Ids, this.Model.BillBusinessInfo.GetDynamicObjectType());

				foreach (var rule in rules)
				{
					var packageId = (string)rule["FPackageId"];
					if (!string.IsNullOrWhiteSpace(packageId))
					{
						this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("规则[{0}]为内置数据，不能删除。", "002546030019477", SubSystemType.WF, new object[0]), (rule)["Name"]),
							ResManager.LoadKDString("删除失败", "002546030019480", SubSystemType.WF, new object[0]), MessageBoxType.Notice);

						e.Cancel = true;
						return;
					}
				}
				#endregion
			}

		}

		/// <summary>
		/// 工具条单击
		/// </summary>
		/// <param name="e"></param>
		public override void BarItemClick(BarItemClickEventArgs e)
		{
			// New, View and Copy set e.Cancel after opening the designer; the remaining cases
			// leave the click to the platform.
			switch (e.BarItemKey)
			{
				case "tbNew"://新增
					NewRule();
					e.Cancel = true;
					break;
				case "tbView": // 查看
					OpenRule();
					e.Cancel = true;
					break;
				case "tbCopy"://复制
					CopyRule();
					e.Cancel = true;
					break;
				case "tbOnlyWBCtrl": // 启用新网控
					// 启用新网控
					this.SetNetWorkCtrlType(WBNetWorkCtrlType.OnlyWBCtrl);
					break;
				case "tbResetWBCtrl":// 启用默认网控
					// 启用默认网控
					this.SetNetWorkCtrlType(WBNetWorkCtrlType.ResetWBCtrl);
					break;
				case "tbRemark":
					ClickRemark();
					break;
				case "tbHisVersion":
					ShowHisVersion();
					break;
				case "tbForbid":
					// The count comes from SelectedRowsInfo. The message box callback runs later,
					// so the Forbid operation runs only after Yes and only if the form defines an
					// operation keyed "Forbid".
					string msg = string.Format(ResManager.LoadKDString("禁用反写规则，可能会导致下游单据保存、审核时停止调用此反写规则的数据反写、业务关闭更新与超额判断管控等。建议在系统闲置期间调整反写规则设计，避免给此时正在处理的业务单据带来数据问题。\n您确认禁用本次选择的{0}条反写规则吗？", "002546000008546", SubSystemType.WF, new object[0]), ListView.SelectedRowsInfo.Count);
					this.View.ShowWarnningMessage(msg, "",
						MessageBoxOptions.YesNo,
						result =>
						{
							if (result == MessageBoxResult.Yes)
							{
								string opKey = "Forbid";
								FormOperation formOp = this.View.BillBusinessInfo.GetForm().GetOperation(opKey);
								if (formOp != null)
								{
									this.View.InvokeFormOperation(formOp.Operation);
								}
							}
						});
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// 树形控件，加载数据
		/// </summary>
		/// <param name="e"></param>
		public override void TreeLoadData(TreeLoadDataArgs e)
		{
			// The built root is kept in _groupRootNode for TreeNodeClick. e.Cancel stops the
			// default tree loading.
			TreeView treeView = this.View.GetControl<TreeView>("FGroupTreeView");

			_groupRootNode = GroupTreeBuildHelper.BuildSubSystemTree(this.Context);

			treeView.SetRootNode(_groupRootNode);
			treeView.SetExpanded(true);
			e.Cancel = true;
		}

		/// <summary>
		/// 点击树形控件节点
		/// </summary>
		/// <param name="e"></param>
		public override void TreeNodeClick(TreeNodeArgs e)
		{
			// The filter is cleared before the node is checked, so clicking the root "0" leaves
			// the list unfiltered.
			TreeViewFilterParameter treeViewFilterParameter = ((ITreeListModel)this.Model).TreeViewFilterParameter as TreeViewFilterParameter;
			if (treeViewFilterParameter == null)
			{
				return;
			}
			treeViewFilterParameter.FilterString = "";
			treeViewFilterParameter.IgnoreSelectedGroupIds = false;
			if (e.NodeId == "0")
			{
				return;
			}

			var subSystemIds = new List<string>();
			// Only direct children of the root are searched. A deeper node gives null and falls
			// through to the filter built from the clicked id itself.
			var clickedGroup = _groupRootNode.children.FirstOrDefault(item => item.id.Equals(e.NodeId));
			// A top-level group with no children returns with the filter already cleared, so the
			// list shows all rules.
			if (clickedGroup != null && (clickedGroup.children == null || clickedGroup.children.Count < 1))
			{
				return;
			}

			if (clickedGroup != null && clickedGroup.children != null)
			{
				// Each child id drops its first character and has single quotes doubled to form a
				// SQL literal. Example: child id "xAB'C" becomes "'AB''C'".
				subSystemIds =
					(clickedGroup.children.Where(item => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(item.id)).Select(item =>
						string.Format("'{0}'", item.id.Substring(1).Replace("'", "''")))).ToList();
			}
			string filterString;
			// With no usable child id (a subsystem node), the filter is built from the clicked
			// node's own id, minus its first character, instead of from the children.
			if (subSystemIds.Count < 1)
			{
				// Example: node id "x12" gives FSubSysId = '12'.
				filterString = string.Format(" FTargetFormId in (SELECT FID FROM {0} WHERE  FSubSysId = '{1}') ", "T_META_OBJECTTYPE",
							e.NodeId.Substring(1).Replace("'", "''"));
			}
			else
			{
				filterString = string.Format(" FTargetFormId in (SELECT FID FROM {0} WHERE  FSubSysId in ({1})) ", "T_META_OBJECTTYPE",
							string.Join(",", subSystemIds));
			}

			// Both values are set only here. The early returns above leave IgnoreSelectedGroupIds
			// false and the filter empty.
			treeViewFilterParameter.IgnoreSelectedGroupIds = true;
			treeViewFilterParameter.FilterString = filterString;
		}

		/// <summary>
		/// 工具条按钮单击事件处理
		/// </summary>
		/// <param name="e"></param>
		public override void ButtonClick(ButtonClickEventArgs e)
		{

			// The tree is rebuilt fresh so pruning from an earlier search does not carry over.
			// Both sides are upper-cased, so matching ignores case. Convert.ToString turns a null
			// keyword into "", which Contains matches for every child with text. base.ButtonClick
			// is still called afterwards.
			if (StringUtils.EqualsIgnoreCase(e.Key, "FGroupQuery"))
			{
				e.Cancel = true;
				TreeView treeView = this.View.GetControl<TreeView>("FGroupTreeView");

				_groupRootNode = GroupTreeBuildHelper.BuildSubSystemTree(this.Context);

				string queryValue = Convert.ToString(this.Model.GetValue("FKeyword")).ToUpperInvariant();

				List<TreeNode> nodes = new List<TreeNode>();

				_groupRootNode.children.ForEach(group =>
				{
					// Only second-level nodes are matched. A group with no matching child is
					// dropped from the result.
					var matchedChildren = group.children.ToList().Where(child => child.text != null && child.text.ToUpperInvariant().Contains(queryValue)).ToList();
					if (matchedChildren.Count < 1)
					{
						return;
					}
					// This prunes the freshly built tree that _groupRootNode now holds. A later
					// click on this group builds its filter only from the matched subsystems.
					group.children = matchedChildren;
					nodes.Add(group);
				});

				treeView.SetNodes(null, nodes);
				if (nodes.Count > 0)
				{
					treeView.SetExpanded(true);
					// The first remaining group is expanded and selected so its results are shown
					// at once.
					treeView.ExpandNode(nodes[0].id);
					treeView.Select(nodes[0].id);
				}
			}
			base.ButtonClick(e);
		}

		public override void OnInitialize(InitializeEventArgs e)
		{
			base.OnInitialize(e);
			// The "as" cast assumes the open parameter is a ListOpenParameter.
			isLookUp = (e.Paramter as ListOpenParameter).IsLookUp;
		}

		/// <summary>
		/// 双击行事件处理
		/// </summary>
		/// <param name="e"></param>
		public override void ListRowDoubleClick(ListRowDoubleClickArgs e)
		{
			// In lookup mode e.Cancel stays false, so the platform's default double-click handling
			// runs instead.
			if (isLookUp)
			{
				return;
			}
			OpenRule();
			e.Cancel = true;
		}

		/// <summary>
		/// 新建 
		/// </summary>
		private void NewRule()
		{
			// The permission check uses an empty id. The returned message is a format string whose
			// placeholder is filled with the "新增" text.
			List<PermissionAuthResult> results = base.View.Model.FuncPermissionAuth(new string[]
			{
				""
			}, "fce8b1aca2144beeb3c6655eaf78bc34", null, true);
			if (!results[0].Passed)
			{
				base.View.ShowMessage(string.Format(results[0].Message, ResManager.LoadKDString("新增", "002546030019249", SubSystemType.WF, new object[0])), MessageBoxType.Notice);
				return;
			}
			// Empty rule id with "false"; ReturnBack decides whether to refresh when the designer
			// closes.
			PlugInHelper.ShowWriteBackRuleDesignerForm(base.View, "", "", new Action<FormResult>(this.ReturnBack), "false", false);
		}

		/// <summary>
		/// 打开并查看/编辑反写规则
		/// </summary>
		private void OpenRule()
		{
			if (ListView.CurrentSelectedRowInfo == null)
			{
				return;
			}
			string ruleId = ListView.CurrentSelectedRowInfo.PrimaryKeyValue;

			#region 判断是否有视图权限
			// The view permission is checked for the selected row. Unlike NewRule, a failed check
			// does not stop the designer; it opens with "true" instead of "false" as the fourth
			// argument.
			List<PermissionAuthResult> results = base.View.Model.FuncPermissionAuth(new string[]
			{
				SelectedRow.PrimaryKeyValue
			}, "f323992d896745fbaab4a2717c79ce2e", null, true);
			#endregion
			if (results[0].Passed)
			{
				PlugInHelper.ShowWriteBackRuleDesignerForm(View, "", ruleId, new Action<FormResult>(ReturnBack), "false", false);
			}
			else
			{
				PlugInHelper.ShowWriteBackRuleDesignerForm(View, "", ruleId, new Action<FormResult>(ReturnBack), "true", false);
			}
		}

		/// <summary>
		/// 复制
		/// </summary>
		private void CopyRule()
		{
			if (ListView.CurrentSelectedRowInfo == null)
			{
				return;
			}
			string ruleId = ListView.CurrentSelectedRowInfo.PrimaryKeyValue;

			#region 判断是否有视图权限
			// Copy checks the same permission as NewRule, not the view permission.
			List<PermissionAuthResult> results = base.View.Model.FuncPermissionAuth(new string[]
			{
				""
			}, "fce8b1aca2144beeb3c6655eaf78bc34", null, true);
			#endregion
			if (!results[0].Passed)
			{
				base.View.ShowMessage(string.Format(results[0].Message, ResManager.LoadKDString("新增", "002546030019249", SubSystemType.WF, new object[0])), MessageBoxType.Notice);
				return;
			}

			#region 复制规则
			// The source rule id with a final true argument, where OpenRule passes false.
			PlugInHelper.ShowWriteBackRuleDesignerForm(View, "", ruleId, new Action<FormResult>(ReturnBack), "false", true);
			#endregion
		}

		/// <summary>
		/// 设计器打开后返回的参数处理
		/// </summary>
		/// <param name="e"></param>
		private void ReturnBack(FormResult e)
		{
			// The designer returns a string. Anything other than "true" (any case), including
			// non-string data, leaves the list as it is.
			string ret = e.ReturnData as string;
			if (ret == null)
			{
				return;
			}

			if (ret.Equals("true", StringComparison.OrdinalIgnoreCase))
			{
				ListView.Refresh();
			}
		}

		/// <summary>
		/// Adds a single "子系统" entry with value "1" to the group catalog combo, matching the one
		/// kind of tree that is built.
		/// </summary>
		public override void AfterBindData(EventArgs e)
		{
			//设置查看按钮可见
			this.View.GetMainBarItem("tbView").Visible = true;
			if (isLookUp)
			{
				this.View.GetMainBarItem("tbReturn").Visible = true;
			}

			var enumItems = new List<EnumItem>();
			enumItems.Add(new EnumItem { Caption = new LocaleValue(ResManager.LoadKDString("子系统", "002546030039759", SubSystemType.WF, new object[0])), EnumId = "1", Seq = 1, Value = "1" });
			var groupCatalog = this.View.GetControl<ComboFieldEditor>("FGroupCatalog");
			if (groupCatalog != null)
			{
				groupCatalog.SetComboItems(enumItems);
			}
		}

		/// <summary>
		/// 设置列表的字段值
		/// </summary>
		/// <param name="args"></param>
		public override void FormatCellValue(FormatCellValueArgs args)
		{
			if (args.Header.FieldName.ToUpper().Equals("FPACKAGEID"))
			{
				// Null or empty shows "否", anything else "是". A whitespace-only value still shows
				// "是", while the delete check treats it as blank.
				args.FormateValue = (args.Value == null || string.IsNullOrEmpty(args.Value.ToString())) ? ResManager.LoadKDString("否", "002546030045508", SubSystemType.WF, new object[0]) :
					ResManager.LoadKDString("是", "002546030045511", SubSystemType.WF, new object[0]);
			}
			else if (StringUtils.EqualsIgnoreCase(args.Header.FieldName, "FWBId"))
			{
				// 解决不知道为什么DataRow没有包含主键的问题
				ListRow row = args.DataRow as ListRow;
				if (row != null)
				{
					// The primary key is shown and also written back into the row's DynamicObject
					// under FWBId, so later reads of that row see it. This only happens when
					// DataRow is a ListRow.
					args.FormateValue = ObjectUtils.Object2String(row.PkId);
					(row as DynamicObjectDataRow).DynamicObject["FWBId"] = row.PkId;
				}
			}
			else if (StringUtils.EqualsIgnoreCase(args.Header.FieldName, "FWBNetWorkCtrlType"))
			{
				// 网控类型
				if (args.Value != null && args.Value.ToString() == ((int)WBNetWorkCtrlType.OnlyWBCtrl).ToString())
				{
					args.FormateValue = ResManager.LoadKDString("启用新网控", "002546030045509", SubSystemType.WF, new object[0]);
				}
				else
				{
					args.FormateValue = ResManager.LoadKDString("默认网控", "002546030045510", SubSystemType.WF, new object[0]);
				}
			}
		}

		/// <summary>
		/// 点击备注
		/// </summary>
		private void ClickRemark()
		{
			if (this.View is IListView)
			{
				var rows = (this.View as IListView).SelectedRowsInfo;

				// 未选中反写规则
				if (rows.Count == 0)
				{
					string message = ResManager.LoadKDString("请选择需要备注的反写规则。", "002546000004740", SubSystemType.WF, new object[0]);
					this.View.ShowWarnningMessage(message);
					return;
				}

				// Only the first selected row's remark is edited, even when several rows are
				// selected.
				DynamicObject dataEntity = (rows[0].DataRow as DynamicObjectDataRow).DynamicObject;

				// 取当前备注
				var remarkField = this.View.BillBusinessInfo.GetField("FRemark");

				string remark = String.Empty;

				bool hasValue = false;
				// The list row may not carry the remark column. hasValue tells the remark form
				// whether a remark was actually read.
				if (dataEntity.DynamicObjectType.Properties.Contains(remarkField.DynamicProperty))
				{
					remark = ObjectUtils.Object2String(dataEntity[remarkField.DynamicProperty]);
					hasValue = true;
				}

				DynamicFormShowParameter showParameter = new DynamicFormShowParameter();
				showParameter.FormId = "BOS_BFWriteBackRemark";
				showParameter.ParentPageId = this.View.PageId;
				showParameter.Caption = ResManager.LoadKDString("反写规则备注", "002546000004741", SubSystemType.WF, new object[0]);

				showParameter.CustomParams.Add("FRemark", remark);
				showParameter.CustomComplexParams.Add("HasValue", hasValue);

				// 返回true 则更改成功，则刷新列表类
				this.View.ShowForm(showParameter, CallFunction);
			}
		}

		/// <summary>
		/// 查看修改记录
		/// </summary>
		private void ShowHisVersion()
		{
			if (this.View is IListView)
			{
				var rows = (this.View as IListView).SelectedRowsInfo;
				// 修改记录
				if (rows.Count == 0)
				{
					string message = ResManager.LoadKDString("请选择反写规则。", "002546000005721", SubSystemType.WF, new object[0]);
					this.View.ShowWarnningMessage(message);
					return;
				}
				// History can be shown for exactly one rule at a time.
				if (rows.Count > 1)
				{
					string message = ResManager.LoadKDString("每次只能查询一条反写规则的修改记录。", "002546000005722", SubSystemType.WF, new object[0]);
					this.View.ShowWarnningMessage(message);
					return;
				}

				var id = rows.First().PrimaryKeyValue;
				var showParameter = new DynamicFormShowParameter();
				showParameter.FormId = "BOS_BF_WBHisVesion";
				showParameter.ParentPageId = this.View.PageId;
				showParameter.CustomParams.Add("WbRuleId", id.ToString());

				this.View.ShowForm(showParameter);
			}
		}

		/// <summary>
		/// 返回值回调
		/// </summary>
		/// <param name="result"></param>
		private void CallFunction(FormResult result)
		{
			// The list refreshes only when the form returns a boxed bool true; other return data
			// is ignored.
			if (result.ReturnData is bool && (bool)result.ReturnData)
			{
				// 成功后刷新
				this.View.Refresh();
			}
		}

		/// <summary>
		/// 修改网控类型
		/// </summary>
		/// <param name="netWorkCtrlType"></param>
		private void SetNetWorkCtrlType(WBNetWorkCtrlType netWorkCtrlType)
		{
			// The cast assumes a list view; no null check is done here.
			var rows = (this.View as IListView).SelectedRowsInfo;

			#region 未选中反写规则
			if (rows.Count == 0)
			{
				string message = ResManager.LoadKDString("请选择反写规则。", "002546000005721", SubSystemType.WF, new object[0]);
				this.View.ShowWarnningMessage(message);
				return;
			}
			#endregion
			string[] pkIds = rows.Select(t => t.PrimaryKeyValue).ToArray();

			var bizInfo = this.View.BillBusinessInfo;
			var customEntity = bizInfo.GetEntity("FCustomerSetting");

			// Full rules are loaded so the save below writes complete objects, not just the list
			// columns.
			DynamicObject[] dataEntitys = BusinessDataServiceHelper.Load(this.Context, pkIds, bizInfo.GetDynamicObjectType());

			#region 设置规则网控类型

			foreach (DynamicObject dataObj in dataEntitys)
			{
				// A rule with no FCustomerSetting collection is skipped here but still included in
				// the save.
				var customRows = customEntity.DynamicProperty.GetValue(dataObj) as DynamicObjectCollection;
				if (customRows != null)
				{
					if (customRows.Count == 0)
					{
						// An empty collection gets a new row whose first property is copied by
						// index from the rule's first property, and whose type is stored as the
						// enum's integer in string form.
						var customRow = new DynamicObject(customEntity.DynamicObjectType);
						customRow[0] = dataObj[0];
						customRow["FWBNetWorkCtrlType"] = ((int)netWorkCtrlType).ToString();
						customRows.Add(customRow);
					}
					else if (customRows.Count > 0 && customRows[0] != null)
					{
						// When the collection already has rows, only the first row is updated.
						customRows[0]["FWBNetWorkCtrlType"] = ((int)netWorkCtrlType).ToString();
					}
				}
			}
			#endregion

			#region 保存

			// All loaded rules are saved in one call. Success shows a message and refreshes;
			// failure shows the operation result in a batch-tips form.
			var result = BusinessDataServiceHelper.Save(this.Context, bizInfo, dataEntitys, null, "");
			if (result.IsSuccess)
			{
				this.View.ShowMessage(ResManager.LoadKDString("网控类型设置成功！", "002546030045362", SubSystemType.WF, new object[0]), MessageBoxType.Notice);
				this.View.Refresh();
			}
			else
			{
				this.View.ShowOperateResult(result.OperateResult, "BOS_BatchTips");
			}
			#endregion
		}
	}

	/// <summary>
	/// Adds FSysStatus = '0' to every list filter, whether or not one already exists.
	/// </summary>
	public class RuleList_SysStatus : AbstractListPlugIn
	{
		/// <summary>
		/// 准备过滤条件（列表界面初始化时被调用，早于CreateFilter）
		/// </summary>
		/// <param name="e"></param>
		public override void PrepareFilterParameter(FilterArgs e)
		{
			//列表界面初始化，过滤系统预设数据
			if (string.IsNullOrWhiteSpace(e.FilterString))
			{
				e.FilterString = "FSysStatus = '0'";
			}
			else
			{
				// The existing filter is wrapped in parentheses so an OR inside it cannot bypass
				// the status condition. Example: "A OR B" becomes "(A OR B) AND FSysStatus = '0'".
				e.FilterString = "(" + e.FilterString + ") AND FSysStatus = '0'";
			}
		}
	}
}
