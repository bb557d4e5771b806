/*
 * Tests folders by trying rather than by inspecting permissions. IsWritable creates, writes and
 * deletes a scratch file, and IsValid checks a path's shape through Path methods; both treat any
 * exception as a negative answer.
 */
using System.IO;

namespace Lantedor.Utils
{
	/// <summary>
	/// Helper class that handles file and directory utilities
	/// </summary>
	public class FileDirectoryHelper
	{
		/// <summary>
		/// Indicates if a directory is writable or not
		/// </summary>
		/// <param name="path">The directory to be tested</param>
		/// <returns>Whether it is writable or not</returns>
		public static bool IsWritable(string path)
		{
			FileStream fileStream = null;
			string tempFilePath = path;
			bool isWritable = false;

			// Any exception, including one from a null path, leaves isWritable false.
			try
			{
				if (!tempFilePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					tempFilePath += Path.DirectorySeparatorChar;
				}

				// Path.GetRandomFileName supplies a random name without creating any file,
				// joined to the tested folder.
				tempFilePath += Path.GetRandomFileName();
				fileStream = File.Create(tempFilePath);
				byte[] buffer = { 0 };
				// Writing one byte confirms that data can be written, not only that the file can
				// be created.
				fileStream.Write(buffer, 0, buffer.Length);
				isWritable = true;
			}
			catch
			{
			}
			finally
			{
				// The stream is closed before File.Delete, because an open handle would block the
				// deletion.
				if (fileStream != null)
				{
					fileStream.Close();
				}

				if (File.Exists(tempFilePath))
				{
					File.Delete(tempFilePath);
				}
			}

			return isWritable;
		}

		/// <summary>
		/// Indicates if a path is valid, using string verification instead of an exception based verification like other methods of the framework
		/// </summary>
		/// <param name="path">Fully qualified path to test</param>
		/// <returns>True / False</returns>
		public static bool IsValid(string path)
		{
			var isValid = false;

			try
			{
				// Relative paths always count as invalid.
				if (Path.IsPathRooted(path))
				{
					// GetFullPath throws on malformed input, and the catch below turns that into
					// false.
					string fullPath = Path.GetFullPath(path);
					if (!string.IsNullOrEmpty(fullPath))
					{
						isValid = (fullPath.IndexOfAny(Path.GetInvalidPathChars(), 0) == -1);
					}
				}
				return isValid;
			}
			catch
			{
				return false;
			}
		}
	}
}
