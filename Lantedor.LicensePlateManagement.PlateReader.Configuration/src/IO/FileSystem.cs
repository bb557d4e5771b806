using System.IO;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration.IO
{
    /// <summary>
    /// <see cref="IFileSystem"/> on the local disk; writing creates the missing folders.
    /// </summary>
    public class FileSystem : IFileSystem
    {
        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public void WriteAllText(string path, string contents)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(path, contents);
        }

        public void Delete(string path)
        {
            File.Delete(path);
        }
    }
}
