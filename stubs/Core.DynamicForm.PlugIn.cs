// stand-in for the host platform: Kingdee.BOS.Core.DynamicForm.PlugIn

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public class DynamicFormModelPlugInProxy { }
    public class DynamicFormViewPlugInProxy { }
}
