/*
 * Stores an angle as one radian value and converts it on demand to degrees from east, or to map
 * degrees, which are the same angle with the sign flipped. Comparison, arithmetic and hashing all
 * use the raw radian value. Nothing is ever wrapped into one turn, so angles that differ by full
 * turns compare unequal.
 */
using System;

namespace Lantedor.Geometry
{
    /// <summary>
    /// Represents an angle.
    /// </summary>
    /// <remarks>
    /// class designed to hold angle in "math" format in any angle unit
    /// </remarks>
    public struct Angle
    {
        /// <summary>
        /// This is the only stored state, in radians; every other unit is derived from it on each
        /// read.
        /// </summary>
        private double m_angle;

        /// <summary>
        /// Radian
        /// </summary>
        public double Radian
        {
            get { return m_angle; }
            set { m_angle = value; }
        }

        /// <summary>
        /// Degree with respect to East
        /// </summary>
        public double Degree
        {
            get { return m_angle * Constants.RadianToDegree; }
            set { m_angle = value * Constants.DegreeToRadian; }
        }

        /// <summary>
        /// Heading
        /// </summary>
        public double MapDegree
        {
            // Negates the angle: a math angle of +90 degrees reads as -90 map degrees, and setting
            // 45 map degrees stores -45 degrees in radians.
            get { return -m_angle * Constants.RadianToDegree; }
            set { m_angle = -value * Constants.DegreeToRadian; }
        }

        /// <summary>
        /// Get Sinus
        /// </summary>
        public double Sin
        {
            get { return Math.Sin(m_angle); }
        }

        /// <summary>
        /// Get Cosine
        /// </summary>
        public double Cos
        {
            get { return Math.Cos(m_angle); }
        }

        /// <summary>
        /// Get Tangent
        /// </summary>
        public double Tan
        {
            get { return Math.Tan(m_angle); }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Angle(double pDegree)
        {
            // A lone double is taken as degrees, so new Angle(180) holds pi radians.
            this.m_angle = pDegree * Constants.DegreeToRadian;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Angle(double pAngle, AngleUnit pUnits)
        {
            // A struct constructor must assign its field before it may call property setters on
            // this.
            this.m_angle = 0;

            switch (pUnits)
            {
                case Geometry.AngleUnit.Radian:
                    this.Radian = pAngle;
                    break;
                case Geometry.AngleUnit.Degree:
                    this.Degree = pAngle;
                    break;
                case Geometry.AngleUnit.MapDegree:
                    this.MapDegree = pAngle;
                    break;
                // An enum value outside the three cases throws instead of leaving a zero angle.
                default:
                    throw new ArgumentException("Invalid units argument in Angle constructor.");
            }
        }

        public override int GetHashCode()
        {
            return m_angle.GetHashCode();
        }

        public override bool Equals(object pObject)
        {
            // Unboxes and compares radians exactly, so NaN never equals itself and tiny rounding
            // differences make angles unequal.
            return pObject is Angle && (Angle)this == (Angle)pObject;
        }

        public static bool operator ==(Angle a, Angle b)
        {
            return a.m_angle == b.m_angle;
        }

        public static bool operator !=(Angle a, Angle b)
        {
            return a.m_angle != b.m_angle;
        }

        public static bool operator <=(Angle a, Angle b)
        {
            return a.m_angle <= b.m_angle;
        }

        public static bool operator >=(Angle a, Angle b)
        {
            return a.m_angle >= b.m_angle;
        }

        public static bool operator <(Angle a, Angle b)
        {
            return a.m_angle < b.m_angle;
        }

        public static bool operator >(Angle a, Angle b)
        {
            return a.m_angle > b.m_angle;
        }

        public static Angle operator +(Angle a, Angle b)
        {
            // The sum is not wrapped: 350 plus 20 degrees gives 370 degrees, not 10.
            Angle result;
            result.m_angle = a.m_angle + b.m_angle;
            return result;
        }

        public static Angle operator -(Angle a, Angle b)
        {
            Angle result;
            result.m_angle = a.m_angle - b.m_angle;
            return result;
        }

        public static Angle operator *(Angle a, double k)
        {
            Angle result;
            result.m_angle = k * a.m_angle;
            return result;
        }

        /// <summary>
        /// Scaling gives the same result in either operand order; 30 degrees times 2 gives 60
        /// degrees.
        /// </summary>
        public static Angle operator *(double k, Angle a)
        {
            Angle result;
            result.m_angle = k * a.m_angle;
            return result;
        }

        public static Angle operator -(Angle a)
        {
            Angle result;
            result.m_angle = -a.m_angle;
            return result;
        }

        // absolute value of the angle
        public Angle GetAbsolute()
        {
            // Works on the radian value, so -30 degrees becomes 30 degrees.
            Angle result;
            result.m_angle = Math.Abs(m_angle);
            return result;
        }

        /// <summary>
        /// Converts the value of the current instance to its equivalent string representation in degrees.
        /// </summary>
        /// <returns>
        /// A string that contains the angle in degrees.
        /// </returns>
        public override string ToString()
        {
            // The double is formatted with the current culture, so the decimal separator can vary
            // between machines.
            return this.Degree.ToString();
        }
    }
}
