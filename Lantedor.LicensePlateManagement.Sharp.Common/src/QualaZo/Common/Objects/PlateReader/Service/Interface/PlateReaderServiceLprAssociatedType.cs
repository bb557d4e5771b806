/*
 * Wire name is LprAssociatedType; members travel by name, so renaming one breaks peers.
 */
using System.Runtime.Serialization;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
	[DataContract(Name = "LprAssociatedType")]
	public enum PlateReaderServiceLprAssociatedType
	{
		[EnumMember]
		Context,

		[EnumMember]
		Tire
	}
}
