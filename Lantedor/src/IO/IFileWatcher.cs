/*
 * Disposable watcher, configured by path and filter, raising events for created and renamed files.
 */
using System;

namespace Lantedor.IO
{
    public interface IFileWatcher : IDisposable
    {
        string Path { get; set; }
        string Filter { get; set; }
        event EventHandler<System.IO.FileSystemEventArgs> FileCreated;
        event EventHandler<System.IO.FileSystemEventArgs> FileRenamed;
    }
}
