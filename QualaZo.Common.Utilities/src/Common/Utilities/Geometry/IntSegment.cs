/*
 * Represents an integer line segment and does vector geometry on it, including slopes, points at a
 * parameter, projections, distances and intersections, mostly with integer dot and cross products.
 * Clamp clips a segment to an axis-aligned box by calling Intersection against each box edge. Mix
 * merges two segments with a length-weighted principal-axis fit. Transform and InverseTransform
 * map arrays of segments through a frame given by a corner and two direction vectors. Integer
 * divisions truncate toward zero, and zero-length or parallel inputs can reach a division by zero.
 */
using System;
using System.Drawing;

namespace QualaZo.Common.Utilities.Geometry
{
	public struct IntSegment
	{
		public Point To;

		public Point From;

		/// <summary>
		/// Integer division truncates toward zero, so the midpoint of (0,0)-(-3,0) is (-1,0).
		/// </summary>
		public Point Middle { get { return new Point((To.X + From.X) / 2, (To.Y + From.Y) / 2); } }

		public Point ReverseVector { get { return From - (Size) To; } }

		public Point Vector { get { return To - (Size) From; } }

		public IntSegment Reverse { get { return new IntSegment(To, From); } }

		public int Width { get { return Math.Abs(To.X - From.X); } }
		public int Height { get { return Math.Abs(To.Y - From.Y); } }

		/// <summary>
		/// Slope dy/dx. A vertical segment gives an infinity with the sign of dy, and a zero-length
		/// segment gives NegativeInfinity.
		/// </summary>
		public double HorizontalSlope { get { if (To.X == From.X) { if (To.Y <= From.Y) return double.NegativeInfinity; else return double.PositiveInfinity; } else { return (double)(To.Y - From.Y) / (To.X - From.X); } } }

		public double VerticalSlope { get { if (To.Y == From.Y) { if (To.X <= From.X) return double.NegativeInfinity; else return double.PositiveInfinity; } else { return (double)(To.X - From.X) / (To.Y - From.Y); } } }

		/// <summary>
		/// Position 0 gives From and 1 gives To, and values outside 0..1 extrapolate. Each
		/// coordinate is rounded, so At(0.5) on (0,0)-(3,0) gives (2,0).
		/// </summary>
		public Point At(double position)
		{
			return new Point(From.X + (int) Math.Round((To.X - From.X) * position), From.Y + (int) Math.Round((To.Y - From.Y) * position));
		}

		/// <summary>
		/// Both use truncating integer arithmetic: on (0,0)-(3,1), YAtX(2) is 2*1/3 = 0. YAtX
		/// throws DivideByZeroException on a vertical segment, and XAtY does so on a horizontal
		/// one.
		/// </summary>
		public int YAtX(int x) { return From.Y + ((x - From.X) * (To.Y - From.Y)) / (To.X - From.X); }
		public int XAtY(int y) { return From.X + ((y - From.Y) * (To.X - From.X)) / (To.Y - From.Y); }

		public IntSegment(Point from, Point to)
		{
			To = to;
			From = from;
		}

		public double Length { get { return Lenght(Vector); } }
		public static double Lenght(Point p) { return Math.Sqrt(p.X * p.X + p.Y * p.Y); }

		public static int Lenght2(Point p) { return p.X * p.X + p.Y * p.Y; }

		public static int Dot(Point p1, Point p2) { return p1.X * p2.X + p1.Y * p2.Y; }

		public int Area(IntSegment seg)
		{
			Point v1 = Vector, v2 = seg.Vector;
			return Math.Abs((v1.X * v2.Y) - (v2.X * v1.Y));
		}

		public double Distance(Point p, bool isFinite = true) { return Lenght(p - (Size) Closest(p, isFinite)); }

		/// <summary>
		/// The cross product divided by Length has the perpendicular distance to the infinite line
		/// as its magnitude, and its sign gives the side. A zero-length segment yields a non-finite
		/// double.
		/// </summary>
		public double SignedDistance(Point pt)
		{
			Point v1 = Vector, v2 = pt - (Size) From;
			return ((double) ((v1.X * v2.Y) - (v2.X * v1.Y))) / Length;
		}

