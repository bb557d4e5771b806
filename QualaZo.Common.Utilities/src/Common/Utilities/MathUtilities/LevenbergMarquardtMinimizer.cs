/*
 * Fits parameters by Levenberg–Marquardt least squares, minimizing the weighted sum of squared
 * values that a caller-supplied delegate writes for a parameter vector. Minimize resets the
 * damping factor and computes the starting chi-square, curvature matrix and gradient through
 * Coefficient, then repeats MinimizeInternal until it reports convergence or 1000 steps pass. Each
 * step solves the damped system, evaluates the trial point, and either accepts it (shrinking
 * lambda) or rejects it (growing lambda). Coefficient gets its derivatives from ComputeJacobian by
 * finite differences. The fields carry state between steps and are overwritten on every Minimize
 * call, and the caller's parameter array is updated in place.
 */
using System;

namespace QualaZo.Common.Utilities.MathUtilities
{
    public class LevenbergMarquardtMinimizer
    {
        public class LevenbergMarquardException : Exception
        {
            public LevenbergMarquardException(string message) : base(message)
            { 
            }
        }

        /// <summary>
        /// The delegate must fill functionValues (length numberOfFunctions) for the given
        /// parameters and return false on failure, which the minimizer turns into a
        /// LevenbergMarquardException.
        /// </summary>
        public delegate bool ComputeFunctionsDelegate(
            double[]    parameters,     
            double[]    functionValues);

        private const double Epsilon = 6.661338147750939e-15;

        /// <summary>
        /// True when the previous accepted step improved chi-square by less than 0.005, so two such
        /// steps in a row end the search.
        /// </summary>
        private bool m_firstSmallChiSquare;
        private double m_lambda;
        private readonly double m_initialLambda;
        /// <summary>
        /// Chi-square at the currently accepted parameters, the value each trial step must beat.
        /// </summary>
        private double m_zeroChisquare;
        private readonly double[] m_sigmas;

        private double[] m_beta;
        private Matrix m_alpha;

        private readonly int m_numberOfParameters;
        private readonly int m_numberOfFunctions;

        public LevenbergMarquardtMinimizer(
            int    numberOfParameters, 
            int    numberOfFunctions,
            double initialLambda = 1e-3
            ) : this(numberOfParameters, numberOfFunctions, null, initialLambda)
        {
        }

        /// <summary>
        /// sigmas is indexed up to numberOfFunctions, so a supplied array needs at least that many
        /// entries; null means unit weights.
        /// </summary>
        public LevenbergMarquardtMinimizer(
            int    numberOfParameters,
            int    numberOfFunctions,
            double[] sigmas,
            double initialLambda = 1e-3
            )
        {
            m_numberOfParameters = numberOfParameters;
            m_numberOfFunctions = numberOfFunctions;
            m_initialLambda = initialLambda;

            m_sigmas = sigmas;
            if (m_sigmas == null)
            {
                m_sigmas = new double[numberOfFunctions];
                for (var i = 0; i < m_sigmas.Length; i++)
                {
                    m_sigmas[i] = 1;
                }            
            }

            // These starting arrays are replaced by Coefficient's outputs at the start of every
            // Minimize call.
            m_beta = new double[numberOfParameters];
            m_alpha = new Matrix(m_numberOfParameters, m_numberOfParameters);
        }

        public bool Minimize(
            ComputeFunctionsDelegate   function,
            double[]                   parameters)
        {
            m_lambda = m_initialLambda; 
            m_firstSmallChiSquare = false;
            // The parameters array is both the starting guess and the result, since accepted steps
            // write into it directly.
            m_zeroChisquare = Coefficient(function, m_sigmas, parameters, out m_alpha, out m_beta);

            for (var i = 0; i < 1000; i++)
            {
                if (MinimizeInternal(function, parameters))
                {
                    return true;
                }
            }
            throw new LevenbergMarquardException("Call limit");
        }

