// stand-in for the host platform: Kingdee.BOS.Core.List.PlugIn

namespace Kingdee.BOS.Core.List.PlugIn
{
    /// <summary>Raises a list's view events on its plug-ins.</summary>
    public class ListViewPlugInProxy : Kingdee.BOS.Core.DynamicForm.PlugIn.DynamicFormViewPlugInProxy { }

    /// <summary>Raises a list's model events on its plug-ins.</summary>
    public class ListModelPlugInProxy : Kingdee.BOS.Core.DynamicForm.PlugIn.DynamicFormModelPlugInProxy { }
}
