using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using ShellApi;

namespace ShellLib
{
	#region Shell COM interfaces

	[ComImport, Guid("9CC22886-DC8E-11d2-B1D0-00C04F8EEB3E"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IFolderFilter 
	{
		[PreserveSig]
		int ShouldShow([MarshalAs(UnmanagedType.Interface)] object psf, IntPtr pidlFolder,IntPtr pidlItem);

		[PreserveSig]
		int GetEnumFlags([MarshalAs(UnmanagedType.Interface)] object psf, IntPtr pidlFolder,IntPtr phwnd,out uint pgrfFlags);
	}

	[ComImport, Guid("C0A651F5-B48B-11d2-B5ED-006097C686F6"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IFolderFilterSite 
	{
		[PreserveSig]
		int SetFilter([MarshalAs(UnmanagedType.Interface)] object punk);
	}
#region IShellFolder
	[ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IShellFolder 
	{
		/// <summary>
		/// Translates a file object's or folder's display name into an ItemIDList.
		/// </summary>
		/// <param name="hwnd">Optional window handle</param>
		/// <param name="pszDisplayName">Display name. Must be parsable by Shell folder</param>
		/// <param name="pchEaten">Count of characters eaten</param>
		/// <param name="ppidl">Item's identifier list</param>
		/// <param name="pdwAttributes">ISFAttribute</param>
		[PreserveSig]
		int ParseDisplayName(IntPtr hwnd, IntPtr pbc, [MarshalAs(UnmanagedType.LPWStr)]string pszDisplayName, ref uint pchEaten, out IntPtr ppidl, ref uint pdwAttributes);

		/// <summary>
		/// Allows a client to determine the contents of a folder by creating an item identifier enumeration object and 
		/// returning its IEnumIDList interface.
		/// </summary>
		[PreserveSig]
		int EnumObjects(IntPtr hwnd, int grfFlags, out IntPtr ppenumIDList);

		/// <summary>
		/// Retrieves an IShellFolder object for a subfolder.
		/// </summary>
		[PreserveSig]
		int BindToObject(IntPtr pidl, IntPtr pbc, Guid riid, out IntPtr ppv);

		/// <summary>
		/// Request a pointer to an object's storage interface.
		/// </summary>
		[PreserveSig]
		int BindToStorage(IntPtr pidl, IntPtr pbc, Guid riid, out IntPtr ppv);

		/// <summary>
		/// Determines the relative order of two files or folders, given their item identifier lists.
		/// </summary>
		[PreserveSig]
		int CompareIDs(int lParam, IntPtr pidl1, IntPtr pidl2);

		/// <summary>
		/// Retrieves an IShellView object that can be used to obtain the UI object of a folder.
		/// </summary>
		[PreserveSig]
		int CreateViewObject(IntPtr hwndOwner, Guid riid, out IntPtr ppv);

		/// <summary>
		/// Retrieves the attributes of one or more file objects or subfolders.
		/// </summary>
		[PreserveSig]
		int GetAttributesOf(uint cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] apidl, ref uint rgfInOut);

		/// <summary>
		/// Retrieves an OLE interface that can be used to carry out actions on the specified file objects 
		/// or folders.
		/// </summary>
		[PreserveSig]
		int GetUIObjectOf(IntPtr hwndOwner, uint cidl, IntPtr[] apidl, Guid riid, ref uint rgfReserved, out IntPtr ppv);

		/// <summary>
		/// Retrieves the display name for the stream, storage, or item identifier list that is contained in 
		/// an item identifier list.
		/// </summary>
		[PreserveSig]
		int GetDisplayNameOf(IntPtr pidl, uint uFlags, out STRRET pName);

		/// <summary>
		/// Sets the display name of a file object or subfolder, changing the item identifier in the process.
		/// </summary>
		[PreserveSig]
		int SetNameOf(IntPtr hwnd, IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszName, uint uFlags, out IntPtr ppidlOut);
	}//ISHELLFOLDER
#endregion

	[ComImport, Guid("00000002-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IMalloc 
	{
		[PreserveSig]
		IntPtr Alloc(uint cb);

		[PreserveSig]
		IntPtr Realloc(IntPtr pv, uint cb);

		[PreserveSig]
		void Free(IntPtr pv);

		[PreserveSig]
		uint GetSize(IntPtr pv);

		[PreserveSig]
		short DidAlloc(IntPtr pv);

		[PreserveSig]
		void HeapMinimize();
	}//IMALLOC
#endregion
}
