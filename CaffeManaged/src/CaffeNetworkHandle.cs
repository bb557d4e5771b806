/*
 * Holds a native network pointer as a SafeHandle that owns it, so disposal or finalization passes
 * it once to the bridge's network delete function, while a zero pointer marks the handle as empty.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;

namespace CaffeManaged
{
	class CaffeNetworkHandle : SafeHandle
	{
		[DllImport("CaffeBridge", EntryPoint="CaffeNetwork_Delete", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl)]
		internal static extern void DeleteNetwork(IntPtr ptr);

		public CaffeNetworkHandle() : base(IntPtr.Zero, true)
		{
		}

		public CaffeNetworkHandle(IntPtr handle) : base(IntPtr.Zero, true)
		{
			// SetHandle stores the given pointer after the base constructor has recorded zero as
			// the invalid value.
			this.SetHandle(handle);
		}

		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		protected override bool ReleaseHandle()
		{
			if (!this.IsInvalid) {
				CaffeNetworkHandle.DeleteNetwork(this.handle);
			}
			return true;
		}

		public override bool IsInvalid {
			get {
				return this.handle == IntPtr.Zero;
			}
		}
	}
}
