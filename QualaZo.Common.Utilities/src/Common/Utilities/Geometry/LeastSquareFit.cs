/*
 * Fits a rotation, uniform scale and translation that carries each added point P onto its target Q
 * by weighted least squares, and reports residual errors and a correlation score. Add and Remove
 * keep running weighted sums over the enabled points, so a point can be dropped without revisiting
 * the others. Reading Transform or an error property runs the lazy fit. ComputeTransform solves
 * from the sums and ComputeError scores every point. The worst enabled point is then disabled and
 * the fit repeated until the error is small enough or MaxRejections is reached. Any change nulls
 * _transform, which marks the cached results stale.
 */
using System;
using System.Collections;

namespace QualaZo.Common.Utilities.Geometry
{
	[Serializable]
	public class LeastSquareFit
	{
		private ArrayList _points = new ArrayList();

		[Serializable]
		private class LSPoint
		{
			public Point2d P;           // the  normal point
			public Point2d Q;               // the target point to map to
			public double Weight;           // the weight of this point

			// These fields are updated during the error computations
			public bool Enabled;            // Enabled if the point is used to compute errors
			public Point2d TestPoint;	// the result of transforming P with the current transform
			public double ErrorSq;		// this point's contribution to the squared error

			// -----
			// LSPoint constructor.
			//      p = normal point
			//      q = target point
			//      pWeight = the weight of the contribution to this point
			// -----
			public LSPoint(Point2d p, Point2d q, double pWeight)
			{
				P = p;
				Q = q;
				Weight = pWeight;
				Enabled = true;
			}
		}

		private double _minRejectDistance = 0;	// max allowed distance error of points
		private int _maxRejections = 0;		// max number of points we can reject
		private LinearTransform2d _transform = null;	// least square result
		private double _maxError = 0;			// largest error of the enabled points
		private double _errorAverage = 0;		// The root mean square error (what's actually minimized by this algorithm)
		private double _spreadAverage = 0;		// a different format for error -- see ComputeError()
		private double _totalWeight = 0;      // result: Total weight.
		private int _numEnabledPoints = 0;      // result: Number sample points used to compute the transform.
		private double _denominator = 0;      // result: The denominator used as cofactor in all the calculations. Not to be used for other purposes.
		private int _maxErrorIndex = 0;       // result: Index of the worst point in the list (after a call to ComputeError)

		/// <summary>
		/// The sums over enabled points are: _a Σw|P|², _b Σw·Px, _c Σw·Py, _d Σw(P·Q), _e Σw(P×Q),
		/// _f Σw·Qx and _g Σw·Qy.
		/// </summary>
		private double _a = 0e0, _b = 0e0, _c = 0e0, _d = 0e0, _e = 0e0, _f = 0e0, _g = 0e0;      // least squared intermediates

		/// <summary>
		/// Changing either setting forces a refit on the next read. Points rejected earlier stay
		/// disabled and are left out of it.
		/// </summary>
		public double MinRejectDistance { get { return _minRejectDistance; } set { _minRejectDistance = value; _transform = null; } }
		public int MaxRejections { get { return _maxRejections; } set { _maxRejections = value; _transform = null; } }

		/// <summary>
		/// These run the fit first if it is stale. Transform is null when no fit exists, and the
		/// error values are then 0.
		/// </summary>
		public LinearTransform2d Transform { get { ComputeLeastSquareFit(); return _transform != null ? new LinearTransform2d(_transform) : null; } }
		public double MaxError { get { ComputeLeastSquareFit(); return _maxError; } }
		public double ErrorAverage { get { ComputeLeastSquareFit(); return _errorAverage; } }
		public double SpreadAverage { get { ComputeLeastSquareFit(); return _spreadAverage; } }
		public double Correlation { get { ComputeLeastSquareFit(); return GetCorrelation(); } }

		/// <summary>
		/// Count includes rejected points. TotalWeight covers enabled ones only and does not run
		/// the fit, so it reflects rejections only after a computed property has been read.
		/// </summary>
		public int Count { get { return _points != null ? _points.Count : 0; } }
		public double TotalWeight { get { return _totalWeight; } }

		// -----
		// LeastSquareFit constructor
		// -----
		public LeastSquareFit()
		{
		}

		// -----
		// Add a point to those to be matched (defaulting to full weight)
		//      p, q = normal point and target point
		// -----
		public void Add(Point2d p, Point2d q)
		{
			// New pairs start enabled and are summed at once.
			LSPoint lsPoint = new LSPoint(p, q, 1);
			_points.Add(lsPoint);
			Add(lsPoint);
		}

