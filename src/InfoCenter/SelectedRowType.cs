/*
 * Internal enum of four row-selection cases; None is first, so it is the enum's default value.
 */
namespace Kingdee.BOS.Business.BusinessFlowPlugIn.InfoCenter
{
    internal enum SelectedRowType
    {
        None,
        OnlyOne,
        MulSelected,
        NoParentView
    }
}
