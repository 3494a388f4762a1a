/*
 * Checks SnapshotDb, which queries a backup's Telmetra.db by volume pattern, size and hash, and
 * RecoveryDb, which tracks files and their parts during a restore. The snapshot test makes a real
 * backup with Api.BackupMaker and adds a D:\ row by hand. It then compares each query against
 * counts and sizes known from the source tree. The recovery tests set part states by hand and
 * check how they roll up into file readiness and statistics.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Telmetra.Data;
using Xunit;
using Api = Telmetra.Data.Api;

namespace Telmetra.Tests
{
    public class DbTests
    {
        [Fact]
        public void SnapshotDb_QueriesSelectByVolumeSizeAndHash()
        {
            string source = World.NewFolder();
            Directory.CreateDirectory(Path.Combine(source, "Users"));
            Directory.CreateDirectory(Path.Combine(source, "Data"));
            File.WriteAllText(Path.Combine(source, "Users", "a.txt"), "abc");
            File.WriteAllText(Path.Combine(source, "Data", "a.txt"), "abc");
            File.WriteAllText(Path.Combine(source, "Users", "empty.txt"), "");
            // As the asserts below show, the source tree is recorded under C:\.
            string path = Path.Combine(Api.BackupMaker.Make(World.NewFolder(), 1, 1, source), "Telmetra.db");
            // One 10-byte file is inserted on D:\ so the queries can be shown to keep the two
            // volumes apart.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            using (SqliteCommand command = new SqliteCommand("INSERT INTO Files VALUES (@path, 'd.txt', 10, 'dd', 0, 32)", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@path", @"D:\");
                command.ExecuteNonQuery();
            }

            SnapshotDb db = new SnapshotDb();
            // A missing database gives a negative code, and a successful open gives zero.
            Assert.True(db.Open(path + ".missing") < 0);
            Assert.Equal(0, db.Open(path));

            // The pattern is a LIKE prefix. C:\ holds three files of 3 + 3 + 0 = 6 bytes, and D:\
            // holds only the row added above.
            Assert.Equal(new long[] { 3, 6 }, db.GetFilesAndSizes(@"C:\%"));
            Assert.Equal(new long[] { 1, 10 }, db.GetFilesAndSizes(@"D:\%"));
            // empty.txt is the only zero-length file. GetFilesInPath returns just the two 3-byte
            // files, so it leaves zero-sized files out.
            Assert.Equal(0, db.GetZeroSizedFilesInPath(@"C:\%").Single().Size);
            Assert.Equal(new long[] { 3, 3 }, db.GetFilesInPath(@"C:\%").Select(f => f.Size));
            // Folder names keep a trailing backslash and come back sorted, with the root first.
            Assert.Equal(new[] { @"C:\", @"C:\Data\", @"C:\Users\" }, db.GetAllFolderNames(@"C:\%"));

            string hash = db.GetFilesInPath(@"C:\%")[0].Hash;
            // Both a.txt files hold "abc", so they share one hash. The lookup parses the uppercase
            // hex into bytes and still matches. These paths have no trailing backslash, and the
            // order is sorted here rather than relied on.
            Assert.Equal(new[] { @"C:\Data", @"C:\Users" }, db.GetFilesWithHash(Formaters.StringToHash(hash.ToUpperInvariant())).Select(f => f.Path).OrderBy(p => p));

            PathRecord users = db.GetAllPaths(@"C:\%").Single(p => p.Path == @"C:\Users\");
            Assert.Equal(Directory.GetLastWriteTimeUtc(Path.Combine(source, "Users")), users.LastWriteTime);
            // The Users folder carries a 32-byte security length, the same size the restore tests
            // read back from restored items.
            Assert.Equal(32, users.SecLength);
            db.Close();
        }

        [Fact]
        public void RecoveryDb_FileIsReadyOnlyOnceAllItsPartsAreReceived()
        {
            RecoveryDb db = new RecoveryDb();
            RestoreFile file = db.AddFile("aa", 3);
            // Adding a hash that already exists returns the existing record instead of a second
            // one.
            Assert.Same(file, db.AddFile("aa", 3));
            // Parts are added and marked out of order, second before first, so readiness must not
            // depend on arrival order.
            FilePart second = db.AddPart(new Api.FilePart { Id = 2, Hash = "aa", Part = 1, Size = 1 }, "aa_1.db");
            FilePart first = db.AddPart(new Api.FilePart { Id = 1, Hash = "aa", Part = 0, Size = 2 }, "aa_0.db");
            db.SetPartState(second, ItemState.Receiving);
            db.SetPartState(first, ItemState.Receiving);

            // SetPartState returns true only when the change completes its file. Part 0 is still
            // Receiving here, so the call returns false and no file is ready yet.
            Assert.False(db.SetPartState(second, ItemState.Received));
            Assert.Empty(db.GetReadyToCopyFiles());
            Assert.True(db.SetPartState(first, ItemState.Received));
            Assert.Same(file, db.GetReadyToCopyFiles().Single());
            // Parts come back ordered by part number, not by insertion. SizeReceived sums the
            // received parts: 2 + 1 = 3.
            Assert.Equal(new[] { first, second }, db.GetFileParts("aa"));
            Assert.Equal(3, db.SizeReceived());
        }

        [Fact]
        public void RecoveryDb_FaultyPartMakesItsFileFaulty_AndStatsCountIt()
        {
            RecoveryDb db = new RecoveryDb();
            db.AddFile("aa", 5);
            db.AddFile("empty", 0);
            FilePart part = db.AddPart(new Api.FilePart { Hash = "aa", Size = 5 }, "aa_0.db");
            db.SetPartState(part, ItemState.Receiving);
            // A part can go from Receiving straight to Faulty.
            db.SetPartState(part, ItemState.Faulty);

            ItemStats files = db.GetFileStats();
            // Of the two files, "aa" counts as faulty through its part.
            Assert.Equal(new long[] { 2, 1, 1, 1 }, new[] { files.Total, files.Remaining, files.Received, files.Faulty });
            // Each call builds fresh stats: the single part is faulty and no longer remaining.
            Assert.Equal(new long[] { 1, 0, 1 }, new[] { db.GetPartStats().Total, db.GetPartStats().Remaining, db.GetPartStats().Faulty });
            // Only the zero-size file is remaining, and it drops out once marked Copied. The
            // faulty file is not counted as remaining.
            Assert.Equal(1, db.GetFilesRemaining());
            db.GetFileByHash("empty").State = ItemState.Copied;
            Assert.Equal(0, db.GetFilesRemaining());
        }
    }
}
