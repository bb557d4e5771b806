/*
 * Declares Windows kernel32 imports that set and read the process's extra DLL search directory.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace QualaZo.Common.Utilities.Factory
{
	internal static class Kernel32
	{
		/// <summary>
		/// SetLastError lets callers read failure codes through Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool SetDllDirectory(
			string lpPathName);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern int GetDllDirectory(
			int bufsize,
			StringBuilder buf);
	}
}
