/*
 * Drives the business-flow design center list. A sub-system tree filters the rows, and toolbar
 * buttons open the add dialog, the info form, the flow designer or a publish dialog. The disable
 * operation is pruned of flows that are still in use. Row-level actions first require a selected
 * row and then a per-record check through CheckRight, while creation uses the form-level
 * CheckRightForFunc. Publishing also rejects disabled flows and validates the definition and its
 * conversions before it opens a modal publisher, whose callback refreshes the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Data;
using System.Linq.Expressions;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.Extend;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.Metadata.DataEntity;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.PluginElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.Const;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Serialization;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn
{
	[Description("业务流程设计中心列表")]
	public class FlowDesignerList : AbstractListPlugIn
	{
		/// <summary>
		/// False when the list was opened as a lookup, which stops a double-click from opening the
		/// info window.
		/// </summary>
		private bool _needOpen = true;

		private const string _formID = "BOS_BFPublisher";

		/// <summary>
		/// Set by TreeLoadData and read by TreeNodeClick to tell the root's direct children from
		/// deeper nodes, so the tree must be loaded before any node click.
		/// </summary>
		private Kingdee.BOS.Core.Metadata.TreeNode _groupRootNode;

		/// <summary>
		/// Null when the view is not a list view; the row-level actions test it through
		/// ValidateCurrentRow before reading PrimaryKeyValue.
		/// </summary>
		protected ListSelectedRow SelectedRow
		{
			get
			{
				IListView listView = View as IListView;
				if (listView == null)
				{
					return null;
				}
				return listView.CurrentSelectedRowInfo;
			}
		}

		public override void OnInitialize(InitializeEventArgs e)
		{
			base.OnInitialize(e);
			_needOpen = !(e.Paramter as ListOpenParameter).IsLookUp;
		}

		public override void PrepareFilterParameter(FilterArgs e)
		{
			// Only supplies a default order; a sort chosen by the user is left as it is.
			if (string.IsNullOrWhiteSpace(e.SortString))
			{
				e.AppendQueryOrderby(" FNumber ASC");
			}
		}

		public override void BarItemClick(BarItemClickEventArgs e)
		{
			// Keys are lowered first, so the bar item tbPublishCover made visible in AfterBindData
			// matches the tbpublishcover case; unknown keys do nothing.
			switch (e.BarItemKey.ToLower())
			{
			case "tbcreate":
				PopupNewProcessWindow();
				break;
			case "tbpublish":
				PopupPublishWindow();
				break;
			case "tbpublishcover":
				PopupPublishWindow(true);
				break;
			case "tbeditinfo":
				PopupProcessInfoWindow();
				break;
			case "tbeditprocess":
				NavigateToFlowDesigner();
				break;
			}
		}

		public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
		{
			base.BeforeDoOperation(e);
			if (string.Equals(e.Operation.FormOperation.Operation, "StatusConvertDisable", StringComparison.OrdinalIgnoreCase))
			{
				ProcDisable(e);
			}
		}

		public override void TreeLoadData(TreeLoadDataArgs e)
		{
			TreeView control = View.GetControl<TreeView>("FGroupTreeView");
			// The tree is rebuilt from sub-system data on every load and kept for TreeNodeClick,
			// and the event is marked cancelled after the root node has been supplied here.
			_groupRootNode = GroupTreeBuildHelper.BuildSubSystemTree(base.Context);
			control.SetRootNode(_groupRootNode);
			control.SetExpanded(expanded: true);
			e.Cancel = true;
		}

		public override void TreeNodeClick(TreeNodeArgs e)
		{
			TreeViewFilterParameter treeViewFilterParameter = ((ITreeListModel)base.Model).TreeViewFilterParameter as TreeViewFilterParameter;
			// Each click first clears the previous filter, so the root or a top-level node falls
			// back to the normal group selection.
			treeViewFilterParameter.FilterString = "";
			treeViewFilterParameter.IgnoreSelectedGroupIds = false;
			// Root id "0" and the root's direct children leave the filter empty; only a deeper
			// node filters the rows by sub-system.
			if (!(e.NodeId == "0") && _groupRootNode.children.FirstOrDefault((Kingdee.BOS.Core.Metadata.TreeNode item) => item.id.Equals(e.NodeId)) == null)
			{
				// The node id without its first character is the FSubSysId value, e.g. an id x0042
				// gives FSubSysId = '0042'; single quotes are doubled inside the literal.
				string filterString = $" FObjectTypeId in (SELECT FID FROM {"T_META_OBJECTTYPE"} WHERE  FSubSysId = '{e.NodeId.Substring(1).Replace("'", "''")}') ";
				// Group ids are ignored here so that only the sub-system filter narrows the rows.
				treeViewFilterParameter.IgnoreSelectedGroupIds = true;
				treeViewFilterParameter.FilterString = filterString;
			}
		}

		private void ProcDisable(BeforeDoOperationEventArgs e)
		{
			// With no ids the whole disable operation is cancelled.
			if (e.Ids == null || e.Ids.Length == 0)
			{
				e.Cancel = true;
				return;
			}
			string[] ids = e.Ids.Select((object t) => t.ToString()).ToArray();
			DynamicObjectCollection usedFlowIds = BusinessFlowServiceHelper.GetUsedFlowIds(View.Context, ids);
			List<object> idsToDisable = e.Ids.ToList();
			// Walks the ids backwards, reports each one found among the used flows with its index
			// i, and drops it from the copy. E.g. ids [A, B, C] with B in use give one error at
			// index 1, and e.Ids becomes [A, C]. If every id is in use, e.Ids ends up empty
			// without a cancel.
			for (int i = e.Ids.Length - 1; i >= 0; i--)
			{
				object id = e.Ids[i];
				DynamicObject dynamicObject = usedFlowIds.FirstOrDefault((DynamicObject t) => t["FPROCDEFID"].Equals(id));
				if (dynamicObject != null)
				{
					e.Result.ValidationErrors.Add(new ValidationErrorInfo(dynamicObject["FNUMBER"].ToString(), dynamicObject["FPROCDEFID"].ToString(), i, i, "E1", ResManager.LoadKDString("流程已经被引用，不能禁用。", "002546030019219", SubSystemType.BOS, new object[0]), dynamicObject["FNUMBER"].ToString(), ErrorLevel.SysError));
					idsToDisable.Remove(id);
				}
			}
			e.Ids = idsToDisable.ToArray();
		}

		private bool ValidateCurrentRow()
		{
			return SelectedRow != null;
		}

		/// <summary>
		/// SelectedRow is dereferenced without a null test, so callers check it first. Returns null
		/// when no row exists for the key or FEnableStatus is not a string.
		/// </summary>
		private string GetSelectedEntityStatus()
		{
			string primaryKeyValue = SelectedRow.PrimaryKeyValue;
			// Filters BOS_BFDesigner on this form's primary key field with single quotes doubled;
			// a null key becomes an empty literal.
			QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter
			{
				FormId = "BOS_BFDesigner",
				FilterClauseWihtKey = $"{base.View.Model.BillBusinessInfo.GetForm().PkFieldName}='{(primaryKeyValue ?? string.Empty).Replace("'", "''")}'",
				SelectItems = new List<SelectorItemInfo>
				{
					new SelectorItemInfo("FEnableStatus")
				}
			};
			DynamicObjectCollection dynamicObjectCollection = QueryServiceHelper.GetDynamicObjectCollection(base.Context, queryBuilderParemeter);
			if (dynamicObjectCollection.Count <= 0)
			{
				return null;
			}
			return dynamicObjectCollection[0]["FEnableStatus"] as string;
		}

		public override void ListRowDoubleClick(ListRowDoubleClickArgs e)
		{
			base.ListRowDoubleClick(e);
			if (_needOpen)
			{
				PopupProcessInfoWindow();
			}
		}

		private void NavigateToFlowDesigner()
		{
			if (!ValidateCurrentRow())
			{
				View.ShowMessage(ResManager.LoadKDString("请从列表选中一个流程", "002546030019222", SubSystemType.BOS, new object[0]));
			}
			else
			{
				string pkValue = SelectedRow.PrimaryKeyValue;
				// Opening the designer in Edit mode requires the per-record modify permission.
				if (CheckRight("tbeditprocess", pkValue))
				{
					PlugInHelper.OpenDesignerWindow(View, "Edit", pkValue);
				}
			}
		}

		private void PopupNewProcessWindow()
		{
			if (CheckRightForFunc("tbcreate"))
			{
				DynamicFormShowParameter dynamicFormShowParameter = new DynamicFormShowParameter
				{
					FormId = "BOS_BFAdd"
				};
				// Passed under the name that FlowAddEdit.OnInitialize reads; a parent id that is
				// not a string arrives as null.
				string groupParentId = ((ITreeListModel)base.Model).CurrGroupParentId as string;
				dynamicFormShowParameter.CustomParams.Add("BusinessFlowCategory", groupParentId);
				View.ShowForm(dynamicFormShowParameter);
			}
		}

		private void PopupProcessInfoWindow()
		{
			if (!ValidateCurrentRow())
			{
				View.ShowMessage(ResManager.LoadKDString("请从列表选中一个流程", "002546030019222", SubSystemType.BOS, new object[0]));
			}
			else
			{
				string pkValue = SelectedRow.PrimaryKeyValue;
				if (CheckRight("tbeditinfo", pkValue))
				{
					// Opens the selected flow read-only.
					View.ShowForm(new BillShowParameter
					{
						FormId = "BOS_BFProcesInfo",
						Status = OperationStatus.VIEW,
						PKey = pkValue
					});
				}
			}
		}

		private void PopupPublishWindow(bool isCover = false)
		{
			if (!ValidateCurrentRow())
			{
				View.ShowMessage(ResManager.LoadKDString("请从列表选中一个流程", "002546030019222", SubSystemType.BOS, new object[0]));
				return;
			}
			string pkValue = SelectedRow.PrimaryKeyValue;
			if (!CheckRight("tbpublish", pkValue))
			{
				return;
			}
			// Disabled flows are refused before the model is loaded.
			if (GetSelectedEntityStatus() == Const_DesignCenter.ENABLE_STATUS_DISABLED)
			{
				View.ShowMessage(ResManager.LoadKDString("对不起，禁用的流程无法发布。请先将其启动。", "002546030019225", SubSystemType.BOS, new object[0]));
				return;
			}
			BusinessflowModel modelById = BusinessFlowServiceHelper.GetModelById(base.Context, pkValue);
			DcxmlSerializer dcxmlSerializer = FlowElement.GetDcxmlSerializer();
			// The kernel XML is deserialized into the definition; a null result is reported as a
			// flow with no nodes in the batch-tips form.
			modelById.Definition = (FlowElement)dcxmlSerializer.DeserializeFromString(modelById.KernelXml);
			if (modelById.Definition == null)
			{
				View.ShowOperateResult(new OperateResultCollection
				{
					new OperateResult
					{
						Name = ResManager.LoadKDString("节点", "002546030019228", SubSystemType.BOS, new object[0]),
						Message = ResManager.LoadKDString("当前流程未包含任何节点信息", "002546030019231", SubSystemType.BOS, new object[0]),
						SuccessStatus = false
					}
				}, "BOS_BatchTips");
				return;
			}
			// The definition takes the model's object type before it validates itself.
			modelById.Definition.ObjectTypeId = modelById.ObjectTypeId;
			Kingdee.BOS.Core.BusinessFlow.ValidationResult validationResult = new Kingdee.BOS.Core.BusinessFlow.ValidationResult();
			modelById.Definition.Validate(validationResult);
			// Conversion errors are appended to the validation result.
			OperateResultCollection operateResults = validationResult.GetOperateResult();
			// KernelXml is re-encoded to base64 before the model goes to the conversion check.
			modelById.KernelXml = FlowElement.SerializeToBase64(Convert.ToString(modelById.KernelXml));
			ValidateConvert(modelById, operateResults);
			// Any gathered entry blocks publishing, whatever its status, and is shown instead of
			// the publisher.
			if (operateResults.Count > 0)
			{
				View.ShowOperateResult(operateResults, "BOS_BatchTips");
			}
			else if (isCover)
			{
				// The cover variant differs only in the form it opens; both are modal and share
				// the refresh callback.
				View.ShowForm(GetShowParameter(pkValue, "BOS_BFPublisherCover"), PopupPublishCallback);
			}
			else
			{
				View.ShowForm(GetShowParameter(pkValue, "BOS_BFPublisher"), PopupPublishCallback);
			}
		}

		private bool ValidateConvert(BusinessflowModel model, OperateResultCollection operateResults)
		{
			// Each returned message becomes a failed result named for flow publishing; the boolean
			// is true only when there are none.
			string[] messages = BusinessFlowServiceHelper.ValidateConvert(base.Context, model);
			if (messages.Count() == 0)
			{
				return true;
			}
			foreach (string message in messages)
			{
				operateResults.Add(new OperateResult
				{
					Name = ResManager.LoadKDString("流程发布", "002546030019234", SubSystemType.BOS, new object[0]),
					Message = message,
					SuccessStatus = false
				});
			}
			return false;
		}

		private bool CheckRight(string barItemKey, string pkValue)
		{
			bool result = true;
			string id = View.Model.BillBusinessInfo.GetForm().Id;
			string permissionItemId = null;
			string operationName = null;
			// Only these three keys map to a permission item and an operation name; any other key
			// leaves both null and passes.
			switch (barItemKey)
			{
			case "tbpublish":
				permissionItemId = Const_DesignCenter.DESIGNCENTER_RIGHT_PUBLIST;
				operationName = ResManager.LoadKDString("发布", "002546030019207", SubSystemType.BOS, new object[0]);
				break;
			case "tbeditinfo":
				permissionItemId = Const_DesignCenter.DESIGNCENTER_RIGHT_EDITINFO;
				operationName = ResManager.LoadKDString("流程信息管理", "002546030019237", SubSystemType.BOS, new object[0]);
				break;
			case "tbeditprocess":
				permissionItemId = "f323992d896745fbaab4a2717c79ce2e";
				operationName = ResManager.LoadKDString("修改", "002546030019240", SubSystemType.BOS, new object[0]);
				break;
			}
			if (permissionItemId != null && operationName != null)
			{
				// Checks the one record and reads only the first result; on failure the returned
				// message is formatted with the operation name as {0}.
				List<PermissionAuthResult> authResults = View.Model.FuncPermissionAuth(new string[1] { pkValue }, permissionItemId, operationName, true);
				if (!authResults[0].Passed)
				{
					View.ShowMessage(string.Format(authResults[0].Message, operationName));
					result = false;
				}
			}
			return result;
		}

		private bool CheckRightForFunc(string barItemKey)
		{
			bool result = true;
			// Message pattern: the localized "no", the operation name in quotes, then the
			// localized "permission".
			string messageTemplate = ResManager.LoadKDString("没有", "002546030019483", SubSystemType.BOS, new object[0]) + "\"{0}\"" + ResManager.LoadKDString("权限", "002546030019246", SubSystemType.BOS, new object[0]);
			string id = View.Model.BillBusinessInfo.GetForm().Id;
			string permissionItemId = null;
			string operationName = null;
			// Only tbcreate is mapped, and the check runs against the form rather than a record.
			if (barItemKey == "tbcreate")
			{
				permissionItemId = "fce8b1aca2144beeb3c6655eaf78bc34";
				operationName = ResManager.LoadKDString("新增", "002546030019249", SubSystemType.BOS, new object[0]);
			}
			if (permissionItemId != null && operationName != null)
			{
				PermissionAuthResult permissionAuthResult = PermissionServiceHelper.FuncPermissionAuth(View.Context, new Kingdee.BOS.Core.Permission.BusinessObject
				{
					Id = id
				}, permissionItemId);
				if (!permissionAuthResult.Passed)
				{
					View.ShowMessage(string.Format(messageTemplate, operationName));
					result = false;
				}
			}
			return result;
		}

		private DynamicFormShowParameter GetShowParameter(string prcDefID, string formId)
		{
			return new DynamicFormShowParameter
			{
				OpenStyle = 
				{
					ShowType = ShowType.Modal
				},
				FormId = formId,
				CustomParams = 
				{
					{ "prcDefID", prcDefID }
				}
			};
		}

		private void PopupPublishCallback(FormResult result)
		{
			// Refreshes only when the publisher returns the string "true", in any letter case.
			if (result.ReturnData is string text && text.Equals("true", StringComparison.OrdinalIgnoreCase))
			{
				ListView.Refresh();
			}
		}

		public override void AfterBindData(EventArgs e)
		{
			// The cover-publish button is made visible only for user id 110; for others its
			// visibility stays as configured.
			if (base.Context.UserId == 110)
			{
				View.GetMainBarItem("tbPublishCover").Visible = true;
			}
		}
	}
}
