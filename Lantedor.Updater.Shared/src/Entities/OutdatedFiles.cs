/*
 * The files of a manifest that differ from what a host has installed, each with its download
 * state: still to download, downloaded, or up to date (already in the cache or already installed).
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Shared.Entities
{
    public sealed class OutdatedFiles : IEnumerable<UpdateFile>
    {
        public enum DownloadState
        {
            NotDownloaded,
            Downloaded,
            UpToDate,

            /// <summary>The same state as UpToDate: the file is already installed.</summary>
            AlreadyUpToDate = UpToDate,
            ValidFile
        }

        private readonly Dictionary<UpdateFile, DownloadState> m_files = new Dictionary<UpdateFile, DownloadState>();

        public OutdatedFiles()
        {
        }

        public OutdatedFiles(IEnumerable<UpdateFile> files)
        {
            AddNotDownloadedFiles(files);
        }

        public DownloadState this[UpdateFile file]
        {
            get { return m_files[file]; }
            set { m_files[file] = value; }
        }

        public int Count
        {
            get { return m_files.Count; }
        }

        public IEnumerable<UpdateFile> Keys
        {
            get { return m_files.Keys; }
        }

        /// <summary>Files still to be brought up to date (not downloaded or downloaded, not yet installed).</summary>
        public int OutdatedCount
        {
            get { return m_files.Values.Count(s => s == DownloadState.NotDownloaded || s == DownloadState.Downloaded); }
        }

        public int NotDownloadedCount
        {
            get { return m_files.Values.Count(s => s == DownloadState.NotDownloaded); }
        }

        public void Add(UpdateFile file, DownloadState state)
        {
            m_files[file] = state;
        }

        public void AddNotDownloadedFiles(IEnumerable<UpdateFile> files)
        {
            foreach (var file in files)
            {
                m_files[file] = DownloadState.NotDownloaded;
            }
        }

        public void Clear()
        {
            m_files.Clear();
        }

        public bool Contains(UpdateFile file)
        {
            return m_files.ContainsKey(file);
        }

        public IEnumerable<UpdateFile> GetNotDownloadedFiles()
        {
            return m_files.Where(f => f.Value == DownloadState.NotDownloaded).Select(f => f.Key).ToList();
        }

        public void MarkAsDownloaded(UpdateFile file)
        {
            m_files[file] = DownloadState.Downloaded;
        }

        public void MarkAsUpToDate(UpdateFile file)
        {
            m_files[file] = DownloadState.UpToDate;
        }

        public void Merge(OutdatedFiles other)
        {
            if (other == null) return;
            foreach (var file in other.m_files)
            {
                m_files[file.Key] = file.Value;
            }
        }

        public bool Remove(UpdateFile file)
        {
            return m_files.Remove(file);
        }

        public IEnumerator<UpdateFile> GetEnumerator()
        {
            return m_files.Keys.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
