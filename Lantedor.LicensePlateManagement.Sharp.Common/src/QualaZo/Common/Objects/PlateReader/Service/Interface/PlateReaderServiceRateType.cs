/*
 * Wire name is RateType; values 0 to 2 mirror the local RateType enum.
 */
using System.Runtime.Serialization;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
	[DataContract(Name = "RateType")]
	public enum PlateReaderServiceRateType
	{
		[EnumMember]
		Attempted = 0,

		[EnumMember]
		Frame = 1,

		[EnumMember]
		Read = 2
	}
}