		/// <summary>
		/// If the endpoints lie on opposite sides of line, d1 = 3 and d2 = -1 give (9 + 1) / 4 =
		/// 2.5. If they lie on the same side, the result is the mean, so 2 and 4 give 3.
		/// </summary>
		public double AverageDistance(IntSegment line)
		{
			double d1 = line.SignedDistance(From), d2 = line.SignedDistance(To), retval = 0;
			if ((d1 >= 0) ^ (d2 >= 0)) retval = (Squared(d1) + Squared(d2)) / Math.Abs(d1 - d2);
			else retval = Math.Abs(d1 + d2) / 2;
			return retval;
		}

		static double Squared(double v) { return v * v; }

		/// <summary>
		/// Each end moves outward by ratio times the whole vector, rounded once: ratio 0.5 on
		/// (0,0)-(10,0) gives (-5,0)-(15,0). A negative ratio shrinks the segment.
		/// </summary>
		public IntSegment Expanded(double ratio)
		{
			Point vec = Vector;
			vec.X = (int) Math.Round(ratio * vec.X);
			vec.Y = (int) Math.Round(ratio * vec.Y);
			return new IntSegment(From - (Size) vec, To + (Size) vec);
		}

		/// <summary>
		/// Solves From + t1*Vector = seg.From + t2*seg.Vector by Cramer's rule, with ReverseVector
		/// moving both unknowns to one side. For example, (0,0)-(4,0) against (2,-2)-(2,2) gives
		/// denom -16, t1 = t2 = 0.5 and the point (2,0). Parallel segments give denom 0 and
		/// non-finite parameters.
		/// </summary>
		public Point Intersection(IntSegment seg, out double t1, out double t2)
		{
			Point v, w;
			int denom;
			v = Vector;
			w = seg.ReverseVector;
			denom = v.X * w.Y - w.X * v.Y;
			Point c = seg.From - (Size) From;
			t1 = (1.0 / denom) * (w.Y * c.X - w.X * c.Y);
			t2 = (1.0 / denom) * (-v.Y * c.X + v.X * c.Y);
			return At(t1);
		}

		/// <summary>
		/// Num/Denom is the projection parameter. With isFinite set, values below 0 clamp to From
		/// and values of 1 or more clamp to To, so a zero-length segment returns To. For example,
		/// (0,0)-(10,0) with pt (3,5) gives Num 30, Denom 100 and the point (3,0).
		/// </summary>
		public Point Closest(Point pt, bool isFinite = true)
		{
			Point v1 = Vector, v2 = pt - (Size) From;
			int Num, Denom;

			Num = Dot(v1, v2);
			if (isFinite && (Num < 0))
				return From;

			Denom = Dot(v1, v1);
			if (isFinite && (Num >= Denom))
				return To;
			return From + new Size(Num * v1.X / Denom, Num * v1.Y / Denom);
		}

		public double ProjectionOf(Point pt)
		{
			Point b = Vector, a = pt - (Size) From;
			return Dot(b, a) / Length;
		}

		/// <summary>
		/// If both endpoints lie inside the inclusive box, the segment comes back unchanged.
		/// Otherwise, the outside endpoint is moved onto each straddled box edge that is hit
		/// between that edge's corners. If no hit is accepted, for instance when both endpoints lie
		/// beyond the same side, the result is the default segment (0,0)-(0,0).
		/// </summary>
		public IntSegment Clamp(int xmin, int xmax, int ymin, int ymax)
		{
			bool in1 = From.X >= xmin && From.X <= xmax && From.Y >= ymin && From.Y <= ymax;
			bool in2 = To.X >= xmin && To.X <= xmax && To.Y >= ymin && To.Y <= ymax;
			if (in1 && in2) return this;
			IntSegment tmp = this;
			int count = 0;
			// These tests read the original endpoints, while the intersection is taken on tmp,
			// which earlier edges may already have shortened.
			if ((From.X < xmin) ^ (To.X < xmin))
			{
				double t1, t2; Point pt;
				pt = tmp.Intersection(new IntSegment(new Point(xmin, ymin), new Point(xmin, ymax)), out t1, out t2);
				if (t2 >= 0 && t2 <= 1)
				{
					if (From.X < xmin) tmp.From = pt; else tmp.To = pt;
					count++;
				}
			}
			if ((From.X > xmax) ^ (To.X > xmax))
			{
				double t1, t2; Point pt;
				pt = tmp.Intersection(new IntSegment(new Point(xmax, ymin), new Point(xmax, ymax)), out t1, out t2);
				if (t2 >= 0 && t2 <= 1)
				{
					if (From.X > xmax) tmp.From = pt; else tmp.To = pt;
					count++;
				}
			}
			if ((From.Y < ymin) ^ (To.Y < ymin))
			{
				double t1, t2; Point pt;
				pt = tmp.Intersection(new IntSegment(new Point(xmin, ymin), new Point(xmax, ymin)), out t1, out t2);
				if (t2 >= 0 && t2 <= 1)
				{
					if (From.Y < ymin) tmp.From = pt; else tmp.To = pt;
					count++;
				}
			}
			if ((From.Y > ymax) ^ (To.Y > ymax))
			{
				double t1, t2; Point pt;
				pt = tmp.Intersection(new IntSegment(new Point(xmin, ymax), new Point(xmax, ymax)), out t1, out t2);
				if (t2 >= 0 && t2 <= 1)
				{
					if (From.Y > ymax) tmp.From = pt; else tmp.To = pt;
					count++;
				}
			}
			if (count == 0) tmp = new IntSegment();
			return tmp;
		}

