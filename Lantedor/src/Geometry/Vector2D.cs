using System;

using Lantedor.Geolocation;

namespace Lantedor.Geometry
{
    /// <summary>
    /// Represents a 2D vector
    /// </summary>
    public class Vector2D
    {
        private double m_x;
        private double m_y;

        /// <summary>
        /// Return or set (preserving length) the heading of the vector
        /// </summary>
        public Angle Heading
        {
            get
            {
                double angle = Math.Atan2( this.m_y, this.m_x );
                if (double.IsNaN( angle ))
                {
                    angle = 0;
                }

                return new Angle( angle, AngleUnit.Radian );
            }
            set
            {
                double length = Length;

                this.m_x = length * value.Cos;
                this.m_y = length * value.Sin;
            }
        }

        /// <summary>
        /// Check if length is 0
        /// </summary>
        public bool IsZeroLength
        {
            get
            {
                return this.m_x == 0 && this.m_y == 0;
            }
        }

        /// <summary>
        /// Return the length of the vector or set its length while preserving its heading.
        /// </summary>
        public double Length
        {
            get
            {
                return Math.Sqrt( this.m_x * this.m_x + this.m_y * this.m_y );
            }
            set
            {
                double length = Math.Sqrt( this.m_x * this.m_x + this.m_y * this.m_y );
                if (length == 0)
                {
                    this.m_x = value;
                    this.m_y = 0;
                }
                else
                {
                    this.m_x *= value / length;
                    this.m_y *= value / length;
                }
            }
        }

        /// <summary>
        /// Return the length of the vector squared
        /// </summary>
        public double LengthSq
        {
            get
            {
                return this.m_x * this.m_x + this.m_y * this.m_y;
            }
        }

        /// <summary>
        /// Return or set X
        /// </summary>
        public double X
        {
            get
            {
                return this.m_x;
            }
            set
            {
                this.m_x = value;
            }
        }

        public double Y
        {
            get
            {
                return this.m_y;
            }
            set
            {
                this.m_y = value;
            }
        }

        /// <summary>
        /// Construct with the coordinates
        /// </summary>
        public Vector2D(double pX, double pY)
        {
            this.m_x = pX;
            this.m_y = pY;
        }

        /// <summary>
        /// Construct from polar representation
        /// </summary>
        public Vector2D(Angle pHeading, double pLength)
        {
            this.m_x = pLength * pHeading.Cos;
            this.m_y = pLength * pHeading.Sin;
        }

        /// <summary>
        /// Substract two vectors
        /// </summary>
        public static Vector2D operator -(Vector2D a, Vector2D b)
        {
            return new Vector2D(a.m_x - b.m_x, a.m_y - b.m_y);
        }

        /// <summary>
        /// Invert vector
        /// </summary>
        public static Vector2D operator -(Vector2D v)
        {
            return new Vector2D(-v.m_x, -v.m_y);
        }

        /// <summary>
        /// Check two vectors inequality
        /// </summary>
        static public bool operator !=(Vector2D a, Vector2D b)
        {
            return a.m_x != b.m_x || a.m_y != b.m_y;
        }

        public static Vector2D operator *(Vector2D v, double k)
        {
            return new Vector2D(k * v.m_x, k * v.m_y);
        }

        /// <summary>
        /// Multiply vector by a given factor
        /// </summary>
        public static Vector2D operator *(double k, Vector2D v)
        {
            return new Vector2D(k * v.m_x, k * v.m_y);
        }

        /// <summary>
        /// Add two vectors
        /// </summary>
        public static Vector2D operator +(Vector2D a, Vector2D b)
        {
            return new Vector2D(a.m_x + b.m_x, a.m_y + b.m_y);
        }

        /// <summary>
        /// Check two vectors equality
        /// </summary>
        static public bool operator ==(Vector2D a, Vector2D b)
        {
            return a.m_x == b.m_x && a.m_y == b.m_y;
        }

        public override bool Equals(object obj)
        {
            return obj is Vector2D && this == (Vector2D)obj;
        }

        /// <summary>
        /// Get cross product with vector
        /// </summary>
        public double GetCrossProduct(Vector2D v)
        {
            return this.m_x * v.m_y - v.m_x * this.m_y;
        }

        /// <summary>
        /// Get dot product with vector
        /// </summary>
        public double GetDotProduct(Vector2D v)
        {
            return this.m_x * v.m_x + this.m_y * v.m_y;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode();
        }

        /// <summary>
        /// Get max length vector
        /// </summary>
        /// <param name="pMaxLength">MaxLength</param>
        /// <returns>Vector2D</returns>
        public Vector2D GetMaxLengthVector(double pMaxLength)
        {
            var currentLength = this.Length;
            if (currentLength != 0)
            {
                if (currentLength > pMaxLength)
                {
                    return this * (pMaxLength/currentLength);
                }
                else
                {
                    return this;
                }
            }

            return new Vector2D(0,0);
        }

        /// <summary>
        /// Get projection ratio
        /// </summary>
        public double GetProjectionRatio(Vector2D v)
        {
            double len = LengthSq;

            if (len != 0)
            {
                return GetDotProduct( v ) / len;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Return a copy of this vector rotated by the specified angle
        /// </summary>
        public Vector2D GetRotated(Angle pAngle)
        {
            double sinAngle = Math.Sin( pAngle.Radian );
            double cosAngle = Math.Cos( pAngle.Radian );

            return new Vector2D( this.m_x * cosAngle - this.m_y * sinAngle, this.m_x * sinAngle + this.m_y * cosAngle );
        }

        /// <summary>
        /// Get sine of the angle with vector
        /// </summary>
        public double GetSin(Vector2D v)
        {
            return GetCrossProduct( v ) / Math.Sqrt( LengthSq * v.LengthSq );
        }
    }
}
