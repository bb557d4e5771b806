using System;
using System.Linq;
using System.Collections.Generic;

namespace QualaZo.Common.Utilities.MathUtilities
{
    /// <summary>
    /// Provides methods to perform linear discriminant analysis on a set of samples
    /// </summary>
    public static class LinearDiscriminantAnalysis
    {
		/// <summary>
		/// Performs linear discriminant analysis.
		/// </summary>
		/// <param name="samples">The samples to analyze.</param>
		/// <param name="labelSet">The label sets to apply to the analysis.</param>
		/// <param name="eigenvalues">The generalized eigenvalues associated with each of the basis vectors.</param>
		/// <param name="eigenvectors">The ordered basis vectors for linear discriminant analysis, eigenvectors are sorted by eigenvalues in decreasing order.</param>
		/// <param name="means">The means computed for each label.</param>
		/// <returns>true if linear discriminant analysis was successful; otherwise, false.</returns>
        public static bool Compute(double[][] samples, int[] labelSet, out double[] eigenvalues,
            out double[,] eigenvectors, out double[][] means)
        {
            eigenvalues = null;
            eigenvectors = null;
            means = null;

            var distinctLabels = labelSet.Distinct().ToList();
            distinctLabels.Sort();

            var numLabels = distinctLabels.Count;
            if (numLabels < 2)
            {
                return false;
            }
            var numSamples = samples.Length;
            var numFeatures = samples[0].Length;

            var invNumLabels = (double) numSamples / numLabels;

            if (numSamples < numFeatures)
            {
                return false;
            }

            // Find the means for each label
            means = new double[numLabels][];
            for (var label = 0; label < numLabels; ++label)
            {
                means[label] = new double[numFeatures];
            }

            var numInLabel = new int[numLabels];
            for (var sampleIndex = 0; sampleIndex < numSamples; ++sampleIndex)
            {
                var index = distinctLabels.BinarySearch(labelSet[sampleIndex]);
                Add(means[index], samples[sampleIndex]);
                ++numInLabel[index];
            }

            // Divide by the relative weights, and get p.(x (bar | for mu)) = p.x
            var mu = new double[numFeatures];
            for (var label = 0; label < numLabels; ++label)
            {
                Mult(means[label], 1.0/numInLabel[label]);
                Add(mu, means[label]);
            }
            Mult(mu, 1.0/numLabels);

            // Find the covariance matrices
            var sigma = new double[numFeatures,numFeatures];
            for (var features1 = 0; features1 < numFeatures; ++features1)
            {
                for (var features2 = 0; features2 < numFeatures; ++features2)
                {
                    var covariance = new double[numLabels];
                    for (var sampleIndex = 0; sampleIndex < numSamples; ++sampleIndex)
                    {
                        var labelIndex = distinctLabels.BinarySearch(labelSet[sampleIndex]);
                        covariance[labelIndex] += (samples[sampleIndex][features1] - means[labelIndex][features1])*
                                                  (samples[sampleIndex][features2] - means[labelIndex][features2]);
                    }

                    // Divide by the relative weights, and get p.S (Sigma for S)
                    var newCov = 0.0;
                    for (var label = 0; label < numLabels; ++label)
                    {
                        covariance[label] /= numInLabel[label];
                        newCov += covariance[label];
                    }
                    newCov *= invNumLabels;
                    sigma[features1, features2] = newCov;
                    sigma[features2, features1] = newCov;
                }
            }

            // Compute the Sb as we would with a 'y = x (bar | for mu|) - x (bar | for mu) + (mu | for mu - mu | for mu|)'
            var s = new double[numFeatures,numFeatures];
            var SbVal = new double[numLabels,numFeatures];
            for (var first = 0; first < numFeatures; ++first)
            {
                for (var label = 0; label < numLabels; ++label)
                {
                    SbVal[label, first] = means[label][first] - mu[first];
                }
                for (var second = 0; second <= first; ++second)
                {
                    var newS = 0.0;
                    for (var label = 0; label < numLabels; ++label)
                    {
                        newS += SbVal[label, first]*SbVal[label, second];
                    }
                    newS *= invNumLabels;
                    s[first, second] = newS;
                    s[second, first] = newS;
                }
            }

            // Use eigen decomposition to determine the projection basis
            GeneralizedEigenvalueProblem.QzAlgorithm(s, sigma, true, out eigenvalues, out eigenvectors);

            return eigenvalues.Any(delegate(double e) { return !double.IsNaN(e); });
        }

