using Lantedor.Geolocation;

namespace Lantedor.Geometry
{
    /// <summary>
    /// Represents a 2D segment
    /// </summary>
    public struct Segment2D
    {
        private Point2D m_from;
        private Point2D m_to;

        /// <summary>
        /// Construct from start point and heading and length
        /// </summary>
        public Segment2D(Point2D pFrom, Angle pHeading, double pLength)
        {
            this.m_from = pFrom;
            this.m_to = pFrom + new Vector2D(pHeading, pLength);
        }

        /// <summary>
        /// Construct from start and end points
        /// </summary>
        public Segment2D(Point2D pFrom, Point2D pTo)
        {
            this.m_from = pFrom;
            this.m_to = pTo;
        }

        /// <summary>
        /// Construct from one end point and a vector
        /// </summary>
        public Segment2D(Point2D pFrom, Vector2D pVector)
        {
            this.m_from = pFrom;
            this.m_to = pFrom + pVector;
        }

        /// <summary>
        /// Return From point
        /// </summary>
        public Point2D From
        {
            get
            {
                return this.m_from;
            }
            set
            {
                this.m_from = value;
            }
        }

        /// <summary>
        /// Return Heading
        /// </summary>
        public Angle Heading
        {
            get
            {
                return (this.m_to - this.m_from).Heading;
            }
        }

        /// <summary>
        /// Get Length
        /// </summary>
        public double Length
        {
            get
            {
                return (this.m_to - this.m_from).Length;
            }
        }

        /// <summary>
        /// Get Length Squared
        /// </summary>
        public double LengthSq
        {
            get
            {
                return (this.m_to - this.m_from).LengthSq;
            }
        }

        public Point2D To
        {
            get
            {
                return this.m_to;
            }
            set
            {
                this.m_to = value;
            }
        }

        /// <summary>
        /// Get Vector
        /// </summary>
        public Vector2D Vector
        {
            get
            {
                return this.m_to - this.m_from;
            }
        }

        /// <summary>
        /// Get closest point
        /// </summary>
        public Point2D GetClosestPoint( Point2D p, out double t )
        {
            t = (this.m_to - this.m_from).GetProjectionRatio( p - this.m_from );
            if (t <= 0)
            {
                t = 0;
                return this.m_from;
            }
            else if (t >= 1)
            {
                t = 1;
                return this.m_to;
            }
            else
            {
                return this.GetInterpolation( t );
            }
        }

        /// <summary>
        /// Get closest point
        /// </summary>
        public Point2D GetClosestPoint( Point2D p )
        {
            double t;
            return this.GetClosestPoint( p, out t );
        }

        /// <summary>
        /// Get the distance to the line
        /// </summary>
        public double GetDistance( Point2D p )
        {
            return this.GetClosestPoint( p ).GetDistance( p );
        }

        /// <summary>
        /// Get the distance squared to the line
        /// </summary>
        public double GetDistanceSq( Point2D p )
        {
            return this.GetClosestPoint( p ).GetDistanceSq( p );
        }            

        /// <summary>
        /// Get point as a function of time
        /// </summary>
        public Point2D GetInterpolation( double t )
        {
            return this.m_from.GetInterpolation( this.m_to, t );
        }
    }
}
