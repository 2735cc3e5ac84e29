// stand-in for the host platform: Kingdee.BOS.Core.Metadata.BarElement

namespace Kingdee.BOS.Core.Metadata.BarElement
{
    /// <summary>A button on a menu bar, as a plug-in builds it to add it to a form's menu.</summary>
    public class BarButtonItem
    {
        public string Id { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }

        public LocaleValue Caption { get; set; }

        public LocaleValue Description { get; set; }

        public bool IsShowTitle { get; set; }

        /// <summary>Non-zero when the item is shown.</summary>
        public int Visible { get; set; }
    }
}
