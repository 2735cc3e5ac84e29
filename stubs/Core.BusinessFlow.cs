// stand-in for the host platform: Kingdee.BOS.Core.BusinessFlow
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Kingdee.BOS.Core.BusinessFlow.Extend;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Serialization;
using Newtonsoft.Json;

namespace Kingdee.BOS.Core.BusinessFlow
{
    #region the flow model: a flow, its nodes and lines, as the designer edits them

    /// <summary>A business flow definition: its nodes and the lines between them.</summary>
    public class FlowElement
    {
        public string Id { get; set; }
        public string Number { get; set; }

        [XmlIgnore]
        public LocaleValue Name { get; set; } = new LocaleValue();

        [XmlIgnore]
        public LocaleValue Description { get; set; } = new LocaleValue();

        /// <summary>The entry bill of the flow.</summary>
        public string ObjectTypeId { get; set; }

        public List<NodeElement> Nodes { get; set; } = new List<NodeElement>();
        public List<LineElement> Lines { get; set; } = new List<LineElement>();

        [XmlArray("Name"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] NameXml { get { return LocaleText.From(Name); } set { Name = LocaleText.To(value); } }

        [XmlArray("Description"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] DescriptionXml { get { return LocaleText.From(Description); } set { Description = LocaleText.To(value); } }

        /// <summary>Checks the flow's structure: it has nodes, every bill node names its form, every line joins two nodes of the flow.</summary>
        public virtual void Validate(ValidationResult result)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (Nodes.Count == 0)
            {
                result.AddError("节点", "当前流程未包含任何节点信息");
                return;
            }
            foreach (BillNodeElement node in Nodes.OfType<BillNodeElement>())
            {
                if (string.IsNullOrWhiteSpace(node.FormId))
                {
                    result.AddError("节点", string.Format("节点“{0}”未指定单据", DisplayText(node.DisplayName, node.Id)));
                }
            }
            HashSet<string> nodeIds = new HashSet<string>(Nodes.Where(n => n.Id != null).Select(n => n.Id), StringComparer.OrdinalIgnoreCase);
            foreach (LineElement line in Lines)
            {
                if (line.SourceNodeId == null || line.TargetNodeId == null
                    || !nodeIds.Contains(line.SourceNodeId) || !nodeIds.Contains(line.TargetNodeId))
                {
                    result.AddError("连线", string.Format("连线“{0}”的起点或终点节点不存在", DisplayText(line.DisplayName, line.Id)));
                }
            }
        }

        private static string DisplayText(LocaleValue name, string id)
        {
            string text = name == null ? null : name.ToString();
            return string.IsNullOrWhiteSpace(text) ? id : text;
        }

        /// <summary>The serializer for flow elements (flows, nodes, lines and their designer wrappers).</summary>
        public static DcxmlSerializer GetDcxmlSerializer()
        {
            return new DcxmlSerializer(typeof(FlowElement), typeof(NodeElement), typeof(BillNodeElement), typeof(PartnerFlowNodeElement),
                typeof(LineElement), typeof(FlowExtend), typeof(NodeExtend), typeof(LineExtend));
        }

        /// <summary>Encodes text (UTF-8) as base64; null stays null.</summary>
        public static string SerializeToBase64(string text)
        {
            return text == null ? null : System.Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>Decodes base64 back to the UTF-8 text; null or blank gives the input back.</summary>
        public static string DeserializeFromBase64(string base64)
        {
            if (string.IsNullOrWhiteSpace(base64)) return base64;
            return Encoding.UTF8.GetString(System.Convert.FromBase64String(base64));
        }
    }

    /// <summary>A node of a flow.</summary>
    [XmlInclude(typeof(BillNodeElement))]
    [XmlInclude(typeof(PartnerFlowNodeElement))]
    public class NodeElement
    {
        public string Id { get; set; }

        [XmlIgnore]
        public LocaleValue DisplayName { get; set; } = new LocaleValue();

        [XmlArray("DisplayName"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] DisplayNameXml { get { return LocaleText.From(DisplayName); } set { DisplayName = LocaleText.To(value); } }
    }

    /// <summary>A node standing for a bill form.</summary>
    public class BillNodeElement : NodeElement
    {
        public string FormId { get; set; }
        public bool IsTerminateBusiness { get; set; }
    }

    /// <summary>A node standing for another (partner) business flow.</summary>
    public class PartnerFlowNodeElement : NodeElement
    {
        public string BusinessFlowId { get; set; }
    }

    /// <summary>A line from one node to another, with the write-back rules it runs and the message it sends.</summary>
    public class LineElement
    {
        private readonly List<string> _writeBackRuleIds = new List<string>();

        public string Id { get; set; }
        public string SourceNodeId { get; set; }
        public string TargetNodeId { get; set; }

        [XmlIgnore]
        public LocaleValue DisplayName { get; set; } = new LocaleValue();

        public bool IsJumpLine { get; set; }

        /// <summary>The write-back rule ids; <see cref="WriteBackRuleIdString"/> is the same list joined by commas.</summary>
        [XmlIgnore, JsonIgnore]
        public List<string> WriteBackRuleIds
        {
            get { return _writeBackRuleIds; }
        }

        public string WriteBackRuleIdString
        {
            get { return string.Join(",", _writeBackRuleIds); }
            set
            {
                _writeBackRuleIds.Clear();
                if (string.IsNullOrWhiteSpace(value)) return;
                foreach (string id in value.Split(','))
                {
                    if (!string.IsNullOrWhiteSpace(id)) _writeBackRuleIds.Add(id.Trim());
                }
            }
        }

        public LineMessage Message { get; set; } = new LineMessage();

        [XmlArray("DisplayName"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] DisplayNameXml { get { return LocaleText.From(DisplayName); } set { DisplayName = LocaleText.To(value); } }
    }

    /// <summary>The message a line sends: title, content and receivers.</summary>
    public class LineMessage
    {
        public Argument Title { get; set; }
        public Argument Content { get; set; }
        public List<Member> Receivers { get; set; } = new List<Member>();
    }

    /// <summary>A receiver of a line message.</summary>
    [XmlInclude(typeof(UserMember))]
    [XmlInclude(typeof(RoleMember))]
    public class Member
    {
        public string Id { get; set; }
    }

    public class UserMember : Member
    {
        public string UserId { get; set; }
    }

    public class RoleMember : Member
    {
        public string RoleId { get; set; }
    }

    /// <summary>How a dynamic-text placeholder names the people it stands for.</summary>
    public enum ParticipantType
    {
        OptionalUser,
        SpecificUser,
        Staff,
        Position,
        Contacts
    }

    /// <summary>An argument given by an expression.</summary>
    [XmlInclude(typeof(StringInArgument))]
    public class Argument
    {
        public FlowExpression Expression { get; set; }
    }

    /// <summary>A text argument.</summary>
    public class StringInArgument : Argument
    {
    }

    /// <summary>The base of argument expressions.</summary>
    [XmlInclude(typeof(ConstExpression))]
    public abstract class FlowExpression
    {
    }

    /// <summary>An expression holding a constant.</summary>
    public class ConstExpression : FlowExpression
    {
        public ConstExpression()
        {
        }

        public ConstExpression(object value)
        {
            ConstStorage.SetValue(value);
        }

        public ConstStorage ConstStorage { get; set; } = new ConstStorage();
    }

    /// <summary>The stored value of a constant expression.</summary>
    public class ConstStorage
    {
        public object Value { get; set; }

        public object GetValue()
        {
            return Value;
        }

        public void SetValue(object value)
        {
            Value = value;
        }
    }

    /// <summary>One language's text of a multi-language value, as written in XML.</summary>
    public class LocaleText
    {
        [XmlAttribute("lcid")]
        public int Lcid { get; set; }

        [XmlText]
        public string Text { get; set; }

        internal static LocaleText[] From(LocaleValue value)
        {
            if (value == null) return null;
            return value.Select(p => new LocaleText { Lcid = p.Key, Text = p.Value }).ToArray();
        }

        internal static LocaleValue To(LocaleText[] items)
        {
            if (items == null) return null;
            LocaleValue value = new LocaleValue();
            foreach (LocaleText item in items) value[item.Lcid] = item.Text ?? string.Empty;
            return value;
        }
    }

    #endregion

    #region the stored flow and its versions

    /// <summary>A flow definition as stored (T_BF_PROCDEF): its kernel XML and, once read, the flow itself.</summary>
    public class BusinessflowModel
    {
        public string Id { get; set; }
        public string Number { get; set; }

        [XmlIgnore]
        public LocaleValue Name { get; set; } = new LocaleValue();

        public string ObjectTypeId { get; set; }

        /// <summary>The flow as XML (see <see cref="FlowElement.GetDcxmlSerializer"/>).</summary>
        public string KernelXml { get; set; }

        /// <summary>The chart the designer draws.</summary>
        public string DesignerXml { get; set; }

        [XmlIgnore, JsonIgnore]
        public FlowElement Definition { get; set; }

        [XmlArray("Name"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] NameXml { get { return LocaleText.From(Name); } set { Name = LocaleText.To(value); } }
    }

    /// <summary>A published version of a flow (T_BF_DEFVERSION).</summary>
    public class BusinessFlowVersionMetadata
    {
        public string Id { get; set; }

        /// <summary>The id the version was stored under; blank for a version never saved.</summary>
        public string OldId { get; set; }

        [XmlIgnore]
        public LocaleValue Name { get; set; } = new LocaleValue();

        [XmlIgnore]
        public LocaleValue Description { get; set; } = new LocaleValue();

        public int ModelTypeId { get; set; }

        /// <summary>The flow definition the version was published from.</summary>
        public string ProcDefId { get; set; }

        public string NVersion { get; set; }
        public string ObjectTypeId { get; set; }
        public FlowElement Flow { get; set; }
        public string DesignerXml { get; set; }
        public ISV ISV { get; set; }
        public int Status { get; set; }
        public bool IsDefault { get; set; }

        [XmlArray("Name"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] NameXml { get { return LocaleText.From(Name); } set { Name = LocaleText.To(value); } }

        [XmlArray("Description"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] DescriptionXml { get { return LocaleText.From(Description); } set { Description = LocaleText.To(value); } }
    }

    /// <summary>The data a workflow chart control draws.</summary>
    public class WorkflowChartMetaData
    {
        public string DesignerXml { get; set; }
    }

    /// <summary>Collects the errors found by <see cref="FlowElement.Validate"/>.</summary>
    public class ValidationResult
    {
        public List<ValidationError> Errors { get; } = new List<ValidationError>();

        public void AddError(string name, string message)
        {
            Errors.Add(new ValidationError { Name = name, Message = message });
        }

        /// <summary>One failed operate result per error; none when the flow is valid.</summary>
        public OperateResultCollection GetOperateResult()
        {
            // OperateResult / OperateResultCollection belong to the form runtime's part of the
            // stand-in; they are reached late-bound here so this file does not depend on their shape.
            dynamic results = new OperateResultCollection();
            foreach (ValidationError error in Errors)
            {
                dynamic item = new OperateResult();
                item.Name = error.Name;
                item.Message = error.Message;
                item.SuccessStatus = false;
                results.Add(item);
            }
            return results;
        }
    }

    public class ValidationError
    {
        public string Name { get; set; }
        public string Message { get; set; }
    }

    #endregion

    #region write-back rules

    /// <summary>How excess quantities are checked; in the order of the designer's combo.</summary>
    public enum ExcessCheckType
    {
        Forbid,
        Warning,
        GiveWarningWhilePushAgain,
        SelectCheckTypeByCondition
    }

    public enum WriteBackType
    {
        Add,
        Lessen,
        Cover
    }

    public enum DistributeType
    {
        TopDown,
        Weight
    }

    public enum BillClosePolicy
    {
        AllRowsClosed,
        OneRowClosed
    }

    /// <summary>What a covered field gets back when its write-back is undone.</summary>
    public enum EWriteBackFallbackValue
    {
        NotProcess,
        Clear,
        FieldDefaultValue
    }

    /// <summary>The network control a write-back rule runs under (stored as its int value).</summary>
    public enum WBNetWorkCtrlType
    {
        OnlyWBCtrl = 1,
        ResetWBCtrl
    }

    /// <summary>A write-back rule as stored (model type 780): identity, owner, status and the rule itself.</summary>
    public class WriteBackRuleMetadata
    {
        public string Id { get; set; }

        /// <summary>The id the rule was stored under; blank for a rule never saved.</summary>
        [XmlIgnore]
        public string OldId { get; set; }

        [XmlIgnore]
        public string OldLayoutViewId { get; set; }

        [XmlIgnore]
        public LocaleValue Name { get; set; } = new LocaleValue();

        [XmlIgnore]
        public LocaleValue Description { get; set; } = new LocaleValue();

        public int ModelTypeId { get; set; } = 780;
        public ISV ISV { get; set; }
        public string PackageId { get; set; }

        /// <summary>"A" enabled, "Z" not yet enabled.</summary>
        public string ForbidStatus { get; set; }

        public WriteBackRuleElement Rule { get; set; } = new WriteBackRuleElement();

        /// <summary>The downstream form, kept on <see cref="Rule"/>.</summary>
        [XmlIgnore, JsonIgnore]
        public string TargetFormId
        {
            get { return Rule == null ? null : Rule.TargetFormId; }
            set { EnsureRule().TargetFormId = value; }
        }

        /// <summary>The upstream form, kept on <see cref="Rule"/>.</summary>
        [XmlIgnore, JsonIgnore]
        public string SourceFormId
        {
            get { return Rule == null ? null : Rule.SourceFormId; }
            set { EnsureRule().SourceFormId = value; }
        }

        [XmlArray("Name"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] NameXml { get { return LocaleText.From(Name); } set { Name = LocaleText.To(value); } }

        [XmlArray("Description"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] DescriptionXml { get { return LocaleText.From(Description); } set { Description = LocaleText.To(value); } }

        private WriteBackRuleElement EnsureRule()
        {
            if (Rule == null) Rule = new WriteBackRuleElement();
            return Rule;
        }

        /// <summary>A deep copy: the rule and every multi-language text are copied; the ISV is shared.</summary>
        public object Clone()
        {
            WriteBackRuleMetadata copy = (WriteBackRuleMetadata)MemberwiseClone();
            copy.Name = CopyOf(Name);
            copy.Description = CopyOf(Description);
            copy.Rule = Rule == null ? null : Rule.Clone();
            return copy;
        }

        internal static LocaleValue CopyOf(LocaleValue value)
        {
            if (value == null) return null;
            LocaleValue copy = new LocaleValue();
            foreach (KeyValuePair<int, string> item in value) copy[item.Key] = item.Value;
            return copy;
        }
    }

    /// <summary>The rule of a write-back: when it applies, what it writes to which upstream field, and its checks.</summary>
    public class WriteBackRuleElement
    {
        public const string DefaultOperationNumber = "Save";

        public string Id { get; set; }
        public string TargetFormId { get; set; }
        public string SourceFormId { get; set; }
        public bool AutoFitFreeFlow { get; set; }
        public bool AutoFitAllFlows { get; set; }
        public string ForbidStatus { get; set; }

        /// <summary>The downstream operation that runs the rule ("Save" or "Audit").</summary>
        public string OperationNumber { get; set; }

        public WriteBackType WriteBackType { get; set; }
        public DistributeType DistributeType { get; set; }
        public EWriteBackFallbackValue WriteBackFallbackValue { get; set; }
        public BillClosePolicy BillClosePolicy { get; set; }
        public ExcessCheckType ExcessCheckType { get; set; }
        public ExcessCheckType ExcessSelectTrue { get; set; }
        public ExcessCheckType ExcessSelectFalse { get; set; }

        public string Condition { get; set; }
        [XmlIgnore] public LocaleValue ConditionDesc { get; set; } = new LocaleValue();
        public string Formula { get; set; }
        [XmlIgnore] public LocaleValue FormulaDesc { get; set; } = new LocaleValue();
        public string SourceCommitFieldKey { get; set; }
        [XmlIgnore] public LocaleValue SourceCommitFieldName { get; set; } = new LocaleValue();
        public string MaxDistributeFormula { get; set; }
        [XmlIgnore] public LocaleValue MaxDistributeFormulaDesc { get; set; } = new LocaleValue();
        public string CloseCheckFormula { get; set; }
        [XmlIgnore] public LocaleValue CloseCheckFormulaDesc { get; set; } = new LocaleValue();
        public string ExcessCheckFormula { get; set; }
        [XmlIgnore] public LocaleValue ExcessCheckFormulaDesc { get; set; } = new LocaleValue();
        [XmlIgnore] public LocaleValue ExcessCheckMessage { get; set; } = new LocaleValue();
        public string ExcessSelectFormula { get; set; }
        [XmlIgnore] public LocaleValue ExcessSelectFormulaDesc { get; set; } = new LocaleValue();

        public string EntityCloseFieldKey { get; set; }
        public string EntityCloseFieldSuccesStatus { get; set; }
        public string EntityCloseFieldFailStatus { get; set; }
        public string BillCloseFieldKey { get; set; }
        public string BillCloseFieldSuccesStatus { get; set; }
        public string BillCloseFieldFailStatus { get; set; }

        /// <summary>The operation number, or "Save" when none is set.</summary>
        public string GetOpNumberWithDefault()
        {
            return string.IsNullOrWhiteSpace(OperationNumber) ? DefaultOperationNumber : OperationNumber;
        }

        public WriteBackRuleElement Clone()
        {
            WriteBackRuleElement copy = (WriteBackRuleElement)MemberwiseClone();
            copy.ConditionDesc = WriteBackRuleMetadata.CopyOf(ConditionDesc);
            copy.FormulaDesc = WriteBackRuleMetadata.CopyOf(FormulaDesc);
            copy.SourceCommitFieldName = WriteBackRuleMetadata.CopyOf(SourceCommitFieldName);
            copy.MaxDistributeFormulaDesc = WriteBackRuleMetadata.CopyOf(MaxDistributeFormulaDesc);
            copy.CloseCheckFormulaDesc = WriteBackRuleMetadata.CopyOf(CloseCheckFormulaDesc);
            copy.ExcessCheckFormulaDesc = WriteBackRuleMetadata.CopyOf(ExcessCheckFormulaDesc);
            copy.ExcessCheckMessage = WriteBackRuleMetadata.CopyOf(ExcessCheckMessage);
            copy.ExcessSelectFormulaDesc = WriteBackRuleMetadata.CopyOf(ExcessSelectFormulaDesc);
            return copy;
        }

        [XmlArray("ConditionDesc"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] ConditionDescXml { get { return LocaleText.From(ConditionDesc); } set { ConditionDesc = LocaleText.To(value); } }

        [XmlArray("FormulaDesc"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] FormulaDescXml { get { return LocaleText.From(FormulaDesc); } set { FormulaDesc = LocaleText.To(value); } }

        [XmlArray("SourceCommitFieldName"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] SourceCommitFieldNameXml { get { return LocaleText.From(SourceCommitFieldName); } set { SourceCommitFieldName = LocaleText.To(value); } }

        [XmlArray("MaxDistributeFormulaDesc"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] MaxDistributeFormulaDescXml { get { return LocaleText.From(MaxDistributeFormulaDesc); } set { MaxDistributeFormulaDesc = LocaleText.To(value); } }

        [XmlArray("CloseCheckFormulaDesc"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] CloseCheckFormulaDescXml { get { return LocaleText.From(CloseCheckFormulaDesc); } set { CloseCheckFormulaDesc = LocaleText.To(value); } }

        [XmlArray("ExcessCheckFormulaDesc"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] ExcessCheckFormulaDescXml { get { return LocaleText.From(ExcessCheckFormulaDesc); } set { ExcessCheckFormulaDesc = LocaleText.To(value); } }

        [XmlArray("ExcessCheckMessage"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] ExcessCheckMessageXml { get { return LocaleText.From(ExcessCheckMessage); } set { ExcessCheckMessage = LocaleText.To(value); } }

        [XmlArray("ExcessSelectFormulaDesc"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] ExcessSelectFormulaDescXml { get { return LocaleText.From(ExcessSelectFormulaDesc); } set { ExcessSelectFormulaDesc = LocaleText.To(value); } }
    }

    #endregion

    #region settings, links, snapshots and small value types

    /// <summary>Business-flow system settings.</summary>
    public class BusinessFlowConfig
    {
        /// <summary>An archive month count below 1 becomes 1; others stay as they are.</summary>
        public static int CorrectArchiveMonthNum(int monthNum)
        {
            return monthNum < 1 ? 1 : monthNum;
        }
    }

    /// <summary>A form's link configuration: the entities its rows link to upstream rows through.</summary>
    public class LinkTableSet
    {
        public List<LinkEntity> LinkEntitys { get; set; } = new List<LinkEntity>();
    }

    /// <summary>An item of a private combo: value and caption.</summary>
    public class PrivateEnumItem
    {
        public string Value { get; set; }
        public LocaleValue Caption { get; set; }
    }

    public enum UserType
    {
        Normal,
        Administrator
    }

    /// <summary>
    /// A data object type read from one table of the business-flow store: the table, its key column,
    /// and the column each property is read from.
    /// </summary>
    public class BusinessFlowTableType : DynamicObjectType
    {
        private readonly Dictionary<string, string> _columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public BusinessFlowTableType(string tableName, string pkPropertyName, string pkColumnName, Type pkType) : base(tableName)
        {
            TableName = tableName;
            PkColumnName = pkColumnName;
            PrimaryKey = RegisterColumn(pkPropertyName, pkColumnName, pkType);
        }

        public string TableName { get; private set; }
        public string PkColumnName { get; private set; }
        public DynamicProperty PrimaryKey { get; private set; }

        /// <summary>For a child table: the column that holds the parent row's key.</summary>
        public string ParentColumnName { get; set; }

        public DynamicProperty RegisterColumn(string propertyName, string columnName, Type propertyType)
        {
            _columns[propertyName] = columnName;
            return RegisterSimpleProperty(propertyName, propertyType);
        }

        /// <summary>The column of a simple property; null for a collection or unknown property.</summary>
        public string GetColumnName(string propertyName)
        {
            string column;
            return _columns.TryGetValue(propertyName, out column) ? column : null;
        }
    }

    /// <summary>
    /// The write-back snapshot of a bill (key "formId,linkTable,billId"), read from the live
    /// snapshot table or, when a table is named, from an archive or backup table.
    /// </summary>
    public class SheetSnapshotType : BusinessFlowTableType
    {
        public const string DefaultTableName = "T_BF_INSTANCESNAP";

        public SheetSnapshotType() : this(DefaultTableName)
        {
        }

        public SheetSnapshotType(string tableName) : base(tableName, "Id", "FID", typeof(string))
        {
            XmlBodyProperty = RegisterColumn("XmlBody", "FXMLBODY", typeof(string));
        }

        /// <summary>The snapshot's text.</summary>
        public DynamicProperty XmlBodyProperty { get; private set; }
    }

    #endregion
}
