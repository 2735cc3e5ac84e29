// stand-in for the host platform: Kingdee.BOS.Core.Metadata.ConvertElement

namespace Kingdee.BOS.Core.Metadata.ConvertElement
{
    /// <summary>A form that bills can be converted to (a target of a convert rule).</summary>
    public class ConvertBillElement
    {
        public string FormID { get; set; }
        public LocaleValue Name { get; set; } = new LocaleValue();
    }
}
