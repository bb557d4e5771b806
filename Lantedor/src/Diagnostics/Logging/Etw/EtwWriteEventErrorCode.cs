using System.Diagnostics.Eventing;

namespace Lantedor.Diagnostics.Logging.Etw
{
    #region Enums, delegates, structures

    #region EtwWriteEventErrorCode enum

    /// <summary>
    /// Possible error codes returned by EventWriteTransfer.
    /// </summary>
    public enum EtwWriteEventErrorCode : int 
    { 
        /// <summary>
        /// No error
        /// </summary>
        NoError = 0, 				

        /// <summary>
        /// No buffers available to log - happens if logger session hasn't been started etc...
        /// </summary>
        NoFreeBuffers = 1, 	

        /// <summary>
        /// Unable to log event because it exceeds maximum event size supported by logger
        /// </summary>
        EventTooBig = 2, 		

        /// <summary>
        /// Unable to log for another reason.
        /// </summary>
        Other = 5,
    }

    #endregion

    #endregion // Enums, delegates, structures
}
