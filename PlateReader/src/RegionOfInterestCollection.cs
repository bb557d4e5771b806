#region Using Directives

using System;
using QualaZo.Common.Utilities.Files;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Serializer;
using Sharp.Hal.Emulator;
using Log = Lantedor.LicensePlateManagement.Logger.Log;

#endregion

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// Defines a region of interest of a camera that will be used to export LPR.
    /// </summary>
    /// <remarks>
    /// A region of interest is a collection of two-dimensional coordinates
    /// defining a polygon. The default set of coordinates is defined by the
    /// four corners of the image. Each set of coordinates means an association to
    /// a specific camera. Also, a region name can be specified if more than one
    /// region set is defined for a specific camera. This means the default (base
    /// name) region of interest is used when no region name is associated with the
    /// plate request time made to the server.
    /// </remarks>
    [XmlRoot]
    public class RegionOfInterest
    {
        #region Data Members

        private string m_regionName;
        private readonly List<Point> m_coordinates;
        #endregion

        #region Constants

        /// <summary>
        /// Region of interest separator used to differentiate two regions for the same camera.
        /// </summary>
        public const string Separator = "-";

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the camera name or Guid.
        /// </summary>
        /// <value>The camera name.</value>
        public string CameraName { get; set; }

        /// <summary>
        /// Gets or sets the name of the area for the region of interest.
        /// </summary>
        /// <value>The region name.</value>
        public string RegionName
        {
            get { return m_regionName ?? string.Empty; }
            set { m_regionName = value; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is the default ROI of the camera.
        /// </summary>
        /// <value><c>true</c> if this instance is the default ROI of the camera; otherwise, <c>false</c>.</value>
        [XmlIgnore]
        public bool IsDefault
        {
            get { return string.IsNullOrWhiteSpace(m_regionName); }
        }

        /// <summary>
        /// Gets the identifier for the region.
        /// </summary>
        [XmlIgnore]
        public string KeyName
        {
            get { return string.IsNullOrWhiteSpace(RegionName) ? CameraName : CameraName + Separator + RegionName; }
        }

        /// <summary>
        /// Gets or sets the expected width of the image for the ROI. This allows
        /// to scale the coordinates if the image is captured at a higher resolution.
        /// </summary>
        public int ImageWidth { get; set; }

        /// <summary>
        /// Gets or sets the expected height of the image for the ROI. This allows
        /// to scale the coordinates if the image is captured at a higher resolution.
        /// </summary>
        public int ImageHeight { get; set; }

        /// <summary>
        /// Gets or sets the coordinates.
        /// </summary>
        [XmlIgnore]
        public IList<Point> Coordinates
        {
            get { return m_coordinates; }
            set
            {
                m_coordinates.Clear();
                m_coordinates.AddRange(value);
            }
        }

        /// <summary>
        /// Used to serialize the set of coordinates.
        /// </summary>
        [XmlElement("Coordinates")]
        public string CoordinatesString
        {
            get
            {
                StringBuilder builder = new StringBuilder();

                foreach (Point p in Coordinates)
                {
                    builder.AppendFormat("{0}/{1};",
                        p.X.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        p.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                return builder.ToString();
            }

            set
            {
                Coordinates.Clear();

                if (value != null)
                {
                    string[] coordinateList = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string coordinate in coordinateList)
                    {
                        string[] xy = coordinate.Split('/');
                        Coordinates.Add(new Point(int.Parse(xy[0]), int.Parse(xy[1])));
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="RegionOfInterest" /> class.
        /// </summary>
        public RegionOfInterest()
        {
            m_coordinates = new List<Point>();
        }
    }

    /// <summary>
    /// This class maps a collection of RegionOfInterestCollection to a camera name.
    /// </summary>
    public class RegionOfInterestCollection
    {
        #region Properties

        /// <summary>
        /// Gets the file path for region of interest.
        /// </summary>
        /// <value>The region of interest file path.</value>
        public static string FilePath
        {
            get
            {
                return HardwareAbstractionFactory.Current.Files.RegionOfInterestPath;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether ROI should be saved
        /// automatically after each modification.
        /// </summary>
        /// <value><c>true</c> if the region of interest mappings should be
        /// saved automatically; otherwise, <c>false</c>.</value>
        public bool AutoSave
        {
            get { return m_autoSave; }
            set
            {
                m_autoSave = value;
                if (m_autoSave)
                    Save();
            }
        }

        #endregion

        #region Data Members

        private readonly Dictionary<String, RegionOfInterest> m_regionOfInterestList =
            new Dictionary<string, RegionOfInterest>();

        private bool m_autoSave = true;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="RegionOfInterestCollection" /> class.
        /// </summary>
        public RegionOfInterestCollection()
        {
            Load();
        }

        #endregion

        /// <summary>
        /// Gets the region of interest mapping for the specified camera.
        /// </summary>
        /// <param name="camera">The camera.</param>
        /// <returns>An instance of <see cref="RegionOfInterest"/>.
        /// If region of interest does not exist, <see langword="null"/> is returned.</returns>
        public RegionOfInterest GetRegionOfInterest(String camera)
        {
            if (string.IsNullOrEmpty(camera) || m_regionOfInterestList == null ||
                !m_regionOfInterestList.ContainsKey(camera))
                return null;
            return m_regionOfInterestList[camera];
        }

        /// <summary>
        /// Gets the region of interest mapping for the specified camera and region name.
        /// </summary>
        /// <param name="camera">The camera.</param>
        /// <param name="regionName">The region name.</param>
        /// <returns>An instance of <see cref="RegionOfInterest"/>.
        /// If region of interest does not exist, <see langword="null"/> is returned.</returns>
        public RegionOfInterest GetRegionOfInterest(string camera, string regionName)
        {
            if ((camera == null) || (regionName == null))
                return null;
            return GetRegionOfInterest(camera + RegionOfInterest.Separator + regionName);
        }

        /// <summary>
        /// Gets all the regions of interest assigned to a camera.
        /// If a default region of interest exists for this camera, only that one is returned.
        /// </summary>
        /// <param name="camera">The camera.</param>
        /// <returns>A new <see cref="RegionOfInterest"/> array) containing all the regions of interests in no specific order.</returns>
        public RegionOfInterest[] GetRegionsOfInterest(string camera)
        {
            RegionOfInterest region;
            if (m_regionOfInterestList.TryGetValue(camera, out region))
            {
                // Quick return if we have the default region of interest for the camera.
                return new[] { region };
            }

            var regionNames = GetRegionNames(camera);
            var regionsToReturn = new RegionOfInterest[regionNames.Length];
            for (var i = 0; i < regionNames.Length; i++)
                regionsToReturn[i] = GetRegionOfInterest(camera, regionNames[i]);
            return regionsToReturn;
        }

        /// <summary>
        /// Gets all the region names for the specfied ROI group name (camera).
        /// </summary>
        /// <param name="camera">The ROI group name (the camera).</param>
        /// <returns><see cref="System.String"/> array of region names.</returns>
        public string[] GetRegionNames(string camera)
        {
            if (string.IsNullOrEmpty(camera) || m_regionOfInterestList == null
                )
                return new string[0];
            return m_regionOfInterestList.Values.Where(roi => roi.CameraName == camera && !roi.IsDefault)
                .Select(roi => roi.RegionName)
                .ToArray();
        }

        /// <summary>
        /// Removes the region of interest mapping for the specified camera name. If the specified camera does not exist, nothing will happen.
        /// If the camera is an old v6.3.476 ROI with no region, that region will also be removed.
        /// If the camera is a new ROI group, all the regions associated with it will be removed.
        /// </summary>
        /// <param name="camera">The camera.</param>
        public void Remove(string camera)
        {
            if (string.IsNullOrEmpty(camera) || m_regionOfInterestList == null)
                return;

            // Remove this ROI group if it is a default area ROI group.
            var modified = m_regionOfInterestList.Remove(camera);

            // Remove all the regions for that ROI group.
            foreach (var region in GetRegionNames(camera))
                modified |= m_regionOfInterestList.Remove(camera + RegionOfInterest.Separator + region);

            // Save the configuration file if required.
            if (modified && AutoSave)
                Save();
        }

        /// <summary>
        /// Clears all the region of interest mapping.
        /// </summary>
        public void Clear()
        {
            if (m_regionOfInterestList == null)
                return;
            if (m_regionOfInterestList.Count > 0)
            {
                m_regionOfInterestList.Clear();
                if (AutoSave)
                    Save();
            }
        }

        /// <summary>
        /// Sets the region of interest for the specified camera. If an previous region of interest was mapped for the camera, it
        /// is replaced by the new region of interest.
        /// </summary>
        /// <param name="roi">The region of interest.</param>
        public void SetRegionOfInterest(RegionOfInterest roi)
        {
            if (string.IsNullOrEmpty(roi.KeyName) || m_regionOfInterestList == null)
                return;

            // If an existing ROI was set with the same camera name (as a group),
            // remove it if the station did not updated its configuration.
            if (roi.IsDefault)
            {
                // Old ROI, remove all the regions for that ROI group.
                foreach (var region in GetRegionNames(roi.CameraName))
                    m_regionOfInterestList.Remove(roi.CameraName + RegionOfInterest.Separator + region);
            }
            else
            {
                // Remove the camera in case this is the first time we set a specified ROI.
                m_regionOfInterestList.Remove(roi.CameraName);
            }

            // Add the new ROI or replace the old one if one already existed for the same camera.
            if (m_regionOfInterestList.ContainsKey(roi.KeyName))
                m_regionOfInterestList[roi.KeyName] = roi;
            else
                m_regionOfInterestList.Add(roi.KeyName, roi);

            if (AutoSave)
                Save();
        }

        #region Private Methods

        private void Load()
        {
            var filePath = FilePath;

            // Clear the list in case of reload.
            m_regionOfInterestList.Clear();

            if (File.Exists(filePath))
            {
                try
                {
                    // 2.2 format of ROI. Add new ROI exception to the collection.
                    var serializedRoi = File.ReadAllText(filePath);

                    if (serializedRoi.Contains("QualaZo.PlateReader.Server"))
                    {
                        // Use the old format.
                        LoadOldFormat(serializedRoi);

                        // Do not save it now.
                    }

                    else
                    {
                        var rois = SerializationHelper.Deserialize<RegionOfInterest[]>(serializedRoi);

                        foreach (var roi in rois)
                            m_regionOfInterestList.Add(roi.KeyName, roi);
                    }
                }
                catch (Exception exception)
                {
                    m_regionOfInterestList.Clear();
                    Log.LogError("Plate Reader", "Could not read the Region of Interest configuration file. No ROI will be set.", exception);
                }
            }
        }

        private void LoadOldFormat(string contents)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(contents);

            // Find and parse the Region of Interest element.
            var regionList = (XmlElement)xmlDocument.SelectSingleNode("//QualaZo.PlateReader.Server");
            if (regionList != null)
            {
                var regions = regionList.ChildNodes;
                foreach (XmlNode regionNode in regions)
                {
                    if (regionNode.Name == "ROI" && regionNode.Attributes != null)
                    {
                        var roi = new RegionOfInterest
                        {
                            CameraName = regionNode.Attributes["CameraName"].Value,

                            // Old ROI are assumed to be based on 640x240 resolution.
                            ImageWidth = 640,
                            ImageHeight = 240
                        };

                        var useRegion = Convert.ToBoolean(regionNode.Attributes["UseROI"].Value);
                        if (useRegion)
                        {
                            var xMin = Convert.ToInt32(regionNode.Attributes["ROIxMin"].Value);
                            var yMin = Convert.ToInt32(regionNode.Attributes["ROIyMin"].Value);
                            var xMax = Convert.ToInt32(regionNode.Attributes["ROIxMax"].Value);
                            var yMax = Convert.ToInt32(regionNode.Attributes["ROIyMax"].Value);

                            // Set the 4 corners coordinates.
                            roi.Coordinates.Add(new Point(xMin, yMin));
                            roi.Coordinates.Add(new Point(xMin, yMax));
                            roi.Coordinates.Add(new Point(xMax, yMax));
                            roi.Coordinates.Add(new Point(xMax, yMin));
                        }

                        m_regionOfInterestList.Add(roi.CameraName, roi);
                    }
                }
            }
        }

        private void Save()
        {
            var rois = new RegionOfInterest[m_regionOfInterestList.Count];
            m_regionOfInterestList.Values.CopyTo(rois, 0);

            var serializedRoi = SerializationHelper.SerializeToCompactXml(rois, typeof(RegionOfInterest[]));
            FileDirect.WriteAllText(FilePath, serializedRoi);
        }

        #endregion
    }
}
