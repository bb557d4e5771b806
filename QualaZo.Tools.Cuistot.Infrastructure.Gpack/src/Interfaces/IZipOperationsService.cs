using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Interfaces
{
    /// <summary>
    /// Provides operations for working with a zip archive.
    /// </summary>
    public interface IZipOperationsService
    {
        /// <summary>
        /// Extracts all the files from a zip archive which is a relative path string EndingWith the specified pattern.
        /// </summary>
        /// <param name="archivePath">Path to the zip archive file to extract files from.</param>
        /// <param name="endingWithPattern">String pattern to extract files that end with that specific pattern.</param>
        /// <param name="extractionPath">The destination in which the extracted content will be written. ("E:\Extracted").</param>
        /// <param name="overwrite">(Default: True) Indicates of potential conflict in the extracted file, should the data be overwritten.</param>
        /// <param name="delete">(Default: false) Indicates if content in the original archive should be automatically deleted upon extraction.</param>
        void ExtractAllFilesEndingWith(string archivePath, string endingWithPattern, string extractionPath, bool overwrite = true, bool delete = false);

        /// <summary>
        /// Extracts all the files from a zip archive which is a relative path string that don't start with any of the digest specified pattern.
        /// </summary>
        /// <param name="archivePath">Path to the zip archive file to extract files from.</param>
        /// <param name="startingWithPatterns">String patterns to exclude extraction of files that start with that specific pattern.</param>
        /// <param name="extractionPath">The destination in which the extracted content will be written. ("E:\Extracted").</param>
        /// <param name="overwrite">(Default: True) Indicates of potential conflict in the extracted file, should the data be overwritten.</param>
        /// <param name="delete">(Default: false) Indicates if content in the original archive should be automatically deleted upon extraction.</param>
        void ExtractAllFilesExceptStartingWith(string archivePath, IEnumerable<string> startingWithPatterns, string extractionPath, bool overwrite = true, bool delete = false);

        /// <summary>
        /// Extracts all the files from a zip archive which relative path is inside a specific directory.
        /// </summary>
        /// <param name="archivePath">Path to the zip archive file to extract files from.</param>
        /// <param name="relativeDirectoryPath">Relative path of directory that should be extracted.</param>
        /// <param name="extractionPath">The destination in which the extracted content will be written. ("E:\Extracted").</param>
        /// <param name="overwrite">(Default: True) Indicates of potential conflict in the extracted file, should the data be overwritten.</param>
        /// <param name="delete">(Default: false) Indicates if content in the original archive should be automatically deleted upon extraction.</param>
        void ExtractAllDirectoryContent(string archivePath, string relativeDirectoryPath, string extractionPath, bool overwrite = true, bool delete = false);

        /// <summary>
        /// Extract the specific file name in the zip file path to a destination file path. 
        /// </summary>
        /// <param name="archivePath">Path of the zip file.</param>
        /// <param name="relativeFilePath">Relative path of the inner file.</param>
        /// <param name="destinationFilePath">The full destination file path of the given file.</param>
        /// <param name="overwrite">Boolean which determine if overwrite on existing file.</param>
        void ExtractSingleFile(string archivePath, string relativeFilePath, string destinationFilePath, bool overwrite = true);

        /// <summary>
        /// Normalize a string path to be ready to embed in zip file. 
        /// </summary>
        /// <param name="relativePath"></param>
        string NormalizeRelativePath(string relativePath);

        /// <summary>
        /// Extracts all the files from a zip archive using their relative paths (relative to forest of archive).
        /// </summary>
        /// <param name="archivePath">Path to the zip archive file to extract files from.</param>
        /// <param name="relativePaths">The relative paths of the desired files inside the archive.</param>
        /// <param name="extractionPath">The destination in which the extracted content will be written. ("E:\Extracted").</param>
        /// <param name="overwrite">(Default: True) Indicates of potential conflict in the extracted file, should the data be overwritten.</param>
        /// <param name="delete">(Default: false) Indicates if content in the original archive should be automatically deleted upon extraction.</param>
        void SafeExtractEntries(string archivePath, IEnumerable<string> relativePaths, string extractionPath, bool overwrite = true, bool delete = false);

        /// <summary>
        /// Extracts all the files from a zip archive using their relative paths (relative to forest of archive).
        /// </summary>
        /// <param name="archivePath">Path to the zip archive file to extract files from.</param>
        /// <param name="relativePath">The relative paths of the desired file inside the archive.</param>
        /// <param name="extractionPath">The destination in which the extracted content will be written. ("E:\Extracted").</param>
        /// <param name="overwrite">(Default: True) Indicates of potential conflict in the extracted file, should the data be overwritten.</param>
        /// <param name="delete">(Default: false) Indicates if content in the original archive should be automatically deleted upon extraction.</param>
        void SafeExtractEntry(string archivePath, string relativePath, string extractionPath, bool overwrite = true, bool delete = false);

        /// <summary>
        /// Compresses a source file or a source directory into a ZIP archive.
        /// </summary>
        /// <param name="archiveSource">The path to the source file or folder.</param>
        /// <param name="archiveDestination">The path to the destination ZIP archive.</param>
        /// <param name="includeBaseDirectory">(Optional) Indicates if the name of the base-directory should be appended to Destination file.</param>
        void CreateArchive(string archiveSource, string archiveDestination, bool includeBaseDirectory = false);

        /// <summary>
        /// Extracts all the files from a zip archive.
        /// </summary>
        /// <param name="archivePath">Path to the zip archive file to extract files from.</param>
        /// <param name="extractionPath">The destination in which the extracted content will be written. ("E:\Extracted").</param>
        void ExtractArchive(string archivePath, string extractionPath);
    }
}
