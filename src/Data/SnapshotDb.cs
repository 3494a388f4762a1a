using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;
using Api = Telmetra.Data.Api;

namespace Telmetra.Data
{
    /// <summary>
    /// Reads the snapshot database (schema in Snapshot.sql). Patterns such as "C:\%" are matched
    /// with LIKE. One instance a thread.
    /// </summary>
    public class SnapshotDb : IDisposable
    {
        private SqliteConnection m_Connection;

        /// <summary>
        /// Returns 0, or -1 when the database cannot be opened.
        /// </summary>
        public int Open(string path)
        {
            try
            {
                // FailIfMissing makes a missing file fail here rather than create an empty
                // database. Read Only keeps the snapshot unchanged.
                m_Connection = new SqliteConnection(String.Format("Data Source={0};FailIfMissing=True;Read Only=True", path));
                m_Connection.Open();
                return 0;
            }
            catch (Exception)
            {
                // After a failed Open there is no connection for the queries to use.
                m_Connection = null;
                return -1;
            }
        }

        public void Close()
        {
            if (m_Connection != null)
                m_Connection.Close();
            m_Connection = null;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// The count of files at index 0 and their total size at index 1.
        /// </summary>
        public List<Int64> GetFilesAndSizes(string pattern)
        {
            // An aggregate without GROUP BY always returns one row, so [0] exists. IFNULL turns
            // the SUM of no rows into 0 instead of NULL.
            return Query("SELECT COUNT(*), IFNULL(SUM(Size), 0) FROM Files WHERE Path LIKE @value", pattern,
                r => new List<Int64> { r.GetInt64(0), r.GetInt64(1) })[0];
        }

        public List<Api.RestoreFile> GetZeroSizedFilesInPath(string pattern)
        {
            return Query("SELECT Hash, Size FROM Files WHERE Path LIKE @value AND Size = 0", pattern, ReadRestoreFile);
        }

        /// <summary>
        /// Every non-empty file, one row a copy.
        /// </summary>
        public List<Api.RestoreFile> GetFilesInPath(string pattern)
        {
            // Content stored under several paths gives several rows with the same hash.
            // RecoveryDb.AddFile keeps one record per hash.
            return Query("SELECT Hash, Size FROM Files WHERE Path LIKE @value AND Size > 0", pattern, ReadRestoreFile);
        }

        public List<string> GetAllFolderNames(string pattern)
        {
            // A parent path is a prefix of its children's paths, so "C:\A\" sorts before
            // "C:\A\B\".
            return Query("SELECT Path FROM Folders WHERE Path LIKE @value ORDER BY Path", pattern, r => r.GetString(0));
        }

        public List<SnpFile> GetFilesWithHash(string hash)
        {
            // Uses an exact match, not LIKE, so the hash must be in the stored form that
            // StringToHash produces.
            return Query("SELECT Path, Name, Size, Hash, SecOffset, SecLength FROM Files WHERE Hash = @value", hash,
                r => new SnpFile { Path = r.GetString(0), Name = r.GetString(1), Size = r.GetInt64(2), Hash = r.GetString(3), SecOffset = r.GetInt64(4), SecLength = r.GetInt32(5) });
        }

        public List<PathRecord> GetAllPaths(string pattern)
        {
            return Query("SELECT Path, CreationTime, LastAccessTime, LastWriteTime, SecOffset, SecLength FROM Folders WHERE Path LIKE @value ORDER BY Path", pattern,
                r => new PathRecord
                {
                    Path = r.GetString(0),
                    CreationTime = DateTime.FromFileTimeUtc(r.GetInt64(1)),
                    LastAccessTime = DateTime.FromFileTimeUtc(r.GetInt64(2)),
                    LastWriteTime = DateTime.FromFileTimeUtc(r.GetInt64(3)),
                    SecOffset = r.GetInt64(4),
                    SecLength = r.GetInt32(5)
                });
        }

        private static Api.RestoreFile ReadRestoreFile(SqliteDataReader r)
        {
            return new Api.RestoreFile { Hash = r.GetString(0), Size = r.GetInt64(1) };
        }

        private List<T> Query<T>(string sql, string value, Func<SqliteDataReader, T> read)
        {
            List<T> rows = new List<T>();
            using (SqliteCommand command = new SqliteCommand(sql, m_Connection))
            {
                // The value is bound as a parameter and never spliced into the SQL text. Any % or
                // _ in it still act as LIKE wildcards.
                command.Parameters.AddWithValue("@value", value);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(read(reader));
            }
            return rows;
        }
    }
}
