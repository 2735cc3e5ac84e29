/*
 * Serves as the base for designer dialogs that edit one flow element of type T. OnInitialize turns
 * the "inputData" parameter, a JSON string holding base64-encoded XML, into a T kept in
 * _bfElement. On the save button, the subclass's GetValue first copies the form values back into
 * that element. The element is then serialized to XML, re-encoded to base64 and returned to the
 * caller as the dialog's data with an OK result. The cancel button closes the dialog with a Cancel
 * result and no data.
 */
using Kingdee.BOS.Core.BusinessFlow.Extend;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Resource;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Serialization;
using Kingdee.BOS.Core.BusinessFlow;
using Newtonsoft.Json;
using Kingdee.BOS.Core.BusinessFlow.Element;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.DynamicForm;
using System;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Designer
{
    public class DesignBaseEdit<T> : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Stays at its default (null for reference types) when no "inputData" parameter was
        /// passed, so subclasses check BFElement for null before using it.
        /// </summary>
        private T _bfElement = default(T);

        protected T BFElement
        {
            get { return _bfElement; }
        } 

        public override void OnInitialize(InitializeEventArgs e)
        {
            var customParam = e.Paramter.GetCustomParameter("inputData");
            if (customParam == null)
            {
                return;
            }
            var param = customParam.ToString();
            // The parameter arrives as a JSON string literal, so it is unwrapped to the plain
            // base64 text first. The decode steps here are the reverse of the encode steps on
            // save.
            string base64Flow = JsonConvert.DeserializeObject<string>(param);
            string xml = FlowElement.DeserializeFromBase64(base64Flow);
            DcxmlSerializer serializer = FlowElement.GetDcxmlSerializer();
            _bfElement = (T)serializer.DeserializeFromString(xml, null);
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // Upper-casing the key makes the button match ignore case.
            switch (e.BarItemKey.ToUpper())
            {
                case "TBSAVE":
                    {
                        // A false result from the subclass hook stops the save: the dialog stays
                        // open and no data is returned.
                        if (!GetValue())
                            return;

                        View.SetClientDialogResult(MessageBoxResult.OK);
                        //1.把bfelement转为string 
                        DcxmlSerializer serializer = FlowElement.GetDcxmlSerializer();
                        string xml = serializer.SerializeToString(_bfElement, null);
                        //2.将xml转为base64输出
                        string base64Flow = FlowElement.SerializeToBase64(xml);

                        View.SetClientReturnData(base64Flow);

                        View.Close();

                    }
                    break;
                case "TBCANCEL":
                    View.SetClientDialogResult(MessageBoxResult.Cancel);
                    View.Close();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Hook for subclasses to copy edited values into BFElement before it is serialized.
        /// Returning false cancels the save.
        /// </summary>
        protected virtual bool GetValue()
        {          
            return true;
        }  
    }
}
