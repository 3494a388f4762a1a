using System;
using System.Collections.Generic;
using System.Linq;
using Api = Telmetra.Data.Api;

namespace Telmetra.Data
{
    /// <summary>
    /// The restore's state of every file (one per hash) and part, in memory, shared by the
    /// restore's threads. The records returned are the ones held, so setting their State changes
    /// the database.
    /// </summary>
    public class RecoveryDb
    {
        public static readonly RecoveryDb SharedDb = new RecoveryDb();

        private readonly object m_Lock = new object();
        private readonly Dictionary<string, RestoreFile> m_Files = new Dictionary<string, RestoreFile>();
        private readonly Dictionary<string, List<FilePart>> m_Parts = new Dictionary<string, List<FilePart>>();

        /// <summary>
        /// Registers a file, or returns the record already held for its hash. A zero-size file is
        /// Done at once.
        /// </summary>
        public RestoreFile AddFile(string hash, Int64 size)
        {
            lock (m_Lock)
            {
                RestoreFile file;
                if (!m_Files.TryGetValue(hash, out file))
                {
                    file = new RestoreFile { Hash = hash, Size = size, State = size == 0 ? ItemState.Done : ItemState.Waiting };
                    m_Files[hash] = file;
                }
                return file;
            }
        }

        /// <summary>
        /// Records a part prepared by the server, waiting to be downloaded to path.
        /// </summary>
        public FilePart AddPart(Api.FilePart p, string path)
        {
            lock (m_Lock)
            {
                FilePart part = new FilePart { Id = p.Id, Hash = p.Hash, PartNumber = p.Part, Size = p.Size, Path = path, State = ItemState.Waiting };
                PartsOf(p.Hash).Add(part);
                return part;
            }
        }

        /// <summary>
        /// Sets a part's state and its file's: Receiving, Done once all its parts are received, or
        /// Faulty. Returns true when this made the file Done.
        /// </summary>
        public bool SetPartState(FilePart part, ItemState state)
        {
            lock (m_Lock)
            {
                part.State = state;
                RestoreFile file;
                if (!m_Files.TryGetValue(part.Hash, out file) || file.State == ItemState.Faulty)
                    return false;

                if (state == ItemState.Faulty)
                    file.State = ItemState.Faulty;
                else if (state == ItemState.Receiving && file.State == ItemState.Waiting)
                    file.State = ItemState.Receiving;
                else if (state == ItemState.Received && file.State < ItemState.Done
                    && PartsOf(part.Hash).Where(x => x.State == ItemState.Received).Sum(x => x.Size) >= file.Size)
                {
                    file.State = ItemState.Done;
                    return true;
                }
                return false;
            }
        }

        public RestoreFile GetFileByHash(string hash)
        {
            lock (m_Lock)
            {
                RestoreFile file;
                m_Files.TryGetValue(hash, out file);
                return file;
            }
        }

        /// <summary>
        /// The file's parts in part order.
        /// </summary>
        public List<FilePart> GetFileParts(string hash)
        {
            lock (m_Lock)
                return PartsOf(hash).OrderBy(x => x.PartNumber).ToList();
        }

        public List<RestoreFile> GetReadyToCopyFiles()
        {
            lock (m_Lock)
                return m_Files.Values.Where(x => x.State == ItemState.Done).ToList();
        }

        public ItemStats GetPartStats()
        {
            lock (m_Lock)
                return Count(m_Parts.Values.SelectMany(x => x).Select(x => x.State));
        }

        public ItemStats GetFileStats()
        {
            lock (m_Lock)
                return Count(m_Files.Values.Select(x => x.State));
        }

        /// <summary>
        /// Bytes of the parts received, those copied since included.
        /// </summary>
        public Int64 SizeReceived()
        {
            lock (m_Lock)
                return m_Parts.Values.SelectMany(x => x).Where(x => x.State == ItemState.Received || x.State == ItemState.Copied).Sum(x => x.Size);
        }

        public int GetFilesRemaining()
        {
            lock (m_Lock)
                return m_Files.Values.Count(x => x.State != ItemState.Copied && x.State != ItemState.Faulty);
        }

        private List<FilePart> PartsOf(string hash)
        {
            List<FilePart> parts;
            if (!m_Parts.TryGetValue(hash, out parts))
                m_Parts[hash] = parts = new List<FilePart>();
            return parts;
        }

        /// <summary>
        /// Counts by state; a Done file counts as received.
        /// </summary>
        private static ItemStats Count(IEnumerable<ItemState> states)
        {
            ItemStats stats = new ItemStats();
            foreach (ItemState state in states)
            {
                stats.Total++;
                if (state == ItemState.Receiving)
                    stats.Receiving++;
                else if (state == ItemState.Received || state == ItemState.Done)
                    stats.Received++;
                else if (state == ItemState.Faulty)
                    stats.Faulty++;
                else if (state == ItemState.Copied)
                    stats.Copied++;
            }
            stats.Remaining = stats.Total - stats.Copied - stats.Faulty;
            return stats;
        }
    }
}
