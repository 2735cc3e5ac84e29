/*
 * Backs the dialog that adds a business flow. OnInitialize reads two custom parameters into
 * fields, and AfterCreateNewData copies the category into FProcessTypeId. After a successful save,
 * AfterDoOperation either hands the new primary key back to the caller (when opened as
 * Designer_Add) or opens the flow designer on the parent view, then closes the dialog.
 */
using System;

using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Environment;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.DynamicForm.PlugIn;

using Kingdee.BOS.Contracts;
using Kingdee.BOS.KSql;


using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.FieldOperation;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Metadata.FormElement;

using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.BarElement;


using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.BusinessFlow;

using Kingdee.BOS.Resource;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Newtonsoft.Json;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn
{
	public class FlowAddEdit : AbstractBillPlugIn
	{
		/// <summary>
		/// Holds the decoded inputData parameter and stays empty when it is absent, so a save then
		/// takes the branch that opens the designer.
		/// </summary>
		private string _actionFrom = "";

		private string _businessFlowCategory = "";

		public override void OnInitialize(InitializeEventArgs e)
		{
			base.OnInitialize(e);
			if (e.Paramter.GetCustomParameter("inputData") != null)
			{
				_actionFrom = e.Paramter.GetCustomParameter("inputData").ToString();
				// The parameter carries a JSON string literal, so a raw value "\"Designer_Add\""
				// becomes Designer_Add here.
				_actionFrom = JsonConvert.DeserializeObject<string>(_actionFrom);
			}
			if (e.Paramter.GetCustomParameter("BusinessFlowCategory") != null)
			{
				_businessFlowCategory = e.Paramter.GetCustomParameter("BusinessFlowCategory").ToString();
			}
		}

		public override void AfterCreateNewData(EventArgs e)
		{
			base.AfterCreateNewData(e);
			if (!string.IsNullOrWhiteSpace(_businessFlowCategory))
			{
				Model.SetValue("FProcessTypeId", _businessFlowCategory);
			}
		}

		public override void AfterDoOperation(AfterDoOperationEventArgs e)
		{
			base.AfterDoOperation(e);
			// A failed operation stops here; a null OperationResult passes on to the checks below.
			if (e.OperationResult != null && !e.OperationResult.IsSuccess)
			{
				return;
			}
			if (e.Operation.Operation.Equals("save", StringComparison.OrdinalIgnoreCase) && e.OperationResult.IsSuccess)
			{
				if (_actionFrom.Equals("Designer_Add", StringComparison.OrdinalIgnoreCase))
				{
					// For Designer_Add the caller receives OK and the new primary key as return
					// data, and no designer window is opened.
					View.SetClientDialogResult(MessageBoxResult.OK);
					View.SetClientReturnData(View.Model.GetPKValue().ToString());
				}
				else
				{
					// The designer, the refresh and the client action all target the parent view
					// because this dialog is closed right after.
					OpenProcDesignWindow();
					View.ParentFormView.Refresh();
					View.SendDynamicFormAction(View.ParentFormView);
				}
				View.Close();
			}
			else if (e.Operation.Operation.Equals("close", StringComparison.OrdinalIgnoreCase) && e.ExecuteResult)
			{
				View.SetClientDialogResult(MessageBoxResult.Cancel);
			}
		}

		private void OpenProcDesignWindow()
		{
			object pKValue = View.Model.GetPKValue();
			string procDefId;
			// The designer opens only when the primary key is a string; any other key type skips
			// it.
			if ((procDefId = pKValue as string) != null)
			{
				PlugInHelper.OpenDesignerWindow(View.ParentFormView, "Add", procDefId);
			}
		}
	}
}
