using System;
using System.Globalization;

namespace QualaZo.Common.Utilities.Geometry
{
    /// <summary>
    /// A compass heading in degrees. Its text form is the invariant-culture number, which
    /// BaseXmlSerializer stores and Parse reads back.
    /// </summary>
    [Serializable]
    public struct Heading
    {
        private readonly double m_degrees;

        public Heading(double degrees)
        {
            m_degrees = degrees;
        }

        public override string ToString()
        {
            return m_degrees.ToString("R", CultureInfo.InvariantCulture);
        }

        public static Heading Parse(string text)
        {
            return new Heading(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
        }
    }
}
