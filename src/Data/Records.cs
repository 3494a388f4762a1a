using System;

namespace Telmetra.Data
{
    /// <summary>
    /// The downloaded snapshot database.
    /// </summary>
    public class SnapshotRecord
    {
        public string FileName;
    }

    /// <summary>
    /// A file of the snapshot. Path is its folder without the trailing backslash ("C:\Users"),
    /// the root staying "C:\".
    /// </summary>
    public class SnpFile
    {
        public string Path;
        public string Name;
        public Int64 Size;
        public string Hash;
        public Int64 SecOffset;
        public int SecLength;
    }

    /// <summary>
    /// A folder of the snapshot. Path keeps the trailing backslash ("C:\Users\").
    /// </summary>
    public class PathRecord
    {
        public string Path;
        public DateTime CreationTime;
        public DateTime LastAccessTime;
        public DateTime LastWriteTime;
        public Int64 SecOffset;
        public int SecLength;
    }

    /// <summary>
    /// A distinct file content (one per hash) of the restore.
    /// </summary>
    public class RestoreFile
    {
        public string Hash;
        public Int64 Size;
        public ItemState State;
    }

    /// <summary>
    /// A part of a file's content, downloaded to Path.
    /// </summary>
    public class FilePart
    {
        public int Id;
        public string Hash;
        public int PartNumber;
        public Int64 Size;
        public string Path;
        public ItemState State;
    }

    /// <summary>
    /// Counts of files or parts by state; Remaining are those neither copied nor faulty.
    /// </summary>
    public class ItemStats
    {
        public Int64 Total;
        public Int64 Remaining;
        public Int64 Receiving;
        public Int64 Received;
        public Int64 Faulty;
        public Int64 Copied;
    }

    public class Diags
    {
        public Int64 ActiveDownloads;
        public string DownloadSpeed;
        public Int64 PartsTotal;
        public Int64 PartsRemaining;
        public Int64 PartsReceived;
        public Int64 PartsFaulty;
        public Int64 PartsCopied;
        public Int64 FilesTotal;
        public Int64 FilesRemaining;
        public Int64 FilesCopied;
        public Int64 FilesNotFound;
        public Int64 FilesReceived;
        public Int64 FilesReceiving;
        public int LastRespPartCount;
        public TimeSpan TimeSpent;
        public TimeSpan TimeLeft;
    }
}
