namespace Lantedor.LicensePlateManagement.PlateReader.Configuration.IO
{
    /// <summary>
    /// The file access the configuration loaders and savers go through.
    /// </summary>
    public interface IFileSystem
    {
        bool Exists(string path);

        string ReadAllText(string path);

        void WriteAllText(string path, string contents);

        void Delete(string path);
    }
}
