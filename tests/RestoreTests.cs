/*
 * Runs RestoreEngine end to end. RestoreRun backs up a small source tree into the store under
 * TELMETRA_STORE and removes one file's content from the store. It then restores once into a fresh
 * World folder, recording progress reports and completions. xUnit shares that single fixture
 * across RestoreTests, whose tests inspect the restored files, the descriptors in the user.ntsd
 * extended attribute, and the logs. A separate test asks for a backup id the store lacks and
 * checks that the run ends without completing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Telmetra.Data;
using Telmetra.Lib;
using Xunit;
using Api = Telmetra.Data.Api;

namespace Telmetra.Tests
{
    /// <summary>
    /// One restore of a small backup through RunRestore, driven as the restore program drives it.
    /// </summary>
    public class RestoreRun
    {
        /// <summary>
        /// The constructor fills these fields once, and the tests only read them. Completed counts
        /// RestoreCompleted events.
        /// </summary>
        public readonly string Source = World.NewFolder();
        public readonly List<Diags> Progress = new List<Diags>();
        public readonly string Folder;
        public int Completed;

        public RestoreRun()
        {
            Directory.CreateDirectory(Path.Combine(Source, "docs", "sub"));
            Directory.CreateDirectory(Path.Combine(Source, "copy"));
            File.WriteAllText(Path.Combine(Source, "docs", "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(Source, "copy", "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(Source, "docs", "sub", "empty.txt"), "");
            // (3 << 20) / 2 is 1,572,864 bytes. The fixed seed gives the same content on every
            // run, so the restored copy can be compared byte for byte.
            byte[] big = new byte[(3 << 20) / 2];
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(Source, "docs", "big.bin"), big);
            File.WriteAllText(Path.Combine(Source, "docs", "lost.txt"), "lost");
            string backup = Api.BackupMaker.Make(Environment.GetEnvironmentVariable("TELMETRA_STORE"), 1, 1, Source);
            // The store loses the content of lost.txt, SHA-1 of "lost".
            File.Delete(Path.Combine(backup, "Files", "2010281d5053cc58bfd1e227e18c25a20f335f33"));

            Folder = World.Enter();
            // Backup 1 of machine 1 matches the ids given to Make above.
            RestoreEngine engine = World.NewEngine(1, Path.Combine(backup, "Telmetra.db"));
            engine.UpdateStatus += a => { if (a.Object is Diags) Progress.Add((Diags)a.Object); };
            engine.RestoreCompleted += a => Completed++;
            engine.Initialize();
            engine.RunRestore();
            // Each 200 ms join that does not see the thread finish calls UpdateRecoveryProgress.
            // That call feeds Progress through UpdateStatus for up to one minute.
            DateTime deadline = DateTime.Now.AddMinutes(1);
            while (!engine.RestoreThreadHandle.Join(200) && DateTime.Now < deadline)
                engine.UpdateRecoveryProgress();
            // A restore that hangs past the deadline keeps its handles, so its threads don't crash the run.
            if (!engine.RestoreThreadHandle.IsAlive)
                engine.Dispose();
        }
    }

    public class RestoreTests : IClassFixture<RestoreRun>
    {
        [DllImport("libc", SetLastError = true)]
        static extern IntPtr getxattr(string path, string name, byte[] value, UIntPtr size);

        /// <summary>
        /// Reads at most 256 bytes of the user.ntsd attribute through libc getxattr. A negative
        /// return gives null, otherwise only the returned length is kept.
        /// </summary>
        static byte[] Descriptor(string path)
        {
            byte[] value = new byte[256];
            long length = (long)getxattr(path, "user.ntsd", value, (UIntPtr)value.Length);
            return length < 0 ? null : value.Take((int)length).ToArray();
        }

        readonly RestoreRun m_Run;

        public RestoreTests(RestoreRun run)
        {
            m_Run = run;
        }

        [Fact]
        public void Restore_PutsEveryFileAtItsMappedPath_WithSecurity()
        {
            // The last test in this class enters another folder. Resetting here makes the C:\
            // names, which resolve against the working folder, point at the fixture's restored
            // tree.
            Environment.CurrentDirectory = m_Run.Folder;

            Assert.Equal(1, m_Run.Completed);
            Assert.Equal("alpha", File.ReadAllText(@"C:\docs\a.txt"));
            // Both copies of "alpha" come back even though the store holds the content once.
            Assert.Equal("alpha", File.ReadAllText(@"C:\copy\a.txt"));
            Assert.Equal(0, new FileInfo(@"C:\docs\sub\empty.txt").Length);
            Assert.Equal(File.ReadAllBytes(Path.Combine(m_Run.Source, "docs", "big.bin")), File.ReadAllBytes(@"C:\docs\big.bin"));

            byte[] fileDescriptor = Descriptor(@"C:\docs\big.bin"), folderDescriptor = Descriptor(@"C:\docs\sub");
            Assert.Equal(32, fileDescriptor.Length);
            Assert.Equal(32, folderDescriptor.Length);
            // Equal lengths but different bytes show that the file and the folder each get their
            // own descriptor.
            Assert.NotEqual(fileDescriptor, folderDescriptor);

            Assert.EndsWith("Restore completed", File.ReadAllLines(@"C:\Telmetra.Recovery\Restore.log").Last());
            Assert.Contains("File Dedupe Gain 3 ", File.ReadAllText(@"C:\Telmetra.Recovery\FileCopy.log"));
            Assert.Contains("/s B: /f ALL", File.ReadAllText("bcdboot.log"));
        }

        [Fact]
        public void Restore_SkipsAFileTheStoreLacks_AndLogsIt()
        {
            Environment.CurrentDirectory = m_Run.Folder;

            Assert.False(File.Exists(@"C:\docs\lost.txt"));
            // The missing file is logged with its 4-byte size and counted as not found in the last
            // progress report.
            Assert.Contains(@"C:\docs\lost.txt [4 B]", File.ReadAllText(@"C:\Telmetra.Recovery\Restore.log"));
            Assert.Equal(1, m_Run.Progress.Last().FilesNotFound);
        }

        [Fact]
        public void UpdateRecoveryProgress_ReportsDiagsWhoseCountsMove()
        {
            Diags first = m_Run.Progress.First(), last = m_Run.Progress.Last();

            // Reports are taken while copying runs, so the copy count grows from the first report
            // to the last.
            Assert.True(first.FilesCopied < last.FilesCopied);
            Assert.Equal(4, last.FilesTotal);
            // Copied ends one short of the total, matching the one file reported not found.
            Assert.Equal(3, last.FilesCopied);
            Assert.Equal(3, last.PartsTotal);
        }

        [Fact]
        public void Restore_OfABackupTheStoreLacks_StopsAfterStartSession()
        {
            int completed = 0;
            World.Enter();
            // This reuses the snapshot the fixture made for backup 1 of machine 1, so it depends
            // on RestoreRun having built the store first. Only the requested backup id, 99, is
            // absent.
            RestoreEngine engine = World.NewEngine(99, Path.Combine(Environment.GetEnvironmentVariable("TELMETRA_STORE"), "1", "1", "Telmetra.db"));
            engine.RestoreCompleted += a => completed++;
            engine.Initialize();
            engine.RunRestore();
            // The engine is disposed once the join returns or the one-minute wait ends.
            engine.RestoreThreadHandle.Join(TimeSpan.FromMinutes(1));
            engine.Dispose();

            Assert.Equal(0, completed);
            string log = File.ReadAllText(@"C:\Telmetra.Recovery\Restore.log");
            Assert.Contains("Could not aquire session auth token, Error=NotFound, Message=No backup 99 of machine 1", log);
            // The exact log text is matched. The absence of the security stage shows the run
            // stopped right after the session step.
            Assert.DoesNotContain("Security tank", log);
        }
    }

    public class PrivilegeManagerTests
    {
        [Fact]
        public void CheckAndFixPermissions_OfAMissingFolder_ReturnsFalse()
        {
            // A folder that does not exist yields false.
            Assert.False(PrivilegeManager.CheckAndFixPermissions(Path.Combine(World.NewFolder(), "missing")));
        }
    }
}
