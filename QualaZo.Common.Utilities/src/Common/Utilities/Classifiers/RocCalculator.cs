/*
 * Builds a receiver operating characteristic curve from labelled classifier scores and writes it
 * as text. Labels and scores are paired into results, sorted by descending score and swept
 * threshold by threshold. Each threshold yields an operating point holding the true and false
 * positive rates of everything scored at or above it. Points are saved one per line in invariant
 * culture, in the same column order that Parse reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QualaZo.Common.Utilities.Files;

namespace QualaZo.Common.Utilities.Classifiers
{
    public class OperatingPoint
    {
        public readonly double TruePositiveRate;
        public readonly double FalsePositiveRate;
        public readonly double ClassificationScore;

        /// <summary>
        /// Rates are computed in double, so a zero positiveCount or negativeCount gives NaN or
        /// infinity instead of throwing; for example, 3 of 4 positives gives 0.75.
        /// </summary>
        public OperatingPoint(double classificationScore, int truePositiveCount, int positiveCount, int falsePositiveCount, int negativeCount)
            : this(classificationScore, (double)truePositiveCount / positiveCount, (double)falsePositiveCount / negativeCount)
        { }

        public OperatingPoint(double classificationScore, double truePositiveRate, double falsePositiveRate)
        {
            this.TruePositiveRate = truePositiveRate;
            this.FalsePositiveRate = falsePositiveRate;
            this.ClassificationScore = classificationScore;
        }

        public string ToString(IFormatProvider formatProvider)
        {
            // Columns are false positive rate, true positive rate, then the score left-aligned in
            // eight characters, separated by tabs.
            return string.Format(formatProvider, "{0:0.00000}\t{1:0.00000}\t{2,-8}", this.FalsePositiveRate, this.TruePositiveRate, this.ClassificationScore);
        }

        public static OperatingPoint Parse(string s, IFormatProvider formatProvider)
        {
            // Any run of spaces or tabs separates fields. Fewer than three fields throws
            // IndexOutOfRangeException, and a bad number throws FormatException.
            var parts = s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var falsePositiveRate = double.Parse(parts[0], formatProvider);
            var truePositiveRate = double.Parse(parts[1], formatProvider);
            var classificationScore = double.Parse(parts[2], formatProvider);
            // The constructor takes the score first, so the parsed fields are reordered here
            // rather than passed in file order.
            return new OperatingPoint(classificationScore, truePositiveRate, falsePositiveRate);
        }
    }

    public static class RocCalculator
    {
        public class ClassificationResult
        {
            public readonly bool IsPositive;
            public readonly double ClassificationScore;

            public ClassificationResult(bool isPositive, double classificationScore)
            {
                IsPositive = isPositive;
                ClassificationScore = classificationScore;
            }
        }

        public static List<ClassificationResult> BuildClassificationResults(IList<bool> expectedClasses, IList<double> classificationScores)
        {
            int recordCount = expectedClasses.Count;
            if (recordCount != classificationScores.Count)
            {
                // Results are paired by index, so unequal lengths would misalign labels and
                // scores.
                throw new Exception("There should be exactly one classification score per feature vector ground truth.");
            }

            var classificationResults = new List<ClassificationResult>(recordCount);

            for (int i = 0; i < recordCount; ++i)
            {
                var isPositive = expectedClasses[i];
                var classificationScore = classificationScores[i];
                classificationResults.Add(new ClassificationResult(isPositive, classificationScore));
            }

            return classificationResults;
        }

        /// <summary>
        /// Calculate the receiver operator characteristic (ROC).
        /// </summary>
        public static List<OperatingPoint> CalculateRoc(List<ClassificationResult> classificationResults, int positiveCount, int negativeCount)
        {
            // Sorts the caller's list in place, highest score first; negating the comparison gives
            // descending order.
            classificationResults.Sort((result1, result2) => -Comparer<double>.Default.Compare(result1.ClassificationScore, result2.ClassificationScore));

            var operatingPoints = new List<OperatingPoint>();
            var recordCount = classificationResults.Count;

            var truePositiveCount = 0;
            var falsePositiveCount = 0;
            // Starting one above the top score makes the first point the threshold where nothing
            // is classified positive, with rates (0, 0). An empty list throws here.
            var classificationScore = classificationResults[0].ClassificationScore + 1;

            for (int i = 0; i < recordCount; )
            {
                // Emits the point for the previous threshold before counting the next group, so
                // the loop runs one group behind and the last group is emitted after it.
                operatingPoints.Add(new OperatingPoint(classificationScore, truePositiveCount, positiveCount, falsePositiveCount, negativeCount));

                classificationScore = classificationResults[i].ClassificationScore;

                // Consumes every result tied with the current threshold, so equal scores form one
                // step of the curve. Example: scores 0.9P, 0.7N, 0.7P, 0.2N, with two of each
                // class, give (FPR, TPR) points (0,0), (0,0.5) at 0.9, (0.5,1) at 0.7 and (1,1) at
                // 0.2.
                do
                {
                    if (classificationResults[i].IsPositive)
                    {
                        ++truePositiveCount;
                    }
                    else
                    {
                        ++falsePositiveCount;
                    }

                    ++i;
                } while (i < recordCount && classificationResults[i].ClassificationScore >= classificationScore);
            }

            // This final point covers all results; when the counts match the data, it is (1, 1).
            operatingPoints.Add(new OperatingPoint(classificationScore, truePositiveCount, positiveCount, falsePositiveCount, negativeCount));

            if (truePositiveCount + falsePositiveCount != classificationResults.Count)
            {
                throw new Exception();
            }

            return operatingPoints;
        }

        /// <summary>
        /// Calculate the receiver operator characteristic (ROC).
        /// </summary>
        public static List<OperatingPoint> CalculateRoc(List<ClassificationResult> classificationResults)
        {
            int positiveCount;
            int negativeCount;
            // Counts come from the labels themselves, so the last point reaches rates of 1 when
            // both classes are present.
            PositiveAndNegativeCount(classificationResults, out positiveCount, out negativeCount);
            return CalculateRoc(classificationResults, positiveCount, negativeCount);
        }

        public static void SaveRoc(string path, IEnumerable<OperatingPoint> operatingPoints)
        {
            using (var writer = new StreamWriterWithFlush(path))
            {
                foreach (var operatingPoint in operatingPoints)
                {
                    // Invariant culture keeps a dot as the decimal separator, so Parse with
                    // InvariantCulture reads the file back on any machine.
                    writer.WriteLine(operatingPoint.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        private static void PositiveAndNegativeCount(IEnumerable<ClassificationResult> classificationResults, out int positiveCount, out int negativeCount)
        {
            positiveCount = 0;
            negativeCount = 0;

            foreach (var result in classificationResults)
            {
                if (result.IsPositive)
                {
                    ++positiveCount;
                }
                else
                {
                    ++negativeCount;
                }
            }
        }
    }
}