		// Transforms a segment so that it is as if its the image by a given transformation of all points (assumes an anisotropic mapping defined by corner,hDir,vDir)
		// The inverse transform of the transformed segment equals the input (assuming no rounding in-between), thanks to the clever implementation of Point.
		public static IntSegment[] Transform(IntSegment[] input_seg, Point corner, Point hDir, Point vDir)
		{
			// Using the fact that Map is distributive over Add (or ignoring rounding issues), we Map The lines by mapping their defining points.
			int hDirLen = (int) (Lenght(hDir) + 0.5), vDirLen = (int) (Lenght(vDir) + 0.5);
			// A point p maps to (hDir·p / |hDir|, vDir·p / |vDir|) + corner, with the lengths
			// rounded to integers. A zero direction vector rounds to length 0 and throws
			// DivideByZeroException.
			IntSegment[] seg = new IntSegment[input_seg.Length];
			for (int i = 0; i < input_seg.Length; i++)
			{
				Point tmp = input_seg[i].From;
				seg[i].From = new Point(Dot(hDir, tmp) / hDirLen, Dot(vDir, tmp) / vDirLen) + (Size) corner;
				tmp = input_seg[i].To;
				seg[i].To = new Point(Dot(hDir, tmp) / hDirLen, Dot(vDir, tmp) / vDirLen) + (Size) corner;
			}

			return seg;
		}

		// Returns the inverse transform of a segment, ie the segment defined by the given transform which outputs the given input_seg
		public static IntSegment[] InverseTransform(IntSegment[] input_seg, Point corner, Point hDir, Point vDir)
		{
			// Points are moved back by corner, dotted with Hinv and Vinv, which carry the rounded
			// lengths, and divided by det with truncation. Collinear directions make det 0 and
			// throw DivideByZeroException.
			int hDirLen = (int) (Lenght(hDir) + 0.5), vDirLen = (int) (Lenght(vDir) + 0.5);
			int det = hDir.X * vDir.Y - vDir.X * hDir.Y; // Determinant of the tranformation matrix [hDir vDir]

			Point Hinv = new Point(vDir.Y * hDirLen, -hDir.Y * vDirLen);
			Point Vinv = new Point(-vDir.X * hDirLen, hDir.X * vDirLen);

			IntSegment[] seg = new IntSegment[input_seg.Length];
			for (int i = 0; i < input_seg.Length; i++)
			{
				Point tmp = input_seg[i].From - (Size) corner;
				seg[i].From = new Point(Dot(Hinv, tmp) / det, Dot(Vinv, tmp) / det);
				tmp = input_seg[i].To - (Size) corner;
				seg[i].To = new Point(Dot(Hinv, tmp) / det, Dot(Vinv, tmp) / det);
			}

			return seg;
		}

		public static PointF[][] ToLines(IntSegment[] input_seg)
		{
			var input_lns = new PointF[input_seg.Length][];
			for (int i = 0; i < input_lns.Length; i++) input_lns[i] = new PointF[] { new PointF(input_seg[i].From.X, input_seg[i].From.Y), new PointF(input_seg[i].To.X, input_seg[i].To.Y) };
			return input_lns;
		}

