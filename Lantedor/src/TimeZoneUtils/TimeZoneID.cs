/*
 * Declares a time zone record with a fixed native layout, and an enum of time zone states.
 */
using System;
using System.Runtime.InteropServices;

namespace Lantedor.TimeZoneUtils
{
	/// <summary>
	/// Pack=2 aligns fields on 2-byte boundaries, so the order of the fields fixes the layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack=2)]
	struct TZI
	{
		public Int32 Bias;
		public Int32 StandardBias;
		public Int32 DaylightBias;
		public SystemTime StandardDate;
		public SystemTime DaylightDate;
	}

	enum TimeZoneID
	{
		Unknown = 0,
		Standard = 1,
		Daylight = 2,
		Invalid = -1
	}
}
