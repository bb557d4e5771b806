/*
 * Wire name is PixelAverageType; values mirror the local PixelAverageType enum.
 */
using System.Runtime.Serialization;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
	[DataContract(Name = "PixelAverageType")]
	public enum PlateReaderServicePixelAverageType
	{
		[EnumMember]
		Image = 0,

		[EnumMember]
		Plate = 1
	}
}
