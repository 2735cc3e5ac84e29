// stand-in for the host platform: the system parameter frame (it shows a parameter form as its child) and the operation that adds an entry row
using System;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.ServiceHelper;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Host
{
    /// <summary>
    /// The host's system parameter frame: once bound it shows the parameter form its form file names
    /// ("parameterForm") as its child, with the data centre's parameters (the row of organisation 0) when
    /// they exist, else new ones.
    /// </summary>
    public class SysParameterFramePlugIn : AbstractDynamicFormPlugIn
    {
        public override void AfterBindData(EventArgs e)
        {
            FormInfo info = FormRegistry.GetFormInfo((string)((HostView)View).Info.Json["parameterForm"]);
            Core.Metadata.BusinessInfo bi = info.Metadata.BusinessInfo;
            object pk = HostDatabase.ExecuteScalar("SELECT " + FormSupport.PkColumn(bi) + " FROM " + FormSupport.HeadTable(bi) + " WHERE FORGID = @org", new[] { new SqlParam("@org", KDDbType.Int64, 0) });
            View.ShowForm(new BillShowParameter { FormId = info.Id, PKey = Convert.ToString(pk, CultureInfo.InvariantCulture), Status = pk == null ? OperationStatus.ADDNEW : OperationStatus.EDIT });
        }
    }

    /// <summary>The operation NewEntry: adds a row to the entry the user is on (else the one its form file names, "entity"; else the first entry) unless BeforeCreateNewEntryRow refuses.</summary>
    public static class NewEntryOperation
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            FormRuntime.OperationServices["NewEntry"] = (view, ids) =>
            {
                JObject op = (view.Info.Json["operations"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(o => "NewEntry".Equals((string)o["key"], StringComparison.OrdinalIgnoreCase));
                Entity entity = view.UserEntryKey != null ? view.BusinessInfo.GetEntity(view.UserEntryKey)
                    : op != null && op["entity"] != null ? view.BusinessInfo.GetEntity((string)op["entity"]) : view.BusinessInfo.Entrys.FirstOrDefault(x => x is EntryEntity);
                BeforeCreateNewEntryEventArgs e = new BeforeCreateNewEntryEventArgs(entity, 1);
                try
                {
                    view.Raise(p => p.BeforeCreateNewEntryRow(e));
                }
                catch (KDException ex)
                {
                    view.ShowErrMessage(ex.Message);
                    e.Cancel = true;
                }
                if (!e.Cancel) view.Model.CreateNewEntryRow(entity.Key);
                return new FormOperationResult { IsSuccess = !e.Cancel };
            };
        }
    }
}
