/*
 * Extracts chosen entries of a zip archive into a folder. With the delete flag it also removes the
 * extracted entries from the archive. Each public extraction method opens the archive itself and
 * selects entries by folder prefix, name suffix, exclusion list or exact name. It then hands them
 * to the private SafeExtractEntry, which resolves each target path and skips any entry that would
 * land outside the extraction folder. NormalizeRelativePath gives the prefix filters a common form
 * for separators and case, and CreateArchive and ExtractArchive pass whole folders straight to
 * ZipFile.
 */
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Services
{
	/// <inheritdoc />
	public class ZipOperationsService : IZipOperationsService
	{
		/// <inheritdoc />
		public void ExtractAllDirectoryContent(string archivePath, string relativePath, string extractionPath,
			bool overwrite = true, bool delete = false)
		{
			// Deleting entries needs a writable archive, so Update mode is used only when delete
			// is requested.
			ZipArchiveMode mode = delete ? ZipArchiveMode.Update : ZipArchiveMode.Read;
			using var archive = ZipFile.Open(archivePath, mode);
			// Gather entries
			var normalizedRelative = NormalizeRelativePath(relativePath);

			// An empty relativePath selects every entry. Otherwise both sides get a trailing
			// separator, so "recipes" matches "recipes/a.txt" and the "recipes/" entry itself but
			// not "recipesOld/a.txt".
			var entries = archive.Entries.Where(
				entry => normalizedRelative.Length == 0 ||
					(NormalizeRelativePath(entry.FullName) + Path.DirectorySeparatorChar).StartsWith(normalizedRelative + Path.DirectorySeparatorChar,
						StringComparison.OrdinalIgnoreCase));

			// Extract
			SafeExtractEntries(entries, extractionPath, overwrite, delete);
		}

		/// <inheritdoc />
		public void ExtractAllFilesEndingWith(string archivePath, string endingWithPattern, string extractionPath,
			bool overwrite = true, bool delete = false)
		{
			ZipArchiveMode mode = delete ? ZipArchiveMode.Update : ZipArchiveMode.Read;
			using var archive = ZipFile.Open(archivePath, mode);
			// Matches the suffix against the full entry path, ignoring case, so ".recipe" picks up
			// such files in any subfolder.
			var entries = archive.Entries.Where(
				entry => entry.FullName.EndsWith(endingWithPattern, StringComparison.OrdinalIgnoreCase));

			SafeExtractEntries(entries, extractionPath, overwrite, delete);
		}

		/// <inheritdoc />
		public void ExtractAllFilesExceptStartingWith(string archivePath, IEnumerable<string> exceptPaths,
			string extractionPath, bool overwrite = true, bool delete = false)
		{
			// Materialized once so the exception list is not re-enumerated for every entry.
			var exceptions = exceptPaths.ToList();

			ZipArchiveMode mode = delete ? ZipArchiveMode.Update : ZipArchiveMode.Read;
			using var archive = ZipFile.Open(archivePath, mode);
			// Gather entries
			var entries = archive.Entries.ToList();

			// Iterates a copy of the entry list, because with delete set each extracted entry is
			// removed from the archive during the loop.
			foreach (var zipArchiveEntry in entries)
			{
				// Exclusions are compared against the normalized entry plus a trailing separator,
				// ignoring case, but the exclusions themselves are not normalized. With the
				// Windows separator, the exclusion "payloads\" skips "Payloads/a.bin" (normalized
				// to "PAYLOADS\A.BIN\") and the "payloads/" folder entry.
				var normalizedEntry = NormalizeRelativePath(zipArchiveEntry.FullName);

				// Match the exceptions so that we do not extract this item.
				if (exceptions.Any(payload =>
					(normalizedEntry + Path.DirectorySeparatorChar).StartsWith(payload, StringComparison.OrdinalIgnoreCase)))
				{
					continue;
				}

				SafeExtractEntry(zipArchiveEntry, extractionPath, overwrite, delete);
			}
		}

		/// <inheritdoc />
		public void ExtractSingleFile(string archivePath, string relativePath, string destinationPath,
			bool overwrite = true)
		{
			using var archive = ZipFile.Open(archivePath, ZipArchiveMode.Read);
			// GetEntry needs the exact entry name. A miss throws FileNotFoundException naming the
			// path.
			var entry = archive.GetEntry(relativePath) ??
				throw new FileNotFoundException($"Entry '{relativePath}' was not found in the archive.", relativePath);

			// Creates the destination's folder first, because ExtractToFile does not create it.
			var directory = Path.GetDirectoryName(destinationPath);
			if (!Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}

			// destinationPath needs to be fully qualified path
			entry.ExtractToFile(destinationPath, overwrite);
		}

		/// <inheritdoc />
		public string NormalizeRelativePath(string path)
		{
			// Replaces alternate separators with the primary one, drops trailing separators and
			// uppercases. On Windows, "Recipes/Sub/" becomes "RECIPES\SUB".
			return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
				.ToUpperInvariant();
		}

		/// <inheritdoc />
		public void SafeExtractEntries(string archivePath, IEnumerable<string> relativePaths, string extractionPath,
			bool overwrite = true, bool delete = false)
		{
			var mode = delete ? ZipArchiveMode.Update : ZipArchiveMode.Read;
			using var archive = ZipFile.Open(archivePath, mode);

			// Select is lazy, so a missing name throws when SafeExtractEntries materializes the
			// entries, before anything is extracted.
			var entries = relativePaths.Select(path => archive.GetEntry(path) ??
				throw new FileNotFoundException($"Entry '{path}' was not found in the archive.", path));
			SafeExtractEntries(entries, extractionPath, overwrite, delete);
		}

		/// <inheritdoc />
		public void SafeExtractEntry(string archivePath, string relativePath, string extractionPath,
			bool overwrite = true, bool delete = false)
		{
			var mode = delete ? ZipArchiveMode.Update : ZipArchiveMode.Read;
			using var archive = ZipFile.Open(archivePath, mode);
			// A missing entry throws FileNotFoundException, as in ExtractSingleFile.
			var entry = archive.GetEntry(relativePath) ??
				throw new FileNotFoundException($"Entry '{relativePath}' was not found in the archive.", relativePath);

			SafeExtractEntry(entry, extractionPath, overwrite, delete);
		}

		/// <inheritdoc />
		public void CreateArchive(string archiveSource, string archiveDestination, bool includeBaseDirectory = false)
		{
			// With includeBaseDirectory false, the folder's contents sit at the archive root.
			ZipFile.CreateFromDirectory(archiveSource, archiveDestination, CompressionLevel.Optimal, includeBaseDirectory);
		}

		/// <inheritdoc />
		public void ExtractArchive(string archivePath, string extractionPath)
		{
			ZipFile.ExtractToDirectory(archivePath, extractionPath);
		}

		private void SafeExtractEntries(IEnumerable<ZipArchiveEntry> entries, string extractionPath,
			bool overwrite = true, bool delete = false)
		{
			// The entries are fixed into an array first, so the set being extracted is settled
			// before any entry is deleted.
			var entriesArray = entries as ZipArchiveEntry[] ?? entries.ToArray();
			foreach (var entry in entriesArray)
			{
				SafeExtractEntry(entry, extractionPath, overwrite, delete);
			}

			if (!delete)
			{
				return;
			}

			foreach (var entry in entriesArray)
			{
				entry.Delete();
			}
		}

		/// <summary>
		/// Resolves the entry against the absolute extraction folder. An entry that resolves
		/// outside it is skipped without an error.
		/// </summary>
		private void SafeExtractEntry(ZipArchiveEntry entry, string extractionPath,
			bool overwrite = true, bool delete = false)
		{
			var extractionFullPath = Path.GetFullPath(extractionPath);
			var extractionSubPath = Path.GetFullPath(Path.Combine(extractionFullPath, entry.FullName));
			// The root gets a trailing separator so the prefix test matches whole folders. For
			// root /out, "/out/a.txt" passes, while "/outside/a.txt" does not, nor does "../x",
			// which resolves to "/x".
			var extractionRoot = extractionFullPath.EndsWith(Path.DirectorySeparatorChar.ToString())
				? extractionFullPath
				: extractionFullPath + Path.DirectorySeparatorChar;

			// Path traversal validations
			// https://owasp.org/www-community/attacks/Path_Traversal
			if (!extractionSubPath.StartsWith(extractionRoot, StringComparison.Ordinal))
			{
				return;
			}

			// Recreate empty directories if the are a need for empty folders.
			var isDirectory = string.IsNullOrWhiteSpace(entry.Name) &&
							  entry.FullName.EndsWith($"{Path.DirectorySeparatorChar}") ||
							  entry.FullName.EndsWith($"{Path.AltDirectorySeparatorChar}");
			// Because && binds tighter than ||, an entry counts as a directory in two cases: its
			// name is blank and its full path ends with the primary separator, or its full path
			// ends with the alternate separator.
			if (isDirectory)
			{
				if (!Directory.Exists(extractionSubPath))
				{
					Directory.CreateDirectory(extractionSubPath);
				}
			}
			else
			{
				// Parent folders are created before writing, because a file entry can come without
				// entries for its folders.
				var directoryName = Path.GetDirectoryName(extractionSubPath);
				if (!Directory.Exists(directoryName))
				{
					Directory.CreateDirectory(directoryName);
				}
				entry.ExtractToFile(extractionSubPath, overwrite);
			}

			// Entries rejected by the root check returned earlier, so only extracted entries are
			// deleted here.
			if (delete)
			{
				entry.Delete();
			}
		}
	}
}
