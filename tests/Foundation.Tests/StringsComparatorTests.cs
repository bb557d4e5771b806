using QualaZo.LPR.StringsComparator;
using QualaZo.LPR.StringsComparator.Interface;
using Xunit;

namespace Foundation.Tests
{
	public class StringsComparatorTests
	{
		[Fact]
		public void ScoresTwoPlateReads ()
		{
			var comparison = new StringsComparison (new[] { "0O", "8B" });

			var result = comparison.Compare ("ABC123", "A8C1Z3");

			Assert.Equal (1, result.NumberOfDifferences);
			Assert.Equal (1, result.NumberOfOcrEquivalents);
			Assert.Equal (5, result.LongestCommonLength);
		}

		[Fact]
		public void AlignerPairsReadsThroughTheAnsiEditDistance ()
		{
			var trace = StringSequenceAligner.Calculate (new[] { "A8C123", "XYZ789" }, new[] { "ABC123", "XYZ789" }, new[] { "8B" }, true);

			Assert.Equal (new[] { new EditDistanceTraceEntry (0, 0), new EditDistanceTraceEntry (1, 1) }, trace);
		}
	}
}
