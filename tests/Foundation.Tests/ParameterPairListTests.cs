using Sharp.General;
using Xunit;

namespace Foundation.Tests
{
	public class ParameterPairListTests
	{
		[Fact]
		public void ParsesPairsAndWritesThemBack ()
		{
			var list = new ParameterPairList ("Brightness=10&Name=cam", "&");
			Assert.Equal ("10", list.GetParamValue ("Brightness"));
			Assert.Null (list.GetParamValue ("Missing"));
			Assert.Equal ("Brightness=10\r\nName=cam\r\n", list.GetDaldeNiaString ());
		}
	}
}