		// -----
		// Add a point to those to be matched with a specified weight
		//      p, q = the normal point and target point
		//      pWeight = the weight of the contribution of this point to the transform
		// -----
		public void Add(Point2d p, Point2d q, double pWeight)
		{
			LSPoint lsPoint = new LSPoint(p, q, pWeight);
			_points.Add(lsPoint);
			Add(lsPoint);
		}

		// -----
		// Clear all data points
		// -----
		public void Clear()
		{
			// remove all points from the list
			_points.Clear();

			// revert to default transform
			_transform = null;

			// reset the internal state
			_numEnabledPoints = 0;
			_a = _b = _c = _d = _e = _f = _g = 0e0;
			_totalWeight = 0e0;
		}

		// -----
		// Retrieve one of the first points added
		//      pIndex = the index of the point added (first one added would be 0, 2nd = 1, etc.)
		// -----
		public Point2d GetFirstPoint(int pIndex)
		{
			if (pIndex >= 0 && pIndex < _points.Count)
			{
				return ((LSPoint)_points[pIndex]).P;
			}
			else
				return new Point2d();
		}

		// -----
		// Retrieve one of the second points added
		//      pIndex = the index of the point added (first one added would be 0, 2nd = 1, etc.)
		// -----
		public Point2d GetSecondPoint(int pIndex)
		{
			if (pIndex >= 0 && pIndex < _points.Count)
			{
				return ((LSPoint)_points[pIndex]).Q;
			}
			else
				return new Point2d();
		}

		// -----
		// Retrieve the weight of one of the points added
		//      pIndex = the index of the point added (first one added would be 0, 2nd = 1, etc.)
		// -----
		public double GetPointWeight(int pIndex)
		{
			if (pIndex >= 0 && pIndex < _points.Count)
			{
				return ((LSPoint)_points[pIndex]).Weight;
			}
			else
				return 0;
		}

		// -----
		// Retrieve one of the error values
		//      pIndex = the index of the point added (first one added would be 0, 2nd = 1, etc.)
		// -----
		public double GetPointError(int pIndex)
		{
			// The value is sqrt(Weight) times the distance from the transformed P to Q, so weight
			// 4 at 3 units reports 6. It is available for rejected points too.
			if (pIndex < 0 || pIndex >= _points.Count)
				return 0;

			ComputeLeastSquareFit();
			return Math.Sqrt(((LSPoint)_points[pIndex]).ErrorSq);
		}

		// -----
		// Return if a point is rejected
		//      pIndex = the index of the point added (first one added would be 0, 2nd = 1, etc.)
		// -----
		public bool GetIsRejected(int pIndex)
		{
			if (pIndex < 0 || pIndex >= _points.Count)
				return false;

			ComputeLeastSquareFit();
			return !((LSPoint)_points[pIndex]).Enabled;
		}

		public int GetNumRejected()
		{
			int ret = 0;
			for (int i = 0; i < _points.Count; i++) if (GetIsRejected(i)) ret++;
			return ret;
		}

		// -----
		// Add the contributions caused by a single point to the transformation matrix
		// -----
		private void Add(LSPoint pLsPoint)
		{
			// Add and Remove must stay exact mirrors so that re-enabling a point restores the same
			// sums.
			_transform = null;

			// keep track of how many points are being used to compute the transform
			_numEnabledPoints++;

			// update the least square fit intermediate results
			_a += pLsPoint.Weight * (pLsPoint.P.X * pLsPoint.P.X + pLsPoint.P.Y * pLsPoint.P.Y);
			_b += pLsPoint.Weight * pLsPoint.P.X;
			_c += pLsPoint.Weight * pLsPoint.P.Y;
			_d += pLsPoint.Weight * (pLsPoint.P.X * pLsPoint.Q.X + pLsPoint.P.Y * pLsPoint.Q.Y);
			_e += pLsPoint.Weight * (pLsPoint.P.X * pLsPoint.Q.Y - pLsPoint.P.Y * pLsPoint.Q.X);
			_f += pLsPoint.Weight * pLsPoint.Q.X;
			_g += pLsPoint.Weight * pLsPoint.Q.Y;

			_totalWeight += pLsPoint.Weight;
		}

