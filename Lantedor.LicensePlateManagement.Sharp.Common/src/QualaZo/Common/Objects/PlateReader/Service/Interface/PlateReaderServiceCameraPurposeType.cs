/*
 * On the wire the contract name is CameraPurposeType, not the CLR type name, and members serialize
 * by name.
 */
using System.Runtime.Serialization;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
	[DataContract(Name = "CameraPurposeType")]
	public enum PlateReaderServiceCameraPurposeType
	{
		[EnumMember]
		Lpr,

		[EnumMember]
		Tire,

		[EnumMember]
		Context,

		[EnumMember]
		ContextLpr
	}
}
