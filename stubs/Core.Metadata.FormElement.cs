// stand-in for the host platform: Kingdee.BOS.Core.Metadata.FormElement
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.BusinessFlow;

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    /// <summary>The form element of a form's metadata: id, primary key, link set, operations and plug-ins.</summary>
    public class Form : Element
    {
        /// <summary>The primary key column of the head table.</summary>
        public string PkFieldName { get; set; } = "FID";

        /// <summary>The link entities of the form (how its rows link to upstream rows).</summary>
        public LinkTableSet LinkSet { get; set; } = new LinkTableSet();

        /// <summary>0 when the form has no permission control.</summary>
        public int SupportPermissionControl { get; set; }

        /// <summary>The form's operations by operation key (case-insensitive).</summary>
        public Dictionary<string, FormOperation> Operations { get; set; } = new Dictionary<string, FormOperation>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The plug-ins of the form's bill view.</summary>
        public List<PlugInElement> PlugIns { get; set; } = new List<PlugInElement>();

        /// <summary>The plug-ins of the form's list view.</summary>
        public List<PlugInElement> ListPlugIns { get; set; } = new List<PlugInElement>();

        /// <summary>The operation with this key, or null.</summary>
        public FormOperation GetOperation(string key)
        {
            FormOperation operation;
            return key != null && Operations.TryGetValue(key, out operation) ? operation : null;
        }

        /// <summary>A new list of the list plug-ins, in their order.</summary>
        public List<PlugInElement> CreateListPlugIns()
        {
            return ListPlugIns.OrderBy(p => p.OrderIndex).ToList();
        }
    }

    /// <summary>An operation of a form: its key (e.g. "Save"), its name and the question asked before it runs (null for none).</summary>
    public class FormOperation
    {
        public string Operation { get; set; }
        public LocaleValue OperationName { get; set; } = new LocaleValue();
        public LocaleValue ConfirmInfo { get; set; }
    }

    /// <summary>A plug-in a form names: its class and its place in the order.</summary>
    public class PlugInElement
    {
        public string ClassName { get; set; }
        public int OrderIndex { get; set; }
    }
}
