// stand-in for the host platform: Kingdee.BOS.Core.DynamicForm.Operation

namespace Kingdee.BOS.Core.DynamicForm.Operation
{
    /// <summary>An operation being run on a form.</summary>
    public interface IFormOperation
    {
        Kingdee.BOS.Core.Metadata.FormElement.FormOperation FormOperation { get; }
    }
}
