/*
 * Internal enum of three expression kinds; Formula is first, so it is the default value.
 */
namespace Kingdee.BOS.Business.BusinessFlowPlugIn.WritebackRule
{
    internal enum ExpType
    {
        Formula,
        Expression,
        OnlyVariableTree
    }
}
