using System;
using System.Collections.Generic;
using System.IO;
using Telmetra.Data;
using Telmetra.Lib;
using Api = Telmetra.Data.Api;

namespace Telmetra.Tests
{
    /// <summary>
    /// The machine of a test: a new working folder made current, with stubs/ on PATH and the
    /// stand-in service's store under TELMETRA_STORE.
    /// </summary>
    static class World
    {
        public const long DiskSize = 1L << 30;
        static readonly string Root = Path.Combine(Path.GetTempPath(), "telmetra-tests", Guid.NewGuid().ToString("N"));

        static World()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "diskpart.exe")))
                dir = Path.GetDirectoryName(dir);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("TELMETRA_STORE", Path.Combine(Root, "store"));
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A new working folder, made current, holding the given drive letters and disk 0.
        /// </summary>
        public static string Enter(params string[] letters)
        {
            Environment.CurrentDirectory = NewFolder();
            foreach (string letter in letters)
                Directory.CreateDirectory(letter + ":");
            using (FileStream disk = File.Create("PhysicalDrive0"))
                disk.SetLength(DiskSize);
            return Environment.CurrentDirectory;
        }

        public static Disk NewDisk(params string[] mountPoints)
        {
            Disk disk = new Disk { DiskSize = DiskSize, PartitionStyle = (uint)Disk.PARTITION_STYLES.GPT };
            foreach (string mountPoint in mountPoints)
                disk.Volumes.Add(new Volume { Name = "Data", MountPoint = mountPoint, VolumeSize = 100L << 20 });
            return disk;
        }

        /// <summary>
        /// An engine that restores backup backupId of machine 1, with a copy of snapshotDb, as the
        /// restore program fills it.
        /// </summary>
        public static RestoreEngine NewEngine(int backupId, string snapshotDb)
        {
            string snapshot = Path.GetTempFileName();
            File.Copy(snapshotDb, snapshot, true);
            return new RestoreEngine
            {
                m_UserAuthToken = "test",
                m_SelectedMachine = new Api.Machine { ID_MAC = 1, OSMajor = 10 },
                m_BackupSession = new Api.BackupSession { ID_BACKUP = backupId },
                m_SnapshotRecord = new SnapshotRecord { FileName = snapshot },
                m_SnashotDisks = new List<Disk> { NewDisk(@"C:\") },
                m_SystemDisks = new List<BasicDisk> { new BasicDisk { DiskNumber = 0 } },
                m_RestoreVolumes = new List<string> { @"C:\" }
            };
        }
    }
}
