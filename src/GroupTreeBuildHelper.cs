/*
 * Builds the subsystem tree shown for grouping: a root node labelled "all" with id "0", one child
 * node per top class, and under each top class its console subsystems. BuildSubSystemTree must add
 * the top-class nodes before the subsystem nodes, because AddSubSystemNodes finds each parent by
 * searching rootNode.children. Top-class ids are prefixed with "T" and subsystem ids with "S", so
 * equal raw ids from the two sources still produce distinct node ids.
 */
using System.Linq;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.SystemElement;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn
{
    internal static class GroupTreeBuildHelper
    {
        public static TreeNode BuildSubSystemTree(Context ctx)
        {
            TreeNode node = new TreeNode();
            node.id = "0";
            node.text = (string)new LocaleValue(ResManager.LoadKDString("全部", "002546030019252", SubSystemType.BOS, new object[0]));
            // The root is its own parent ("0"), which marks it as the top of the tree.
            node.parentid = "0";
            AddTopSystemNodes(ctx, ref node);
            AddSubSystemNodes(ctx, ref node);
            return node;
        }

        private static void AddTopSystemNodes(Context ctx, ref TreeNode rootNode)
        {
            var topSystemMetas = MetaDataServiceHelper.GetTopClasses(ctx);
            var nodeList = new System.Collections.Generic.List<TreeNode>();
            // Top classes are added in ascending Seq order, and that becomes their display order.
            foreach (TopClass topClass in from t in topSystemMetas
                                     orderby t.Seq
                                     select t)
            {
                // A top class with Id 5 becomes node "T5"; subsystems rebuild this same string to
                // find their parent.
                string nodeId = "T" + topClass.Id;
                string text = topClass.Name.ToString();
                TreeNode node = new TreeNode();
                node.id = nodeId;
                node.text = text;
                node.parentid = rootNode.id;
                // Each top-class node starts with an empty children list so AddSubSystemNodes can
                // append to it directly.
                node.children = new System.Collections.Generic.List<TreeNode>();
                nodeList.Add(node);
            }
            // This assigns a new list, replacing whatever children the root had before.
            rootNode.children = nodeList;
        }

        private static void AddSubSystemNodes(Context ctx, ref TreeNode rootNode)
        {
            var subSystems = BusinessDataServiceHelper.GetConsoleSubSystem(ctx);
            foreach (SubSystem subSystem in from t in subSystems
                                      orderby t.Seq
                                      select t)
            {
                string nodeId = "S" + subSystem.Id;
                string text = subSystem.Name.ToString();
                // A subsystem with TopClassID 5 looks for node "T5" among the root's direct
                // children only.
                string topClassNodeId = "T" + subSystem.TopClassID;
                var parentNode = rootNode.children.FirstOrDefault((TreeNode item) => item.id.Equals(topClassNodeId));
                // A subsystem whose top class has no node is left out of the tree.
                if (parentNode != null)
                {
                    TreeNode node = new TreeNode();
                    node.id = nodeId;
                    node.text = text;
                    node.parentid = parentNode.id;
                    parentNode.children.Add(node);
                }
            }
        }
    }
}
