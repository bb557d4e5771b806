using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lantedor.IO
{
	/// <summary>
	/// Provides a small set of static methods used to perform common tasks
	/// using the <see cref="DirectoryInfo"/> class.
	/// </summary>
	public static class DirectoryExtensions
	{
		/// <summary>
		/// Recursively copy files and subfolders to another directory.
		/// </summary>
		/// <param name="source">The source directory to copy from.</param>
		/// <param name="target">The target directory to create.</param>
		/// <param name="overwriteFiles">Whether or not target files should get overwritten.</param>
		public static void RecursiveCopy(this DirectoryInfo source, string target, bool overwriteFiles)
		{
			CopyFiles(source, target, overwriteFiles);

			foreach (DirectoryInfo subfolder in source.EnumerateDirectories())
			{
				var newtarget = new DirectoryInfo(Path.Combine(target, subfolder.Name));
				RecursiveCopy(subfolder, newtarget.FullName, overwriteFiles);
			}
		}

		/// <summary>
		/// Copies.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="target">The target.</param>
		/// <param name="overwriteFiles">if set to <c>true</c> [overwrite files].</param>
		/// <param name="createEmptyFolders">Create empty folders in destination.</param>
		public static void Copy(this DirectoryInfo source, string target, bool overwriteFiles, bool createEmptyFolders)
		{
			CopyFiles(source, target, overwriteFiles);
			if (!createEmptyFolders)
				return;

			foreach (DirectoryInfo subfolder in source.EnumerateDirectories())
			{
				var newtarget = new DirectoryInfo(Path.Combine(target, subfolder.Name));
				newtarget.Create();
			}
		}

		/// <summary>
		/// Copies the files.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="target">The target.</param>
		/// <param name="overwriteFiles">if set to <c>true</c> [overwrite files].</param>
		private static void CopyFiles(DirectoryInfo source, string target, bool overwriteFiles)
		{
			if (source == null)
				throw new ArgumentNullException("source");
			if (string.IsNullOrEmpty(target))
				throw new ArgumentNullException("target");

			var targets = new DirectoryInfo(target);

			if (!source.Exists)
				throw new DirectoryNotFoundException(string.Format("{0} does not exists. Provide an existing directory.", source.FullName));

			if (!targets.Exists)
				targets.Create();

			else if (!overwriteFiles)
				throw new IOException(string.Format("{0} already exists and {1} is set to false.", targets.FullName, "overwriteFiles"));

			foreach (FileInfo fi in source.EnumerateFiles())
			{
				string destFileName = Path.Combine(targets.FullName, fi.Name);
				fi.CopyTo(destFileName, overwriteFiles);
			}
		}
	}

}
