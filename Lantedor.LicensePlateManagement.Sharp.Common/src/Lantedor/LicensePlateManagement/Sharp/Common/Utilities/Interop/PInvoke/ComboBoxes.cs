/*
 * Combo box message id and device-creation flags for Win32 interop.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    /// <summary>
    /// combo box specific control messages.
    /// </summary>
    public enum ComboBoxMessages : int
    {
        /// <summary>
        /// Determines whether the list box of a combo box is dropped down.
        /// </summary>
        CB_GETDROPPEDSTATE = 0x157
    }


    /// <summary>
    /// The bits can be ORed, so 3 sets both GENERATE_ID and INHERIT_CLASSDRVS.
    /// </summary>
    [Flags]
    public enum CreationFlag : int
    {
        GENERATE_ID = 1,
        INHERIT_CLASSDRVS = 2
    }
}