		/// <summary>
		/// Each segment's share of the total length weights its endpoints. The result spans the
		/// extreme projections of all four endpoints on the main axis. For example, (0,0)-(10,0)
		/// and (0,2)-(10,2) give centre (5,1), lxx 50, lyy 2, lxy 0, axis (-1,0), projections ±5,
		/// and the result (10,1)-(0,1), in reversed direction.
		/// </summary>
		public static IntSegment Mix(IntSegment seg1, IntSegment seg2) // Default weights are by length
		{
			double w1 = seg1.Length, w2 = seg2.Length;
			double w = w1 + w2;
			w1 /= w;
			w2 /= w;
			double x = (w1 * (seg1.From.X + seg1.To.X) + w2 * (seg2.From.X + seg2.To.X)) / 2;
			double y = (w1 * (seg1.From.Y + seg1.To.Y) + w2 * (seg2.From.Y + seg2.To.Y)) / 2;
			double lxx = w1 * (Squared(seg1.From.X - x) + Squared(seg1.To.X - x)) + w2 * (Squared(seg2.From.X - x) + Squared(seg2.To.X - x));
			double lyy = w1 * (Squared(seg1.From.Y - y) + Squared(seg1.To.Y - y)) + w2 * (Squared(seg2.From.Y - y) + Squared(seg2.To.Y - y));
			double lxy = w1 * ((seg1.From.X - x) * (seg1.From.Y - y) + (seg1.To.X - x) * (seg1.To.Y - y)) +
										w2 * ((seg2.From.X - x) * (seg2.From.Y - y) + (seg2.To.X - x) * (seg2.To.Y - y));
			double d = Math.Sqrt(Squared(lxx - lyy) + 4 * Squared(lxy));
			double l1 = (lxx + lyy + d) / 2, l2 = (lxx + lyy - d) / 2;
			double l = Math.Abs(l1) > Math.Abs(l2) ? l1 : l2; // Eigenvalues.

			// Of the two orthonormal eigenvectors (a1,b1),(a2,b2), get the one whose coefficients are the sturdiest
			double dx, dy;
			// Each row of the scatter matrix minus l gives a perpendicular. The row with the
			// larger diagonal term is used, so the vector cannot collapse to (0,0), as it would
			// when lxy is 0 and l equals lxx.
			if (Math.Abs(lxx - l) > Math.Abs(lyy - l)) { dx = -lxy; dy = lxx - l; }
			else { dx = lyy - l; dy = -lxy; }
			double dn = Math.Sqrt(1 / (Squared(dx) + Squared(dy))); // normalize
			dx *= dn; dy *= dn;

			// And now for the t1,t2 parameters
			double t1 = dx * (seg1.From.X - x) + dy * (seg1.From.Y - y);
			double t2 = t1;
			double t = dx * (seg1.To.X - x) + dy * (seg1.To.Y - y);
			if (t > t1) t1 = t;
			if (t < t2) t2 = t;
			t = dx * (seg2.From.X - x) + dy * (seg2.From.Y - y);
			if (t > t1) t1 = t; else if (t < t2) t2 = t;
			t = dx * (seg2.To.X - x) + dy * (seg2.To.Y - y);
			if (t > t1) t1 = t; else if (t < t2) t2 = t;

			return new IntSegment(new Point((int) Math.Round(x + t2 * dx), (int) Math.Round(y + t2 * dy)), new Point((int) Math.Round(x + t1 * dx), (int) Math.Round(y + t1 * dy)));
		}

		// Flip the segments to make sure the righter part is always the higher point
		public static void ForceToPositive(IntSegment[] seg)
		{
			// The test means v.X + v.Y < 0, so (-3,1) becomes (3,-1). The array is changed in
			// place.
			for (int i = 0; i < seg.Length; i++)
			{
				Point v = seg[i].Vector;
				if (v.X < -v.Y) seg[i] = seg[i].Reverse;
			}
		}
		public static IntSegment operator *(IntSegment seg, int scale)
		{
			return new IntSegment(new Point(seg.From.X * scale, seg.From.Y * scale), new Point(seg.To.X * scale, seg.To.Y * scale));
		}

		/// <summary>
		/// Coordinates truncate toward zero, and a scale of 0 throws DivideByZeroException.
		/// </summary>
		public static IntSegment operator /(IntSegment seg, int scale)
		{
			return new IntSegment(new Point(seg.From.X / scale, seg.From.Y / scale), new Point(seg.To.X / scale, seg.To.Y / scale));
		}
	}
}
