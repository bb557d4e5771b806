using QualaZo.LPR.Interface;
using Xunit;

namespace Foundation.Tests
{
	public class LprResultTests
	{
		[Fact]
		public void ResultBuiltCompletedEndsAndReleasesItsImage ()
		{
			var info = new ImageInfo (new PlateInfo ("ABC123", "ABC123", new[] { 0.5f }));
			using (var result = new LprResult (info, "state")) {
				Assert.Same (info, result.EndLpr ());

				result.ReleaseImage ();
			}
		}
	}
}
