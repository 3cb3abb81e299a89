using System;
using System.IO;
using System.Threading;

namespace CodexLauncher
{
    public sealed class ConversationOperationProgress
    {
        public string Stage { get; internal set; }
        public string CurrentPath { get; internal set; }
        public int CompletedItems { get; internal set; }
        public int TotalItems { get; internal set; }
        public long BytesProcessed { get; internal set; }
        public long TotalBytes { get; internal set; }
    }

    public sealed class ConversationBackupInfo
    {
        public string FilePath { get; internal set; }
        public DateTime CreatedAtUtc { get; internal set; }
        public long SizeBytes { get; internal set; }
        public int FileCount { get; internal set; }
        public string AppVersion { get; internal set; }
    }

    public sealed class ConversationBackupResult
    {
        public ConversationBackupInfo Backup { get; internal set; }
        public int FileCount { get; internal set; }
        public long SourceBytes { get; internal set; }
        public int AdjustedJsonlFiles { get; internal set; }
    }

    public sealed class ConversationRestoreResult
    {
        public ConversationBackupInfo Backup { get; internal set; }
        public bool UsedBackup { get; internal set; }
        public string SafetyBackupPath { get; internal set; }
        public int InsertedThreads { get; internal set; }
        public int RestoredFiles { get; internal set; }
        public int MergedIndexEntries { get; internal set; }
        public int RepairedVisibilityEntries { get; internal set; }
        public int ProviderRowsUpdated { get; internal set; }
        public int ProviderFilesUpdated { get; internal set; }
        public int ProviderFilesSkipped { get; internal set; }
        public int LocalThreadsFound { get; internal set; }
        public int CatalogRowsRepaired { get; internal set; }
        public bool CatalogReset { get; internal set; }
    }

    public sealed class ConversationOperationLease : IDisposable
    {
        private readonly ConversationHistoryService _owner;
        private FileStream _stream;

        internal ConversationOperationLease(ConversationHistoryService owner, FileStream stream)
        {
            _owner = owner;
            _stream = stream;
        }

        internal void EnsureOwnedBy(ConversationHistoryService owner)
        {
            if (!object.ReferenceEquals(_owner, owner) || _stream == null)
                throw new ObjectDisposedException("ConversationOperationLease");
        }

        public void Dispose()
        {
            FileStream stream = Interlocked.Exchange(ref _stream, null);
            if (stream != null)
                stream.Dispose();
        }
    }
}
