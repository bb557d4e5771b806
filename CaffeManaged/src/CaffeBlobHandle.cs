/*
 * Owns a native blob pointer through SafeHandle, which hands it once to the bridge's blob delete
 * function when the handle is disposed or finalized.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;

namespace CaffeManaged
{
	class CaffeBlobHandle : SafeHandle
	{
		[DllImport("CaffeBridge", EntryPoint="CaffeBlob_Delete", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl)]
		private static extern void DeleteBlob(IntPtr ptr);

		public CaffeBlobHandle() : base(IntPtr.Zero, true)
		{
		}

		public CaffeBlobHandle(IntPtr handle) : base(IntPtr.Zero, true)
		{
			this.SetHandle(handle);
		}

		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		protected override bool ReleaseHandle()
		{
			if (!this.IsInvalid) {
				CaffeBlobHandle.DeleteBlob(this.handle);
			}
			return true;
		}

		public override bool IsInvalid {
			get {
				// Zero is both the parameterless constructor's value and the invalid value, so an
				// empty handle never reaches DeleteBlob.
				return this.handle == IntPtr.Zero;
			}
		}
	}
}
