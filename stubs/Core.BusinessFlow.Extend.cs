// stand-in for the host platform: Kingdee.BOS.Core.BusinessFlow.Extend
using System.ComponentModel;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Kingdee.BOS.Core.BusinessFlow.Extend
{
    /// <summary>What the flow-properties dialog edits: the flow's number, name, description and entry bill.</summary>
    public class FlowExtend
    {
        public FlowElement Flow { get; set; }
        public string Number { get; set; }

        [XmlIgnore]
        public LocaleValue Name { get; set; } = new LocaleValue();

        [XmlIgnore]
        public LocaleValue Description { get; set; } = new LocaleValue();

        /// <summary>The entry bill of the flow.</summary>
        public string ObjectTypeId { get; set; }

        [XmlArray("Name"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] NameXml { get { return LocaleText.From(Name); } set { Name = LocaleText.To(value); } }

        [XmlArray("Description"), XmlArrayItem("Text"), JsonIgnore, EditorBrowsable(EditorBrowsableState.Never)]
        public LocaleText[] DescriptionXml { get { return LocaleText.From(Description); } set { Description = LocaleText.To(value); } }
    }

    /// <summary>What the node dialog edits: a node, and whether it is the flow's entry node.</summary>
    public class NodeExtend
    {
        public NodeElement Node { get; set; }
        public bool IsEntryNode { get; set; }
    }

    /// <summary>What the line dialog edits: a line, with the forms (or the flow) at its two ends.</summary>
    public class LineExtend
    {
        public LineElement Line { get; set; }
        public string SourceFormId { get; set; }
        public string TargetFormId { get; set; }

        /// <summary>When the line leads to a partner-flow node: that flow's version id.</summary>
        public string TargetFlowId { get; set; }
    }
}
