using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace QualaZo.LPR.Interface
{
    /// <summary>
    /// This data structure represents a set of named polygonal region-of-interests using vertex coordinates.
    /// </summary>
    public class NamedRegions
    {
        /// <summary>
        /// This property gets or sets the default region.
        /// </summary>
        public Point[] DefaultRegion
        {
            get
            {
                return m_namedRegionDictionary
                    .Select(kvp => kvp.Value)
                    .FirstOrDefault();
            }
            set
            {
                SetNamedRegion(string.Empty, value);
            }
        }

        /// <summary>
        /// This property gets the names of all the regions.
        /// </summary>
        public string[] Names
        {
            get
            {
                return m_namedRegionDictionary.Keys.ToArray();
            }
        }

        /// <summary>
        /// This property gets the number of regions.
        /// </summary>
        public int Count
        {
            get
            {
                return m_namedRegionDictionary.Count;
            }
        }

        /// <summary>
        /// This property gets the named region at the specified index.
        /// </summary>
        public KeyValuePair<string, Point[]> this[int index]
        {
            get
            {
                return Dictionary.ElementAt(index);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this object is up to date.
        /// Whenever dictionary changes, this property is false.
        /// </summary>
        public bool IsUpToDate { get; private set; }

        /// <summary>
        /// Dictionary containing all the vertex coordinates for each region. 
        /// (Default region has the string.Empty as a key)
        /// </summary>
        public IReadOnlyDictionary<string, Point[]> Dictionary
        {
            get
            {
                return m_namedRegionDictionary;
            }
        }
        private readonly Dictionary<string, Point[]> m_namedRegionDictionary = new Dictionary<string, Point[]>();

        /// <summary>
        /// This constructor initializes an object instance.
        /// </summary>
        public NamedRegions() { }

        /// <summary>
        /// This constructor initializes an object instance.
        /// </summary>
        public NamedRegions(Point[] coordinates)
        {
            SetNamedRegion(string.Empty, coordinates);
        }

        /// <summary>
        /// This is a copy constructor.
        /// </summary>
        public NamedRegions(NamedRegions regions)
        {
            foreach (var kvp in regions.Dictionary)
            {
                m_namedRegionDictionary.Add(kvp.Key, (Point[])kvp.Value?.Clone());
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// This method clears all regions in this set.
        /// </summary>
        public void Clear()
        {
            m_namedRegionDictionary.Clear();
            IsUpToDate = false;
        }

        /// <summary>
        /// This method gets the named region corresponding to the name specified. Default name is string.Empty.
        /// </summary>
        public Point[] GetNamedRegion(string name)
        {
            // Find coordinates for the specified name
            Point[] coordinates;
            if (m_namedRegionDictionary.TryGetValue(name, out coordinates))
            {
                return coordinates;
            }
            return null;
        }

        /// <summary>
        /// Set isUpToDate to true;
        /// </summary>
        public void MarkAsUpToDate()
        {
            IsUpToDate = true;
        }

        /// <summary>
        /// This method sets coordinates for a named region. 
        /// If name already exists, its contents are replaced, otherwise a new named region is created.
        /// </summary>
        public void SetNamedRegion(string name, Point[] vertices)
        {
            if (name == string.Empty)
            {
                // Default region, so remove all regions.
                m_namedRegionDictionary.Clear();
            }
            else if (m_namedRegionDictionary.ContainsKey(string.Empty))
            {
                // Named region, so remove the default region.
                m_namedRegionDictionary.Remove(string.Empty);
            }

            if (vertices != null
                && vertices.Length >= 3)
            {
                m_namedRegionDictionary[name] = vertices;
            }
            else
            {
                // The region was invalid or removed so remove corresponding entry from dictionary if it exists.
                if (m_namedRegionDictionary.ContainsKey(name))
                {
                    m_namedRegionDictionary.Remove(name);
                }
            }

            IsUpToDate = false;
        }
    }
}
