// stand-in for the host platform: Kingdee.BOS.Core.Metadata.StatusElement

namespace Kingdee.BOS.Core.Metadata.StatusElement
{
    /// <summary>One status a bill status field can take: its stored value and its name.</summary>
    public class StatusItem
    {
        public string StatusValue { get; set; }
        public LocaleValue StatusName { get; set; } = new LocaleValue();
    }
}
