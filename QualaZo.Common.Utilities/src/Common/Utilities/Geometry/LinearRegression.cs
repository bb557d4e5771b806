/*
 * Fits the line y = A + B·x to the points by ordinary least squares. It also estimates the
 * uncertainties of A and B, the chi-square of the residuals and the correlation coefficient.
 * Points come from Add or the constructor, and Fit must run before the result properties hold
 * values.
 */
using System;
using System.Collections.Generic;

namespace QualaZo.Common.Utilities.Geometry
{
	[Serializable]
	public class LinearRegression
	{
		private List<Point2d> _points = new List<Point2d>();

		public LinearRegression()
		{
		}

		/// <summary>
		/// The list is kept by reference, so the caller's changes, Add and Clear all act on the
		/// same List.
		/// </summary>
		public LinearRegression(List<Point2d> pPoints)
		{
			_points = pPoints;
		}

		public void Clear()
		{
			_points.Clear();
			_A = _B = _ChiSquare = _SigmaA = _SigmaB = _R = 0;
			_gotFit = false;
		}

		public int Count
		{
			get
			{
				return _points != null ? _points.Count : 0;
			}
		}

		public void Add(Point2d pPoint)
		{
			_points.Add(pPoint);
		}

		private double _A = 0.0;
		private double _B = 0.0;
		private double _SigmaA = 0.0;
		private double _SigmaB = 0.0;
		private double _ChiSquare = 0.0;
		private double _R = 0.0;
		private bool _gotFit = false;

		public bool GotFit
		{
			get { return _gotFit; }
		}

		public double A
		{
			get { return _A; }
		}

		public double B
		{
			get { return _B; }
		}

		public double SigmaA
		{
			get { return _SigmaA; }
		}

		public double SigmaB
		{
			get { return _SigmaB; }
		}

		public double ChiSquare
		{
			get { return _ChiSquare; }
		}

		public double CorrelationCoefficient
		{
			get { return _R; }
		}

		/// <summary>
		/// Compute linear regression.
		/// Reference: Bevington and Robinson, Data Reduction and Error Analysis for the Physical Sciences, 2nd Ed.,
		///  McGRAW-HILL, (1992)
		/// </summary>
		/// <returns>true if successful, false otherwise</returns>
		public bool Fit()
		{
			try
			{
				double x = 0;
				double y = 0;
				double sum_x = 0;
				double sum_y = 0;
				double sum_xx = 0;
				double sum_yy = 0;
				double sum_xy = 0;
				double long_N = 0;
				double x_ave = 0;
				double y_ave = 0;
				double Sxx = 0;
				double Syy = 0;
				double Sxy = 0;
				double sigma_y = 0;

				_A = _B = _ChiSquare = _SigmaA = _SigmaB = _R = 0;
				_gotFit = false;

				// At least three points are needed because sigma_y divides by Count − 2.
				if (Count < 3)
				{
					return false;
				}

				foreach (Point2d pt in _points)
				{
					sum_x += pt.X;
					sum_y += pt.Y;
					sum_xx += pt.X * pt.X;
					sum_yy += pt.Y * pt.Y;
					sum_xy += pt.X * pt.Y;
				}

				long_N = Count;
				x_ave = sum_x / long_N;
				y_ave = sum_y / long_N;
				foreach (Point2d pt in _points)
				{
					x = pt.X - x_ave;
					y = pt.Y - y_ave;
					Sxx += x * x;
					Syy += y * y;
					Sxy += x * y;
					_B += x * pt.Y;
				}
				// For example, (0,1), (1,3) and (2,5) give x mean 1, Sxx 2, B = (−1 + 5) / 2 = 2,
				// A = (9 − 3·2) / 3 = 1 and chi-square 0.
				if (Sxx == 0)
				{
					_B = 0;
					return false;
				}
				_B /= Sxx;
				_A = (sum_y - sum_x * _B) / long_N;
				// These are unit-error sigmas, later scaled by the residual standard deviation
				// sigma_y.
				_SigmaA = Math.Sqrt((1.0 + (sum_x * sum_x) / (long_N * Sxx)) / long_N);
				_SigmaB = Math.Sqrt(1.0 / Sxx);
				if (Syy == 0)
				{
					_R = 1;
				}
				else
				{
					_R = Sxy / Math.Sqrt(Sxx * Syy);
				}
				foreach (Point2d pt in _points)
				{
					_ChiSquare += (pt.Y - _A - _B * pt.X) * (pt.Y - _A - _B * pt.X);
				}
				sigma_y = Math.Sqrt(_ChiSquare / (Count - 2));
				_SigmaA *= sigma_y;
				_SigmaB *= sigma_y;

				_gotFit = true;

				return true;
			}
			catch (Exception)
			{
				// Clear also empties the point list, so a failed fit discards the data.
				Clear();
				return false;
			}
		}
	}
}
