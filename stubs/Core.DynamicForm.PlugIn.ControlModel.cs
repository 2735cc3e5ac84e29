// stand-in for the host platform: Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.BarElement;
using Kingdee.BOS.JSON;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel
{
    /// <summary>A control on a form. Everything a plug-in sets is kept, so the view can read it back.</summary>
    public class Control
    {
        public Control()
        {
        }

        public Control(string key)
        {
            Key = key;
        }

        public string Key { get; set; }

        public bool Visible { get; set; } = true;

        public bool Enabled { get; set; } = true;

        /// <summary>The caption or text the control shows.</summary>
        public string Text { get; set; }

        /// <summary>The last value given through <see cref="SetValue(object)"/>.</summary>
        public object Value { get; set; }

        /// <summary>True once a plug-in asked for the focus on this control.</summary>
        public bool Focused { get; set; }

        /// <summary>Client-side properties set by name.</summary>
        public Dictionary<string, object> CustomProperties { get; } = new Dictionary<string, object>();

        /// <summary>Client methods invoked on the control, in order.</summary>
        public List<ControlMethodCall> InvokedMethods { get; } = new List<ControlMethodCall>();

        public void SetValue(object value)
        {
            Value = value;
        }

        public void SetFocus()
        {
            Focused = true;
        }

        public void SetCustomPropertyValue(string propertyName, object value)
        {
            CustomProperties[propertyName] = value;
        }

        public void InvokeControlMethod(string methodName, params object[] args)
        {
            InvokedMethods.Add(new ControlMethodCall(methodName, args ?? new object[0]));
        }
    }

    /// <summary>One client method invoked on a control, with its arguments.</summary>
    public class ControlMethodCall
    {
        public ControlMethodCall(string methodName, object[] args)
        {
            MethodName = methodName;
            Args = args;
        }

        public string MethodName { get; private set; }

        public object[] Args { get; private set; }
    }

    /// <summary>The editor of a field.</summary>
    public class FieldEditor : Control
    {
        /// <summary>How a text field is edited.</summary>
        public enum TextEditStyle
        {
            Default,
            TextBox
        }

        /// <summary>The edit style last set through <see cref="SetTextEditStyle"/>.</summary>
        public TextEditStyle EditStyle { get; set; } = TextEditStyle.Default;

        public void SetTextEditStyle(TextEditStyle style)
        {
            EditStyle = style;
        }
    }

    /// <summary>The editor of a combo field: keeps the items a plug-in put into the list.</summary>
    public class ComboFieldEditor : FieldEditor
    {
        public string ToolTip { get; private set; }

        public void SetToolTip(string toolTip)
        {
            ToolTip = toolTip;
        }

        public List<EnumItem> ComboItems { get; } = new List<EnumItem>();

        public void SetComboItems(List<EnumItem> items)
        {
            ComboItems.Clear();
            if (items != null) ComboItems.AddRange(items);
        }
    }

    /// <summary>The editor of a combo field whose items the plug-in supplies itself.</summary>
    public class PrivateComboFieldEditor : FieldEditor
    {
        public List<PrivateEnumItem> ComboItems { get; } = new List<PrivateEnumItem>();

        public void SetComboItems(List<PrivateEnumItem> items)
        {
            ComboItems.Clear();
            if (items != null) ComboItems.AddRange(items);
        }
    }

    public class ProgressBar : Control
    {
        /// <summary>The progress shown, in percent.</summary>
        public int Progress { get; set; }

        /// <summary>True once started: the client then polls the form for progress.</summary>
        public bool Started { get; set; }

        public void Start(int value)
        {
            Started = true;
            Progress = value;
        }

        public void SetValue(int value)
        {
            Progress = value;
            Value = value;
        }
    }

    public class Button : Control
    {
    }

    /// <summary>The main menu of a form: keeps the bar items a plug-in added.</summary>
    public class MenuControl : Control
    {
        public List<MenuBarItemAdded> AddedItems { get; } = new List<MenuBarItemAdded>();

        /// <summary>Adds a bar item next to the item with the key given.</summary>
        public void AddMenuBarItem(BarButtonItem item, string nearItemKey)
        {
            AddedItems.Add(new MenuBarItemAdded(item, nearItemKey));
            Kingdee.BOS.Host.HostOutput.Write("menu item added: " + item.Key + " " + item.Caption + " (next to " + nearItemKey + ")");
        }
    }

    /// <summary>A bar item added to a menu, and the key of the item it was placed next to.</summary>
    public class MenuBarItemAdded
    {
        public MenuBarItemAdded(BarButtonItem item, string nearItemKey)
        {
            Item = item;
            NearItemKey = nearItemKey;
        }

        public BarButtonItem Item { get; private set; }

        public string NearItemKey { get; private set; }
    }

    /// <summary>The flow chart control: keeps the chart data it was given.</summary>
    public class WorkflowChart : Control
    {
        public WorkflowChartMetaData ChartData { get; set; }

        public void SetDesignerXml(WorkflowChartMetaData data)
        {
            ChartData = data;
            Value = data == null ? null : data.DesignerXml;
        }

        public void Clear()
        {
            ChartData = null;
            Value = null;
        }
    }

    /// <summary>A text editor that offers variables: keeps the variable list it was given.</summary>
    public class WorkflowDynamicText : Control
    {
        public JSONArray PropertyData { get; set; }

        public void SetPropertyData(JSONArray data)
        {
            PropertyData = data;
            Value = data;
        }
    }

    /// <summary>The grid of an entry: keeps header captions, cell colours and the selected rows.</summary>
    public class EntryGrid : Control
    {
        /// <summary>Column key to header caption, as set by plug-ins.</summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        /// <summary>Fore colours set on cells, in order.</summary>
        public List<GridCellColor> ForeColors { get; } = new List<GridCellColor>();

        /// <summary>The row indexes the user selected.</summary>
        public List<int> SelectedRows { get; } = new List<int>();

        public void UpdateHeader(string key, string caption)
        {
            Headers[key] = caption;
        }

        public void SetForecolor(string key, string color, int row)
        {
            ForeColors.Add(new GridCellColor(key, color, row));
        }

        public int[] GetSelectedRows()
        {
            return SelectedRows.ToArray();
        }
    }

    /// <summary>A colour set on one cell of a grid.</summary>
    public class GridCellColor
    {
        public GridCellColor(string key, string color, int row)
        {
            Key = key;
            Color = color;
            Row = row;
        }

        public string Key { get; private set; }

        public string Color { get; private set; }

        public int Row { get; private set; }
    }

    /// <summary>A chart: keeps its type, legend tooltip and series.</summary>
    public class ChartControl : Control
    {
        public string ChartType { get; set; }

        public string LegendToolTip { get; set; }

        public List<KDChartSeries> Series { get; } = new List<KDChartSeries>();

        public void SetChartType(string chartType)
        {
            ChartType = chartType;
        }

        public void SetLegendToolTip(string toolTip)
        {
            LegendToolTip = toolTip;
        }

        public void SetSeriersPoints(Collection<KDChartSeries> series)
        {
            Series.Clear();
            if (series != null) Series.AddRange(series);
            foreach (KDChartSeries item in Series)
            {
                Kingdee.BOS.Host.HostOutput.Write("chart " + Key + " " + LegendToolTip + ": " + item.DisplayName + " " + string.Join(", ", item.Points.Select(p => Kingdee.BOS.Host.HostView.FormatValue(p.XText ?? p.XValue) + "=" + Kingdee.BOS.Host.HostView.FormatValue(p.YValue))));
            }
        }
    }

    public class KDChartSeries
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public Collection<KDChartSeriesPoint> Points { get; set; } = new Collection<KDChartSeriesPoint>();
    }

    public class KDChartSeriesPoint
    {
        public object XValue { get; set; }

        public object YValue { get; set; }

        /// <summary>The label of the point on the x axis.</summary>
        public object XText { get; set; }
    }

    public class TabControl : Control
    {
        private int _selectedIndex;

        /// <summary>The tab page shown (a form shown in the tab adds a page and selects it); each change is printed.</summary>
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set { _selectedIndex = value; Kingdee.BOS.Host.HostOutput.Write("tab " + Key + ": page " + value); }
        }
    }

    /// <summary>A tree: keeps the nodes, expansion, selection and checks a plug-in set.</summary>
    public class TreeView : Control
    {
        public TreeNode RootNode { get; set; }

        public bool RootVisible { get; set; } = true;

        public bool Expanded { get; set; }

        /// <summary>Top-level nodes set through <see cref="SetNodes"/> with no parent.</summary>
        public List<TreeNode> Nodes { get; } = new List<TreeNode>();

        /// <summary>Child nodes set through <see cref="SetNodes"/> under a parent id.</summary>
        public Dictionary<string, List<TreeNode>> ChildNodes { get; } = new Dictionary<string, List<TreeNode>>();

        /// <summary>Nodes refreshed through <see cref="RefreshNode"/>, by id.</summary>
        public Dictionary<string, TreeNode> RefreshedNodes { get; } = new Dictionary<string, TreeNode>();

        public List<string> ExpandedNodeIds { get; } = new List<string>();

        public string SelectedNodeId { get; set; }

        /// <summary>A node a plug-in selected, that the client reports back as clicked once the action ends.</summary>
        public string ClickToReport { get; set; }

        public List<string> CheckedNodeIds { get; } = new List<string>();

        public void SetRootNode(TreeNode root)
        {
            RootNode = root;
        }

        public void SetRootVisible(bool isShow)
        {
            RootVisible = isShow;
        }

        public void SetExpanded(bool isExpand)
        {
            Expanded = isExpand;
        }

        /// <summary>The same as <see cref="SetExpanded(bool)"/>; callers also name the flag <c>expanded</c>.</summary>
        public void SetExpanded(bool expanded, string nodeId = null)
        {
            if (nodeId == null)
            {
                Expanded = expanded;
            }
            else if (expanded)
            {
                ExpandNode(nodeId);
            }
            else
            {
                ExpandedNodeIds.Remove(nodeId);
            }
        }

        public void SetNodes(string parentId, List<TreeNode> nodes)
        {
            List<TreeNode> target;
            if (string.IsNullOrEmpty(parentId))
            {
                target = Nodes;
            }
            else if (!ChildNodes.TryGetValue(parentId, out target))
            {
                target = new List<TreeNode>();
                ChildNodes[parentId] = target;
            }
            target.Clear();
            if (nodes != null) target.AddRange(nodes);
        }

        public void RefreshNode(string nodeId, TreeNode node)
        {
            RefreshedNodes[nodeId] = node;
        }

        public void ExpandNode(string nodeId)
        {
            if (!ExpandedNodeIds.Contains(nodeId)) ExpandedNodeIds.Add(nodeId);
        }

        public void Select(string nodeId)
        {
            SelectedNodeId = nodeId;
            ClickToReport = nodeId;
        }

        public void SetNodesChecked(string nodeId)
        {
            if (!CheckedNodeIds.Contains(nodeId)) CheckedNodeIds.Add(nodeId);
        }

        public void ClearAllNode()
        {
            RootNode = null;
            Nodes.Clear();
            ChildNodes.Clear();
            RefreshedNodes.Clear();
            ExpandedNodeIds.Clear();
            CheckedNodeIds.Clear();
            SelectedNodeId = null;
        }
    }

    /// <summary>A list box control: its value is the item list, a <see cref="JSONArray"/>.</summary>
    public class ListView : Control
    {
        public bool AutoScroll { get; set; } = true;

        public void SetAutoScroll(bool autoScroll)
        {
            AutoScroll = autoScroll;
        }
    }
}
