/*
 * Drives a list whose left tree groups entries by subsystem. TreeLoadData builds the tree, keeps
 * its root in _groupRootNode and cancels default tree loading. TreeNodeClick reads that root to
 * turn a clicked node into a list filter, so it relies on the tree having been loaded first.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Manager
{
    /// <summary>
    /// 业务流程配置中心列表插件
    /// </summary>
    [Description("业务流程配置中心列表")]
    public class PublishList : AbstractListPlugIn
    {
        /// <summary>
        /// 节点根对象
        /// </summary>
        private TreeNode _groupRootNode;

        /// <summary>
        /// 加载树节点数据
        /// </summary>
        /// <param name="e"></param>
        public override void TreeLoadData(TreeLoadDataArgs e)
        {
            TreeView treeView = this.View.GetControl<TreeView>("FGroupTreeView");

            this._groupRootNode = GroupTreeBuildHelper.BuildSubSystemTree(this.Context);
            treeView.SetRootNode(this._groupRootNode);
            treeView.SetExpanded(true);
            e.Cancel = true;
        }

        /// <summary>
        /// 树节点过滤
        /// </summary>
        /// <param name="e"></param>
        public override void TreeNodeClick(TreeNodeArgs e)
        {
            // The filter is reset on every click. Clicking node "0" or any direct child of the
            // root therefore shows the list with no subsystem filter.
            TreeViewFilterParameter filterParameter = ((ITreeListModel)this.Model).TreeViewFilterParameter as TreeViewFilterParameter;
            filterParameter.FilterString = "";
            filterParameter.IgnoreSelectedGroupIds = false;
            if (e.NodeId == "0")
            {
                return;
            }
            if (this._groupRootNode.children.FirstOrDefault(item => item.id.Equals(e.NodeId)) != null)
            {
                return;
            }
            // The first character of the node id is dropped to get the subsystem id, and any
            // quotes in it are doubled.
            string filterStr = $@" FEntryFormId in (SELECT FID FROM {"T_META_OBJECTTYPE"} WHERE  FSubSysId = '{e.NodeId.Substring(1).Replace("'", "''")}') ";
            //父节点的数据过滤， 仍可以查询
            filterParameter.IgnoreSelectedGroupIds = true;
            filterParameter.FilterString = filterStr;
        }
    }
}
