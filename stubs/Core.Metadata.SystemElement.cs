// stand-in for the host platform: Kingdee.BOS.Core.Metadata.SystemElement

namespace Kingdee.BOS.Core.Metadata.SystemElement
{
    /// <summary>A subsystem, under a top class.</summary>
    public class SubSystem
    {
        public string Id { get; set; }
        public LocaleValue Name { get; set; } = new LocaleValue();
        public string TopClassID { get; set; }
        public int Seq { get; set; }
    }

    /// <summary>A top class: a group of subsystems.</summary>
    public class TopClass
    {
        public string Id { get; set; }
        public LocaleValue Name { get; set; } = new LocaleValue();
        public LocaleValue ToolTips { get; set; } = new LocaleValue();
        public int Seq { get; set; }
    }
}
