/*
 * Holds one scored key/value analytics result for a plate; Id, Plate and PlateId are ignored by
 * JSON and XML, leaving Key, Score and Value.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface
{
	[Serializable]
	public class PlateAnalytics
	{
		[Key, JsonIgnore, XmlIgnore]
		public int Id { get; set; }

		public string Key { get; set; }

		[JsonIgnore, XmlIgnore]
		public virtual Plate Plate { get; set; }
		
		[JsonIgnore, XmlIgnore]
		public Guid PlateId { get; set; }

		public float Score { get; set; }

		public string Value { get; set; }
	}
}
