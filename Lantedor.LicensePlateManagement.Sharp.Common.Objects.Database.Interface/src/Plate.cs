/*
 * Holds one plate read with its images, camera names, position, timestamp and analytics. The OData
 * attributes mark which properties may be filtered or selected. The size and flag properties are
 * excluded from JSON and XML serialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface
{
	/// <summary>
	/// Represents a plate.
	/// </summary>
	[Serializable]
	public class Plate
	{
		[ODataFilterable, ODataSelectionable]
		public string ContextCameraName { get; set; }

		/// <summary>
		/// MaxLength with no argument asks for the maximum allowed length for the image bytes; the
		/// image is selectable but not filterable.
		/// </summary>
		[MaxLength, ODataSelectionable]
		public byte[] ContextImage { get; set; }

		[JsonIgnore]
		[XmlIgnore]
		public int ContextImageSize { get; set; }

		[JsonIgnore]
		[XmlIgnore]
		public bool ForwardFirst { get; set; }

		[ODataFilterable, ODataSelectionable]
		public Guid Id { get; set; }

		[ODataFilterable, ODataSelectionable]
		public double Latitude { get; set; }

		[ODataFilterable, ODataSelectionable]
		public double Longitude { get; set; }

		[ODataFilterable, ODataSelectionable]
		public string LprCameraName { get; set; }

		/// <summary>
		/// Has no OData attribute, so the analytics list is marked neither filterable nor
		/// selectable.
		/// </summary>
		public List<PlateAnalytics> PlateAnalytics { get; set; }

		[MaxLength, ODataSelectionable]
		public byte[] PlateImage { get; set; }

		[JsonIgnore]
		[XmlIgnore]
		public int PlateImageSize { get; set; }

		[ODataFilterable, ODataSelectionable]
		public string PlateRead { get; set; }

		[ODataFilterable, ODataSelectionable]
		public string SourceUrl { get; set; }

		[ODataFilterable, ODataSelectionable]
		public DateTime TimeStamp { get; set; }

		[JsonIgnore]
		[XmlIgnore]
		public bool FromStoreForward { get; set; } = false;
	}
}
