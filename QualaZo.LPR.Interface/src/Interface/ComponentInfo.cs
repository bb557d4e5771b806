/*
 * Describes one recognized character component: its winning class and score, optional per-class
 * probabilities, four corner points and its place in the plate pattern. The center, width and
 * height are computed from the corners each time they are read. Instances go to and from XML
 * through the base serializer. Pattern info is never written, so deserialization resets it to its
 * defaults. Setting a new FirstClass drops the probabilities dictionary, so constructors and
 * Deserialize assign the class before the probabilities.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using QualaZo.Common.Utilities.XmlSerialization;
using System.Xml;

namespace QualaZo.LPR.Interface
{
    /// <summary>
    /// Key/value pairs of plate information.
    /// </summary>
    [Serializable]
    [Guid("00471C08-2D2E-460e-AD38-341A7FBC974A")]
    public class ComponentInfo : BaseXmlSerializer, IComponentForPattern, IComponentWithPosition, IComponentWithDimensions, IComponentWithScore
    {
        #region Public Members

        /// <summary>
        /// The copy gets its own probabilities dictionary and its own pattern info object, and the
        /// Point corners are value types, so edits to the clone do not reach this instance.
        /// </summary>
        public ComponentInfo Clone()
        {
            return new ComponentInfo(this);
        }

        /// <summary>
        /// Chains through the class/score/probabilities constructor, which also sets a default
        /// pattern info before it is replaced below.
        /// </summary>
        public ComponentInfo(ComponentInfo component)
            : this(component.FirstClass, component.FirstScore, component.AllClassesProbabilities)
        {
            TopLeft = component.TopLeft;
            TopRight = component.TopRight;
            BottomLeft = component.BottomLeft;
            BottomRight = component.BottomRight;

            // A new pattern info object, so changing the clone's indexes leaves the source
            // unchanged.
            PatternInfo = new ComponentPatternInfo(component.PatternInfo);
        }

        /// <summary>
        /// FirstClass is set before the probabilities are copied, because its setter nulls
        /// AllClassesProbabilities whenever the class changes. With a null dictionary argument, the
        /// probabilities stay null.
        /// </summary>
        public ComponentInfo(string firstClass, float firstScore, IDictionary<string, float> allClassesProabilities)
            : this()
        {
            FirstClass = firstClass;
            FirstScore = firstScore;
            if (allClassesProabilities != null)
            {
                // The entries go into a new dictionary sized to the source, so the caller's
                // dictionary is never shared. The source keys are unique, so the adds below cannot
                // collide.
                AllClassesProbabilities = new Dictionary<string, float>(allClassesProabilities.Count);

                foreach (KeyValuePair<string, float> keyValue in allClassesProabilities)
                {
                    AllClassesProbabilities.Add(keyValue);
                }
            }
        }

        /// <summary>
        /// Gets or sets the first score.
        /// </summary>
        /// <value>
        /// The first score.
        /// </value>
        public float FirstScore { get; set; }

        /// <summary>
        /// Gets or sets all the classes probabilities.
        /// </summary>
        /// <value>
        /// All the classes probabilities.
        /// </value>
        public IDictionary<string, float> AllClassesProbabilities { get; set; }
        public ComponentPatternInfo PatternInfo { get; set; }
        private string m_firstClass;
        public string FirstClass
        {
            get
            {
                return m_firstClass;
            }
            set
            {
                // Only a real change clears the probabilities, so assigning the same class again
                // keeps them.
                if (m_firstClass != value)
                {
                    m_firstClass = value;
                    // The probabilities belonged to the earlier class result. Code that needs both
                    // must set the class first and the probabilities after.
                    AllClassesProbabilities = null;
                }
            }
        }

        #region Position / Scale

        public Point TopLeft;
        public Point TopRight;
        public Point BottomLeft;
        public Point BottomRight;

        /// <summary>
        /// Gets The X coordinate of the center of the component.
        /// </summary>
        /// <value>
        /// The X middle coordinate.
        /// </value>
        public int XMiddle
        {
            get
            {
                // Integer average of the four corners, truncated: X values 10, 20, 11 and 21 sum
                // to 62, and 62 / 4 gives 15.
                return (TopLeft.X + TopRight.X + BottomLeft.X + BottomRight.X) / 4;
            }
        }
        /// <summary>
        /// Gets The Y coordinate of the center of the component.
        /// </summary>
        /// <value>
        /// The Y middle coordinate.
        /// </value>
        public int YMiddle
        {
            get
            {
                return (TopLeft.Y + TopRight.Y + BottomLeft.Y + BottomRight.Y) / 4;
            }
        }

        public Point Middle
        {
            get
            {
                return new Point(XMiddle, YMiddle);
            }
        }

        /// <summary>
        /// The average of the top and bottom lengths
        /// </summary>
        public int Width
        {
            get
            {
                // Counts pixels inclusively on each edge, then averages them: top 10 to 29 is 20
                // and bottom 12 to 29 is 18, so the width is 19.
                return (((TopRight.X - TopLeft.X + 1) + (BottomRight.X - BottomLeft.X + 1)) / 2);
            }
        }
        /// <summary>
        /// The average of the left and right lengths
        /// </summary>
        public int Height
        {
            get
            {
                // Same inclusive count on the vertical edges: left 5 to 24 is 20 and right 6 to 24
                // is 19, so (20 + 19) / 2 = 19 after truncation.
                return (((BottomLeft.Y - TopLeft.Y + 1) + (BottomRight.Y - TopRight.Y + 1)) / 2);
            }
        }

        #endregion

        #endregion
        #region Serialization
        #region Constants
        private const string ClassName = "ComponentInfo"; // cannot change!

        private const String KeyTopLeft = "TopLeft";
        private const String KeyTopRight = "TopRight";
        private const String KeyBottomLeft = "BottomLeft";
        private const String KeyBottomRight = "BottomRight";

        private const String KeyFirstClass = "FirstClass"; // cannot change!
        private const String KeyFirstScore = "FirstScore"; // cannot change!

        private const String KeyAllClassesProbabilities = "AllClassesProbabilities";
        /// <summary>
        /// Second key for the probabilities element, read only when the current key gives no
        /// dictionary.
        /// </summary>
        private const String OldKeyAllClassesProbabilities = "AllClassesProabilities";
        /// <summary>
        /// Taken once from the executing assembly's version and written into each serialized
        /// element.
        /// </summary>
        private static readonly Version s_CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version;
        #endregion

        public ComponentInfo()
        {
            PatternInfo = new ComponentPatternInfo();
        }
        // Constructors ////////////////////////////////////////////////////////////
        public ComponentInfo(byte[] pXmlBuffer)
        {
            Deserialize(pXmlBuffer);
        }
        public ComponentInfo(XmlElement pRootElement)
        {
            // This constructor does not chain to the default one, so PatternInfo comes only from
            // the assignment at the end of Deserialize.
            Deserialize(pRootElement);
        }

        #region ISerializable Members
        protected override Version CurrentVersion
        {
            get { return s_CurrentVersion; }
        }

        /// <summary>
        /// Writes the corners, the class and the score, plus the probabilities when present.
        /// Pattern info is not written.
        /// </summary>
        public override void Serialize(XmlElement pRootElement)
        {
            XmlElement pClassElement = CreateClassXmlElement(pRootElement, ClassName);
            WriteXmlVersion(pClassElement, CurrentVersion);
            WriteElementValue(pClassElement, KeyTopLeft, TopLeft);
            WriteElementValue(pClassElement, KeyTopRight, TopRight);
            WriteElementValue(pClassElement, KeyBottomLeft, BottomLeft);
            WriteElementValue(pClassElement, KeyBottomRight, BottomRight);
            WriteElementValue(pClassElement, KeyFirstClass, FirstClass);
            WriteElementValue(pClassElement, KeyFirstScore, FirstScore);
            if (AllClassesProbabilities != null)
            {
                WriteElementDictionary(pClassElement, KeyAllClassesProbabilities, AllClassesProbabilities);
            }
        }
        protected override void Deserialize(XmlElement pRootElement)
        {
            XmlElement pClassElement = ReadClassXmlElement(pRootElement, ClassName);
            ReadXmlVersion(pClassElement);
            TopLeft = (Point)ReadElementValue(pClassElement, KeyTopLeft, TopLeft, typeof(Point));
            TopRight = (Point)ReadElementValue(pClassElement, KeyTopRight, TopRight, typeof(Point));
            BottomLeft = (Point)ReadElementValue(pClassElement, KeyBottomLeft, BottomLeft, typeof(Point));
            BottomRight = (Point)ReadElementValue(pClassElement, KeyBottomRight, BottomRight, typeof(Point));
            // The class is read before the probabilities, because a changed class clears
            // AllClassesProbabilities through the setter.
            FirstClass = (string)ReadElementValue(pClassElement, KeyFirstClass, FirstClass, typeof(string));
            FirstScore = (float)ReadElementValue(pClassElement, KeyFirstScore, FirstScore, typeof(float));
            AllClassesProbabilities = ReadElementDictionary<string, float>(pClassElement, KeyAllClassesProbabilities);

            // Falls back to the second key when the current key gives null.
            if (AllClassesProbabilities == null)
            {
                AllClassesProbabilities = ReadElementDictionary<string, float>(pClassElement, OldKeyAllClassesProbabilities);
            }

            // Pattern info is not part of the XML, so it returns to its defaults (InvalidIndex and
            // UnknownGroupId).
            PatternInfo = new ComponentPatternInfo();
        }
        #endregion
        #endregion
    }
}