		// -----
		// Remove the contributions caused by a single point to the transformation matrix
		//      pLsPoint = the point whose contribution we are to undo
		// -----
		private void Remove(LSPoint pLsPoint)
		{
			_transform = null;

			// keep track of how many points are being used to compute the transform
			_numEnabledPoints--;

			// update the least square fit intermediate results
			_a -= pLsPoint.Weight * (pLsPoint.P.X * pLsPoint.P.X + pLsPoint.P.Y * pLsPoint.P.Y);
			_b -= pLsPoint.Weight * pLsPoint.P.X;
			_c -= pLsPoint.Weight * pLsPoint.P.Y;
			_d -= pLsPoint.Weight * (pLsPoint.P.X * pLsPoint.Q.X + pLsPoint.P.Y * pLsPoint.Q.Y);
			_e -= pLsPoint.Weight * (pLsPoint.P.X * pLsPoint.Q.Y - pLsPoint.P.Y * pLsPoint.Q.X);
			_f -= pLsPoint.Weight * pLsPoint.Q.X;
			_g -= pLsPoint.Weight * pLsPoint.Q.Y;

			_totalWeight -= pLsPoint.Weight;
		}

		// -----
		// enables/disables a point in the optimization
		// -----
		private void SetEnabled(int pIndex, bool pEnabled)
		{
			// Out-of-range indexes are ignored, including the -1 that ComputeError leaves when no
			// enabled error is positive. Unchanged states are also ignored, so a point's terms are
			// never added or removed twice.
			if (pIndex < 0 || pIndex >= _points.Count)
				return;

			LSPoint lsPoint = (LSPoint)_points[pIndex];
			if (lsPoint.Enabled == pEnabled)
				return;

			lsPoint.Enabled = pEnabled;
			if (pEnabled) Add(lsPoint); else Remove(lsPoint);
		}

		// -----
		// Compute the transformation matrix that, when applied to normal points,
		// results in points that are as close as possible to the target points
		// add via map methods.
		// -----
		private void ComputeLeastSquareFit()
		{
			// We allow for the normal case of this code to be computed at the point of
			// access.  This means that the user can add as many points as he/she wants
			// and the code is not computed until the value of the map is required.
			if (_transform == null)
				ComputeIterativeTransform();
		}

		// -----
		// Iteratively compute transforms by disabling the worst point if
		// it is over MinRejectDistance
		// -----
		private void ComputeIterativeTransform()
		{
			// Each pass rejects one point, so at most MaxRejections points go; with the default of
			// 0 the first fit is kept. The comparison is strict, so an error equal to
			// MinRejectDistance still causes a rejection.
			int numTries = 0;
			while (true)
			{
				// calculate the transform
				ComputeTransform();

				// see what our error is and what point has the biggest residual
				ComputeError();

				// if there is no transform, the worst residual is acceptable or no more
				// rejections are allowed, it's the best approximation we can get
				if (_transform == null || _maxError < _minRejectDistance || numTries >= _maxRejections)
					break;

				// try without the worst point
				SetEnabled(_maxErrorIndex, false);
				numTries++;
			}
		}

		// -----
		// Compute the linear transformation defined by the current sample point
		// set, using a least squares method.
		// -----
		private void ComputeTransform()
		{
			// reset any previous transformation
			_transform = null;
			_denominator = 0;

			// need a positive number of points and totalWeight to compute the transform,
			// otherwise leave it null and return
			if (_numEnabledPoints <= 0 || _totalWeight <= 0)
				return;

			// calculate the common denominator for all components of the linear
			// transforms.  If the denominator is too small (not much spatial
			// distribution in the normal points) or if a, which should be strictly
			// non-negative, is 0 (a normal point in in the center of gravity of all
			// the normal points), leave the result null and return.
			_denominator = _a * _totalWeight - _b * _b - _c * _c;
			// The denominator equals W·Σw|P − centroid|², the weighted spread of the P points,
			// which is 0 when all enabled P coincide.
			if (_denominator <= 0 || _a == 0.0)
				return;

			// compute the target mapping point components.
			double m = (_a * _f - _b * _d + _c * _e) / _denominator;
			double n = (_a * _g - _c * _d - _b * _e) / _denominator;

			// now compute the linear component of the transformation matrix and use these
			// computations to compute the linear translation components.
			double A_A = (_d - _b * m - _c * n) / _a;
			double B_A = (_e + _c * m - _b * n) / _a;

			if (A_A == 0 && B_A == 0)
			{
				return;
			}

			// The linear rows (A, B) and (−B, A) limit the mapping to rotation and uniform scale
			// plus translation.
			_transform = new LinearTransform2d(new Vector2d(A_A, B_A), new Vector2d(-B_A, A_A), new Vector2d(m, n));
		}