        private bool MinimizeInternal(
            ComputeFunctionsDelegate function,
            double[]                 parameters)
        {
            var alphaExtended = new Matrix(m_numberOfParameters, m_numberOfParameters);

            for (var l = 0; l < m_numberOfParameters; l++)
            {
                for (var k = 0; k < m_numberOfParameters; k++)
                {
                    alphaExtended[l, k] = m_alpha[l, k];
                }
                // Marquardt damping scales only the diagonal, so large lambda gives short,
                // gradient-like steps and small lambda gives Gauss–Newton steps.
                alphaExtended[l, l] *= 1 + m_lambda;
            }

            double[] da;
            try
            {
                // Any failure from the solver, such as a singular damped matrix, is rethrown
                // keeping only its message.
                da = Matrix.SolveSystem(alphaExtended, m_beta).ToArray();
            }
            catch(Exception exception)
            {                
                throw new LevenbergMarquardException(exception.Message);
            }            

            // Convergence is declared once repeated improvements have divided lambda by 10 often
            // enough to reach about zero, for example twelve successes from 1e-3. This happens
            // before the step is applied, and an initial lambda of zero returns on the first step.
            if (1e-15 > m_lambda && m_lambda > -1e-15)
            {
                return true;
            }

            var newParameters = new double[m_numberOfParameters];
            for (var l = 0; l < m_numberOfParameters; l++)
            {
                newParameters[l] = parameters[l] + da[l];
            }

            // alphaExtended and da are reused as the out targets, so after this call they hold the
            // trial point's curvature and gradient, not the damped system.
            var chiSquare = Coefficient(function, m_sigmas, newParameters, out alphaExtended, out da);
            // A near-zero residual is accepted and ends the search at once, without updating
            // lambda or the stored matrices.
            if (chiSquare < 1e-10)
            {
                for (var l = 0; l < m_numberOfParameters; l++)
                {
                    parameters[l] = newParameters[l];
                }
                return true;
            }
            // Improvement: keep the trial point's curvature and gradient so the next step starts
            // from them.
            if (chiSquare < m_zeroChisquare)
            {
                var chiDelta = m_zeroChisquare - chiSquare;

                m_lambda *= 0.1;
                m_zeroChisquare = chiSquare;
                for (var l = 0; l < m_numberOfParameters; l++)
                {
                    for (var k = 0; k < m_numberOfParameters; k++)
                    {
                        m_alpha[l, k] = alphaExtended[l, k];
                    }
                    m_beta[l] = da[l];
                    parameters[l] = newParameters[l];
                }
                
                if (chiDelta < 0.005 && m_firstSmallChiSquare)
                {
                    return true;
                }

                m_firstSmallChiSquare = chiDelta < 0.005;

                return false;                
            }
            
            // Rejected step: parameters and stored matrices stay as they were, and only the
            // damping grows tenfold.
            m_lambda *= 10;
            return false;
        }

		/// <summary>
		/// Computes the chi-square, the curvature matrix and the gradient vector for the specified parameters
		/// </summary>
		/// <param name="function">A delegate that computes the values of the implicit function. That is, Function(params) - values = 0, the minimizer tries to minimize the values</param>
        /// <param name="sigmas"> Array of the standard deviations of the values put in the function.</param> 
        /// <param name="parameters">An array of input parameters that will give the resulting outputs</param>
        /// <param name="alpha">The curvature matrix of the sum of the values of the function</param>
        /// <param name="beta">The gradient vactor of the sum of the values of the function</param>
        /// <returns>The weighted sum of the squared values of the function</returns>
        private double Coefficient(
            ComputeFunctionsDelegate function,
            double[]                 sigmas,
            double[]                 parameters,
            out Matrix               alpha,
            out double[]             beta)
        {
            alpha = new Matrix(m_numberOfParameters, m_numberOfParameters);
            beta = new double[m_numberOfParameters];

            var chiSquare = 0.0;
            var values = new double[m_numberOfFunctions];
            if (!function(parameters, values))
            {
                throw new LevenbergMarquardException("Function error");
            }

            var jacobian = ComputeJacobian(function, parameters);
            for (var i = 0; i < m_numberOfFunctions; ++i)
            {
                // Holds the weight 1/sigma², not the variance; sigma 2 gives 0.25.
                var variance = 1.0 / (sigmas[i] * sigmas[i]);

                for (var j = 0; j < m_numberOfParameters; ++j)
                {
                    // Since the Jacobian is negated, beta becomes minus half the chi-square
                    // gradient, so solving for da yields a descent step.
                    var factor = jacobian[i, j] * variance;
                    // Only the lower triangle is accumulated, and it is mirrored into the upper
                    // triangle after the loop.
                    for (var k = 0; k <= j; ++k)
                    {
                        alpha[j, k] += factor * jacobian[i, k];
                    }
                    beta[j] += values[i] * factor;
                }
                chiSquare += values[i] * values[i] * variance;
            }

            for (var j = 1; j < m_numberOfParameters; ++j)
            {
                for (var k = 0; k < j; ++k)
                {
                    alpha[k, j] = alpha[j, k];
                }
            }

            return chiSquare;
        }