        /// <summary>
        /// Performs linear discriminant analysis.
        /// </summary>
        /// <param name="samples">The samples to analyze.</param>
        /// <param name="labelSet">The label sets to apply to the analysis.</param>
        /// <param name="selectedFeatures">The features that triggered linear discriminant analysis success.</param>
        /// <param name="projection">The projection for feature reduction, containing only succesfull eigenvector.
        /// Furthermore told vector are sorted by corresponding eigenvalue in decreasing order.</param>
        /// <param name="projectedMeans">The projected means.</param>
        /// <param name="eigenvalueMinimumRatio">The eigenvalue minimum ratio.</param>
        /// <param name="featureMinimumRatio">The feature minimum ratio.</param>
        /// <returns>true if linear discriminant analysis was successful; otherwise, false.</returns>
        public static bool SelectFeatures(double[][] samples, int[] labelSet, out List<int> selectedFeatures,
            out double[,] projection, out double[][] projectedMeans,
            double eigenvalueMinimumRatio = 1e-4, double featureMinimumRatio = 1e-4)
        {
            selectedFeatures = null;
            projection = null;
            projectedMeans = null;

            double[] eigenvalues;
            double[,] eigenvectors;
            double[][] means;
            if (Compute(samples, labelSet, out eigenvalues, out eigenvectors, out means))
            {
                var numFeatures = samples[0].Length;
                var succesfullEigenVectors = new List<int>(eigenvalues.Length);
                var minEigenValueThreshold = eigenvalues.Max()*eigenvalueMinimumRatio;

                //Filter out elements of eigenvalues that are considered too small/insignificant, in those cases we don't return eigenvector.
                for (var i = 0; i < eigenvalues.Length; ++i)
                {
                    if (!double.IsNaN(eigenvalues[i]) && eigenvalues[i] > minEigenValueThreshold)
                    {
                        succesfullEigenVectors.Add(i);
                    }
                }

                //Remove features not involved in the creation of relevant eigenvectors. 
                var selectedFeaturesSet = new bool[numFeatures];
                foreach (var index in succesfullEigenVectors)
                {
                    for (var i = 0; i < numFeatures; ++i)
                    {
                        if (Math.Abs(eigenvectors[i, index]) > featureMinimumRatio)
                        {
                            selectedFeaturesSet[i] = true;
                        }
                    }
                }
                selectedFeatures = new List<int>(numFeatures);
                for (var i = 0; i < numFeatures; ++i)
                {
                    if (selectedFeaturesSet[i])
                    {
                        selectedFeatures.Add(i);
                    }
                }

                //Set projection vector to only contain success vectors and relevant featured.
                //Fill projection matrix vector by success eigenvector and scale it by its eigenvalue. This will be used as a kind of weighting matrix.
                projection = new double[selectedFeatures.Count, succesfullEigenVectors.Count];
                projectedMeans = new double[means.Length][];
                for (var col = 0; col < succesfullEigenVectors.Count; ++col)
                {
                    var iEigen = succesfullEigenVectors[col];
                    for (var row = 0; row < selectedFeatures.Count; ++row)
                    {
                        projection[row, col] = eigenvectors[selectedFeatures[row], iEigen]*eigenvalues[iEigen];
                    }
                }

                var meansTmp = new double[projection.GetLength(0)];
                for (var k = 0; k < means.Length; ++k)
                {
                    projectedMeans[k] = new double[projection.GetLength(1)];
                    for (var i = 0; i < meansTmp.Length; ++i)
                    {
                        meansTmp[i] = means[k][selectedFeatures[i]];
                    }
                    Mult(meansTmp, projection, projectedMeans[k]);
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds the specified slices
        /// </summary>
        /// <param name="a">The first slice to add</param>
        /// <param name="b">The second slice to add</param>
        private static void Add(this double[] a, double[] b)
        {
            var range = a.Length;
            for (var i = 0; i < range; ++i)
            {
                a[i] += b[i];
            }
        }

        /// <summary>
        /// Multiplies a slice with a constant
        /// </summary>
        /// <param name="a">The elements of the slice to multiply</param> 
        /// <param name="b">The constant to multiply</param>
        private static void Mult(this double[] a, double b)
        {
            var range = a.Length;
            for (var i = 0; i < range; ++i)
            {
                a[i] *= b;
            }
        }

        /// <summary>
        /// Multiply a slice with a matrix
        /// </summary>
        /// <param name="a">The slice</param>
        /// <param name="b">The matrix</param>
        /// <param name="r">The resulting matrix</param>
        private static void Mult(this double[] a, double[,] b, double[] r)
        {
            var rowB = a.Length;
            var columnB = r.Length;
            for (var i = 0; i < rowB; ++i)
            {
                for (var j = 0; j < columnB; ++j)
                {
                    r[j] += a[i] * b[i, j];
                }
            }
        }
    }
}
