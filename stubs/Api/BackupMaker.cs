// Stand-in for the backup service's side that makes backups: puts a real folder into the store
// of the stand-in service (see Service.cs) as one backup of volume C:\.
using System;
using System.IO;
using System.Security.Cryptography;
using Mono.Data.Sqlite;

namespace Telmetra.Data.Api
{
    public static class BackupMaker
    {
        /// <summary>
        /// Makes &lt;store&gt;/&lt;machineId&gt;/&lt;backupId&gt;/ from source: Files/&lt;sha1 hex&gt; contents,
        /// Telmetra.db built from Snapshot.sql (beside this assembly) with a row per folder and
        /// file, and Security.tank with a descriptor per item. Returns that folder.
        /// </summary>
        public static string Make(string store, int machineId, int backupId, string source)
        {
            string folder = Path.Combine(store, machineId.ToString(), backupId.ToString());
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(Path.Combine(folder, "Files"));
            string schema = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(BackupMaker).Assembly.Location), "Snapshot.sql"));

            using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(folder, "Telmetra.db")))
            using (FileStream tank = File.Create(Path.Combine(folder, "Security.tank")))
            {
                db.Open();
                using (SqliteTransaction transaction = db.BeginTransaction())
                {
                    Run(db, schema);
                    AddFolder(db, tank, folder, Path.GetFullPath(source), @"C:\");
                    transaction.Commit();
                }
            }
            return folder;
        }

        private static void AddFolder(SqliteConnection db, FileStream tank, string folder, string source, string path)
        {
            DirectoryInfo info = new DirectoryInfo(source);
            Run(db, "INSERT INTO Folders VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", path, info.CreationTimeUtc.ToFileTimeUtc(),
                info.LastAccessTimeUtc.ToFileTimeUtc(), info.LastWriteTimeUtc.ToFileTimeUtc(), tank.Position, AddDescriptor(tank));

            foreach (FileInfo file in info.GetFiles())
            {
                string hash;
                using (FileStream content = file.OpenRead())
                    hash = BitConverter.ToString(SHA1.Create().ComputeHash(content)).Replace("-", "").ToLowerInvariant();
                string stored = Path.Combine(folder, "Files", hash);
                if (!File.Exists(stored))
                    file.CopyTo(stored);
                Run(db, "INSERT INTO Files VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", path.Length > 3 ? path.TrimEnd('\\') : path,
                    file.Name, file.Length, hash, tank.Position, AddDescriptor(tank));
            }

            foreach (DirectoryInfo child in info.GetDirectories())
                AddFolder(db, tank, folder, child.FullName, path + child.Name + @"\");
        }

        /// <summary>
        /// Appends a minimal self-relative security descriptor, owned by S-1-5-&lt;n&gt; where n
        /// is its offset, and returns its length.
        /// </summary>
        private static int AddDescriptor(FileStream tank)
        {
            byte[] descriptor = new byte[32];
            descriptor[0] = 1;      // revision
            descriptor[3] = 0x80;   // control: SE_SELF_RELATIVE
            descriptor[4] = 20;     // owner SID offset
            descriptor[20] = 1;     // SID revision
            descriptor[21] = 1;     // one sub-authority
            descriptor[27] = 5;     // NT authority
            BitConverter.GetBytes((int)tank.Position).CopyTo(descriptor, 28);
            tank.Write(descriptor, 0, descriptor.Length);
            return descriptor.Length;
        }

        private static void Run(SqliteConnection db, string sql, params object[] values)
        {
            using (SqliteCommand command = new SqliteCommand(sql, db))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }
    }
}
