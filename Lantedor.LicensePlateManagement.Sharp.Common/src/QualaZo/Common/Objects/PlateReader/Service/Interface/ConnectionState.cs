/*
 * Serialized as ConnectionState; only EnumMember-marked values cross the wire, so any new member
 * needs that attribute too.
 */
using System.Runtime.Serialization;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
	[DataContract(Name = "ConnectionState")]
	public enum ConnectionState
	{
		[EnumMember]
		Unknown = 0,

		[EnumMember]
		Connected = 1,

		[EnumMember]
		NotConnected = 2
	}
}