		/// <summary>
		/// Computes the Jacobian matrix of the implicit function
		/// </summary>
		/// <param name="function">A delegate that computes the values of the implicit function.</param>
        /// <param name="parameters">an array of input parameters that will give the resulting outputs</param>
        /// <returns>A matrix containing a set of the vector derivatives of each output of the implicit function. (J)ij = dFi/dPj</returns>
		private Matrix ComputeJacobian(
            ComputeFunctionsDelegate  function, 
            double[]                  parameters)
        {
            
            var result = new Matrix(m_numberOfFunctions, m_numberOfParameters);
            var valuesLargeStepUp = new double[m_numberOfFunctions];
            var valuesLargeStepDown = new double[m_numberOfFunctions];
            var valuesSmallStepUp = new double[m_numberOfFunctions];
            var valuesSmallStepDown = new double[m_numberOfFunctions];
            var tmpValues = new double[m_numberOfFunctions];
            // The delegate's result here is not checked.
            function(parameters, tmpValues);

            try
            {
                for (var j = 0; j < parameters.Length; ++j)
                {
                    // The step scales with the parameter's magnitude, with a floor for zero
                    // parameters; a parameter of 0 gives delta equal to Epsilon itself.
                    var delta = Math.Sqrt(Epsilon) * (Math.Abs(parameters[j]) + Math.Sqrt(Epsilon));
                    var temp = parameters[j];

                    // Each perturbation is made in the caller's array and undone immediately, so
                    // every evaluation differs from the base point in parameter j only.
                    parameters[j] += 2 * delta;
                    var ok = function(parameters, valuesLargeStepUp);
                    parameters[j] = temp;

                    parameters[j] -= 2 * delta;
                    ok &= function(parameters, valuesLargeStepDown);
                    parameters[j] = temp;

                    parameters[j] += delta;
                    ok &= function(parameters, valuesSmallStepUp);
                    parameters[j] = temp;

                    parameters[j] -= delta;
                    ok &= function(parameters, valuesSmallStepDown);
                    parameters[j] = temp;
                    if (!ok)
                    {
                        throw new LevenbergMarquardException("Function error");
                    }

                    for (var i = 0; i < m_numberOfFunctions; ++i)
                    {
                        // Five-point central difference (-f(x+2h) + 8f(x+h) - 8f(x-h) + f(x-2h)) /
                        // 12h, stored negated, which sets the sign convention that Coefficient's
                        // beta relies on.
                        result[i, j] = -((-valuesLargeStepUp[i] + 8*valuesSmallStepUp[i] - 8*valuesSmallStepDown[i] + valuesLargeStepDown[i]) / (12 * delta));
                    }
                }
                return result;
            }
            catch(Exception exception)
            {
                // The message goes to the console, and the bare throw rethrows the original
                // exception with its stack intact.
                Console.WriteLine(exception.Message);
                throw;
            }
        }
    }
}
