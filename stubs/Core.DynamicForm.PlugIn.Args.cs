// stand-in for the host platform: Kingdee.BOS.Core.DynamicForm.PlugIn.Args
using Kingdee.BOS.Core.Metadata.FormElement;
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    /// <summary>The form is being set up: what it was opened with.</summary>
    public class InitializeEventArgs : EventArgs
    {
        public InitializeEventArgs(DynamicFormOpenParameter paramter)
        {
            Paramter = paramter;
        }

        /// <summary>The form's open parameter (a <see cref="ListOpenParameter"/> for a list).</summary>
        public DynamicFormOpenParameter Paramter { get; set; }
    }

    /// <summary>A click on a bar item (of the main bar or of an entry's bar).</summary>
    public class BarItemClickEventArgs : EventArgs
    {
        public BarItemClickEventArgs(string barItemKey)
        {
            BarItemKey = barItemKey;
        }

        public string BarItemKey { get; set; }
        /// <summary>Set to stop the bar item's operation.</summary>
        public bool Cancel { get; set; }
    }

    /// <summary>A bar item's click and its operation are done.</summary>
    public class AfterBarItemClickEventArgs : EventArgs
    {
        public AfterBarItemClickEventArgs(string barItemKey)
        {
            BarItemKey = barItemKey;
        }

        public string BarItemKey { get; set; }
    }

    /// <summary>A click on a button.</summary>
    public class ButtonClickEventArgs : EventArgs
    {
        public ButtonClickEventArgs(string key)
        {
            Key = key;
        }

        public string Key { get; set; }
        public bool Cancel { get; set; }
    }

    /// <summary>The outcome of an operation: success, one line per item, and the checks that failed.</summary>
    public class FormOperationResult
    {
        public bool IsSuccess { get; set; } = true;
        public OperateResultCollection OperateResult { get; set; } = new OperateResultCollection();
        public List<ValidationErrorInfo> ValidationErrors { get; set; } = new List<ValidationErrorInfo>();
    }

    /// <summary>An operation is about to run on the given bills; cancel to stop it.</summary>
    public class BeforeDoOperationEventArgs : EventArgs
    {
        public BeforeDoOperationEventArgs(IFormOperation operation, object[] ids)
        {
            Operation = operation;
            Ids = ids;
        }

        public IFormOperation Operation { get; set; }
        /// <summary>The primary keys the operation runs on; plug-ins may narrow them.</summary>
        public object[] Ids { get; set; }
        public bool Cancel { get; set; }
        /// <summary>What the plug-ins found before the operation (failed checks make it fail).</summary>
        public FormOperationResult Result { get; set; } = new FormOperationResult();
    }

    /// <summary>An operation has run.</summary>
    public class AfterDoOperationEventArgs : EventArgs
    {
        public AfterDoOperationEventArgs(FormOperation operation, FormOperationResult operationResult, bool executeResult)
        {
            Operation = operation;
            OperationResult = operationResult;
            ExecuteResult = executeResult;
        }

        public FormOperation Operation { get; set; }
        /// <summary>The operation's outcome; null when it returned none.</summary>
        public FormOperationResult OperationResult { get; set; }
        /// <summary>True when the operation ran to its end.</summary>
        public bool ExecuteResult { get; set; }
    }

    /// <summary>A field's value changed.</summary>
    public class DataChangedEventArgs : EventArgs
    {
        public DataChangedEventArgs(Field field, string key, object newValue)
        {
            Field = field;
            Key = key;
            NewValue = newValue;
        }

        public Field Field { get; set; }
        /// <summary>The key of the changed field.</summary>
        public string Key { get; set; }
        public object NewValue { get; set; }
    }

    /// <summary>F7 was pressed on a field: cancel to open no lookup, or narrow the lookup list's filter.</summary>
    public class BeforeF7SelectEventArgs : EventArgs
    {
        public BeforeF7SelectEventArgs(string fieldKey)
        {
            FieldKey = fieldKey;
        }

        public string FieldKey { get; set; }
        public bool Cancel { get; set; }
        /// <summary>The filter of the lookup list; starts empty.</summary>
        public IRegularFilterParameter ListFilterParameter { get; set; } = new ListRegularFilterParameter();
    }

    /// <summary>Rows were picked in a lookup list; cancel to drop them.</summary>
    public class AfterF7SelectEventArgs : EventArgs
    {
        public AfterF7SelectEventArgs(string fieldKey, ListSelectedRowCollection selectRows)
        {
            FieldKey = fieldKey;
            SelectRows = selectRows;
        }

        public string FieldKey { get; set; }
        public ListSelectedRowCollection SelectRows { get; set; } = new ListSelectedRowCollection();
        public bool Cancel { get; set; }
    }

    /// <summary>A tree node was clicked, double-clicked or asks for its children.</summary>
    public class TreeNodeArgs : EventArgs
    {
        public TreeNodeArgs()
        {
        }

        public TreeNodeArgs(string nodeId)
        {
            NodeId = nodeId;
        }

        public string NodeId { get; set; }
    }

    /// <summary>A list is about to load its group tree; cancel to keep the plug-in's own tree.</summary>
    public class TreeLoadDataArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>A custom event sent from the client: its name and its argument text.</summary>
    public class CustomEventsArgs : EventArgs
    {
        public CustomEventsArgs(string eventName, string eventArgs)
        {
            EventName = eventName;
            EventArgs = eventArgs;
        }

        public string EventName { get; set; }
        public string EventArgs { get; set; }
    }

    /// <summary>The form is about to close; cancel to keep it open.</summary>
    public class BeforeClosedEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>The progress form polls: the plug-in sets the value (0 to 100) and the caption shown.</summary>
    public class QueryProgressValueEventArgs : EventArgs
    {
        public int Value { get; set; }
        public string Caption { get; set; }
    }

    /// <summary>Rows are about to be added to an entry; cancel to add none.</summary>
    public class BeforeCreateNewEntryEventArgs : EventArgs
    {
        public BeforeCreateNewEntryEventArgs(Entity entity, int rowCount)
        {
            Entity = entity;
            RowCount = rowCount;
        }

        public Entity Entity { get; set; }
        /// <summary>The number of rows to add.</summary>
        public int RowCount { get; set; } = 1;
        public bool Cancel { get; set; }
    }
}
