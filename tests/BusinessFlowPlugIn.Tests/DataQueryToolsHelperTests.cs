using Kingdee.BOS.Business.BusinessFlowPlugIn.Instances;
using Xunit;

namespace BusinessFlowPlugIn.Tests
{
	public class DataQueryToolsHelperTests
	{
		[Fact]
		public void CompressThenDecompressGivesBackChineseText()
		{
			const string text = "业务流程实例：销售订单 -> 发货通知单";
			string packed = DataQueryToolsHelper.Compress(text);
			Assert.NotEqual(text, packed);
			Assert.Equal(text, DataQueryToolsHelper.Decompress(packed));
		}

		[Fact]
		public void FormatXmlIndentsXmlAndLeavesOtherTextAlone()
		{
			string formatted = DataQueryToolsHelper.FormatXML("<?xml version=\"1.0\"?><a><b>1</b></a>");
			Assert.Contains("\n  <b>1</b>", formatted.Replace("\r", ""));
			Assert.Equal("<a><b>1</b></a>", DataQueryToolsHelper.FormatXML("<a><b>1</b></a>"));
		}
	}
}
