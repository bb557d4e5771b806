/*
 * Disposable notifier, configured by path, filter and subdirectory flag, raising NewFiles.
 */
using System;
using System.IO;

namespace Lantedor.IO
{
    public interface INewFileNotifier : IDisposable
    {
        string Path { get; set; }
        string Filter { get; set; }
        bool IncludeSubDirectories { get; set; }
        event EventHandler<FileNotifierEventArgs> NewFiles;
    }
}
