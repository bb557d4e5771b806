/*
 * Serializable application kinds with fixed numbers. This is unrelated to the Entities
 * ApplicationType, whose members and numbers differ, so casts between the two mislead.
 */
using System.Runtime.Serialization;

namespace QualaZo.Common.Utilities
{
    [DataContract]
	public enum ApplicationType
	{
	    [EnumMember]
		Mobile			    = 0,

        [EnumMember]
		BackOffice	        = 1,

        [EnumMember]	    
        PlateReader		    = 2,

        [EnumMember]
		Gateway			    = 3,

        [EnumMember]
        IMMViewer           = 4,

        [EnumMember]
        UpdaterService      = 5
	}
}
