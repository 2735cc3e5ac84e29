// stand-in for the host platform: the plug-in base classes the host raises its events on
using System;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List.PlugIn.Args;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public abstract class AbstractDynamicFormPlugIn
    {
        public Kingdee.BOS.Core.DynamicForm.IDynamicFormView View { get; set; }
        public Kingdee.BOS.Core.DynamicForm.IDataModel Model { get; set; }
        public Context Context { get; set; }

        public virtual void OnInitialize(InitializeEventArgs e) { }
        public virtual void AfterCreateNewData(EventArgs e) { }
        public virtual void AfterLoadData(EventArgs e) { }
        public virtual void BeforeBindData(EventArgs e) { }
        public virtual void AfterBindData(EventArgs e) { }
        public virtual void DataChanged(DataChangedEventArgs e) { }
        public virtual void ButtonClick(ButtonClickEventArgs e) { }
        public virtual void BarItemClick(BarItemClickEventArgs e) { }
        public virtual void AfterBarItemClick(AfterBarItemClickEventArgs e) { }
        public virtual void EntryBarItemClick(BarItemClickEventArgs e) { }
        public virtual void BeforeDoOperation(BeforeDoOperationEventArgs e) { }
        public virtual void AfterDoOperation(AfterDoOperationEventArgs e) { }
        public virtual void BeforeF7Select(BeforeF7SelectEventArgs e) { }
        public virtual void AfterF7Select(AfterF7SelectEventArgs e) { }
        public virtual void TreeNodeClick(TreeNodeArgs e) { }
        public virtual void TreeNodeDoubleClick(TreeNodeArgs e) { }
        public virtual void CustomEvents(CustomEventsArgs e) { }
        public virtual void BeforeClosed(BeforeClosedEventArgs e) { }
        public virtual void OnQueryProgressValue(QueryProgressValueEventArgs e) { }
        public virtual void BeforeCreateNewEntryRow(BeforeCreateNewEntryEventArgs e) { }
        public virtual System.Collections.Generic.List<Kingdee.BOS.Core.Metadata.TreeNode> GetTreeViewData(TreeNodeArgs treeNodeArgs) { return null; }
    }
}

namespace Kingdee.BOS.Core.Bill.PlugIn
{
    public abstract class AbstractBillPlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
    }
}

namespace Kingdee.BOS.Core.List.PlugIn
{
    public abstract class AbstractListPlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        /// <summary>The list view the plug-in is attached to (the same object as the base class's View).</summary>
        public new Kingdee.BOS.Core.List.IListView View
        {
            get { return base.View as Kingdee.BOS.Core.List.IListView; }
            set { base.View = (Kingdee.BOS.Core.DynamicForm.IDynamicFormView)value; }
        }

        public Kingdee.BOS.Core.List.IListView ListView
        {
            get { return View; }
        }

        public virtual void PrepareFilterParameter(FilterArgs e) { }
        public virtual void TreeLoadData(TreeLoadDataArgs e) { }
        public virtual void ListRowDoubleClick(ListRowDoubleClickArgs e) { }
        public virtual void FormatCellValue(FormatCellValueArgs args) { }
    }
}
