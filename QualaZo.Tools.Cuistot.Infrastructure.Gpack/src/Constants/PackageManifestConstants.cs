using System.IO;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Constants;

/// <summary>
/// Constants for composing a package structure.
/// </summary>
public static class PackageManifestConstants
{
    /// <summary>
    /// Represent the root folder to store extracted gpack.
    /// </summary>
    public const string BaseRootPath = "Root";

    /// <summary>
    /// Represent the root folder to store the archive of the gpack.
    /// </summary>
    public const string BaseArchivePath = "Archives";

    /// <summary>
    /// The name of the manifest file contained in each package.
    /// </summary>
    public const string ManifestJson = "manifest.json";

    /// <summary>
    /// The file name that the regex pattern parse to extract package name and version.
    /// </summary>
    public const string PackageFileNameFormat = "{0}_{1}.gpack";

    /// <summary>
    /// Determine the archive base path
    /// </summary>
    /// <param name="packagePath"></param>
    public static string GetArchiveBasePath(string packagePath) { return Path.Combine(packagePath, BaseArchivePath); }

    /// <summary>
    /// Determine the archive file name base on package name and version.
    /// </summary>
    /// <param name="packageName"></param>
    /// <param name="packageVersion"></param>
    public static string GetArchiveName(string packageName, string packageVersion) { return string.Format(PackageFileNameFormat, packageName, packageVersion); }

    /// <summary>
    /// Determine the archive file path.
    /// </summary>
    /// <param name="packageName"></param>
    /// <param name="packageVersion"></param>
    /// <param name="packageBasePath"></param>
    public static string GetArchivePath(string packageName, string packageVersion, string packageBasePath)
    {
        var basePath = GetArchiveBasePath(packageBasePath);
        var path = GetArchiveName(packageName, packageVersion);

        return Path.Combine(basePath, path);
    }

    /// <summary>
    /// Determine the package root base path.
    /// </summary>
    /// <param name="packageBasePath"></param>
    public static string GetPackageRootBase(string packageBasePath) { return Path.Combine(packageBasePath, BaseRootPath); }
}