		// -----
		// Compute the RMS error between our transformed normal points and the target
		// points. In addition, determine the point that is furthest away (worst) 
		// from its target point.
		// -----
		private void ComputeError()
		{
			// reset error fields upon entry
			_maxErrorIndex = -1;
			_maxError = 0;
			_errorAverage = 0;
			_spreadAverage = 0;

			// nothing to compute if the transform is the default
			if (_transform == null)
				return;

			// we'll compute the max and the RMS error in one pass, so keep the max error
			// in a temp var while we are summing up the squared error.
			double curMax = 0.0;
			double totalError = 0;

			// for each point in the set...
			for (int i = 0; i < _points.Count; i++)
			{
				LSPoint lsPoint = (LSPoint)_points[i];

				// compute the test point by applying the transform
				lsPoint.TestPoint = lsPoint.P * _transform;

				// compute and cache the squared error
				lsPoint.ErrorSq = lsPoint.Weight * lsPoint.TestPoint.GetDistanceSq(lsPoint.Q);

				// Every point gets a TestPoint and an error, but only enabled points feed the
				// total and the maximum. The squared distance is multiplied by Weight.
				if (lsPoint.Enabled)
				{
					// keep track of the total error
					totalError += lsPoint.ErrorSq;

					// keep track of the max error
					if (!(curMax >= lsPoint.ErrorSq))
					{
						curMax = lsPoint.ErrorSq;
						_maxErrorIndex = i;
					}
				}
			}

			// set up the return fields
			_maxError = Math.Sqrt(curMax);
			// For example, two weight-1 points off by 3 and 1 give sqrt(10 / 2) ≈ 2.24.
			// _spreadAverage reuses the _denominator left by the last ComputeTransform.
			_errorAverage = Math.Sqrt(Math.Abs(totalError) / _totalWeight);
			_spreadAverage = Math.Sqrt(Math.Abs(2 * _denominator) / _totalWeight);      // this is the RMS spread in the data
		}

		/// <summary>
		/// Uses the TestPoint values cached by ComputeError. It multiplies the squared weighted
		/// Pearson correlations of the x and y coordinates and takes the square root, giving
		/// |r_x·r_y|. A perfect fit gives 1, and an axis with no variance gives a non-finite value.
		/// </summary>
		private double GetCorrelation()
		{
			Vector2d meanTest = new Vector2d();
			Vector2d meanTarget = new Vector2d();
			Vector2d testSquared = new Vector2d();
			Vector2d targetSquared = new Vector2d();
			Vector2d correlation = new Vector2d();
			Vector2d testVector, targetVector;
			double correlationCoefficient;

			if (_numEnabledPoints <= 0 || _totalWeight <= 0)
				return 0;

			// compute the correlation between the test and target values.
			foreach (LSPoint lsPoint in _points)
			{
				if (lsPoint.Enabled)
				{
					testVector = (Vector2d)lsPoint.TestPoint;
					targetVector = (Vector2d)lsPoint.Q;
					meanTest += lsPoint.Weight * testVector;
					meanTarget += lsPoint.Weight * targetVector;
					testSquared += new Vector2d(lsPoint.Weight * testVector.X * testVector.X, lsPoint.Weight * testVector.Y * testVector.Y);
					targetSquared += new Vector2d(lsPoint.Weight * targetVector.X * targetVector.X, lsPoint.Weight * targetVector.Y * targetVector.Y);
					correlation += new Vector2d(lsPoint.Weight * testVector.X * targetVector.X, lsPoint.Weight * testVector.Y * targetVector.Y);
				}
			}

			Vector2d tmp1 = meanTest * (1.0 / _totalWeight);
			Vector2d tmp2 = meanTarget * (1.0 / _totalWeight);
			correlationCoefficient = (correlation.X - _totalWeight * tmp1.X * tmp2.X) * (correlation.X - _totalWeight * tmp1.X * tmp2.X) / ((testSquared.X - _totalWeight * tmp1.X * tmp1.X) * (targetSquared.X - _totalWeight * tmp2.X * tmp2.X));
			correlationCoefficient *= (correlation.Y - _totalWeight * tmp1.Y * tmp2.Y) * (correlation.Y - _totalWeight * tmp1.Y * tmp2.Y) / ((testSquared.Y - _totalWeight * tmp1.Y * tmp1.Y) * (targetSquared.Y - _totalWeight * tmp2.Y * tmp2.Y));
			correlationCoefficient = Math.Sqrt(correlationCoefficient);

			return correlationCoefficient;
		}

	}
}
