// Does the part of the restore program that uses Telmetra.Lib: puts a folder into the stand-in
// service's store as a backup, makes a working folder the machine (disk 0 is its file
// PhysicalDrive0), restores the backup there and prints the engine's events and progress.
using System;
using System.Collections.Generic;
using System.IO;
using Telmetra.Data;
using Telmetra.Lib;
using Api = Telmetra.Data.Api;

namespace Telmetra.Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono Example.exe SOURCE_FOLDER WORKING_FOLDER (TELMETRA_STORE names the store)");
                return 2;
            }

            // 1L << 30 is 1,073,741,824 bytes, which FormatSize shows as "1.00 GB". The drive
            // file, the disk and its one volume all use this size.
            const long diskSize = 1L << 30;
            string backup = Api.BackupMaker.Make(Environment.GetEnvironmentVariable("TELMETRA_STORE"), 1, 1, args[0]);
            // The database is copied to a temporary file because InitializeConfiguration moves the
            // file it is given, which would otherwise take it out of the backup.
            string snapshot = Path.GetTempFileName();
            File.Copy(Path.Combine(backup, "Telmetra.db"), snapshot, true);

            Directory.CreateDirectory(args[1]);
            // The working folder becomes the current directory, so the relative name
            // PhysicalDrive0 is created inside it.
            Environment.CurrentDirectory = args[1];
            using (FileStream drive = File.Create("PhysicalDrive0"))
                drive.SetLength(diskSize);

            Disk disk = new Disk { DiskSize = diskSize, PartitionStyle = (uint)Disk.PARTITION_STYLES.GPT };
            disk.Volumes.Add(new Volume { Name = "System", MountPoint = @"C:\", VolumeSize = diskSize });

            RestoreEngine engine = new RestoreEngine
            {
                m_UserAuthToken = "example",
                m_SelectedMachine = new Api.Machine { ID_MAC = 1, OSMajor = 10 },
                m_BackupSession = new Api.BackupSession { ID_BACKUP = 1 },
                m_SnapshotRecord = new SnapshotRecord { FileName = snapshot },
                m_SnashotDisks = new List<Disk> { disk },
                m_SystemDisks = new List<BasicDisk> { new BasicDisk { DiskNumber = 0, Make = "Stand-in", Model = "PhysicalDrive0", FormatedSize = Formaters.FormatSize(diskSize) } },
                m_RestoreVolumes = new List<string> { @"C:\" }
            };

            bool completed = false;
            engine.UpdateStatus += Print;
            engine.RestoreCompleted += a => { completed = true; Console.WriteLine("RestoreCompleted: {0}", a.Message); };
            engine.Initialize();
            engine.RunRestore();
            // Join returns false after 1000 ms while the restore thread runs, so progress is
            // refreshed about once a second until the thread ends.
            while (!engine.RestoreThreadHandle.Join(1000))
                engine.UpdateRecoveryProgress();
            engine.Dispose();

            // Exit code 0 only when RestoreCompleted was raised. A usage error gives 2.
            return completed ? 0 : 1;
        }

        static void Print(RestoreEventArgs a)
        {
            string line = a.Title != null ? String.Format("{0} - {1}", a.Title, a.Message) : String.Format("{0} - {1}", a.Message, a.Message2);
            if (a.ProgressProc >= 0)
                line += String.Format(" [{0:0}%]", a.ProgressProc);
            Diags d = a.Object as Diags;
            if (d != null)
                line += String.Format(" | parts {0}/{1} received, files {2}/{3} copied, {4}, left {5:hh\\:mm\\:ss}",
                    d.PartsReceived + d.PartsCopied, d.PartsTotal, d.FilesCopied, d.FilesTotal, d.DownloadSpeed, d.TimeLeft);
            Console.WriteLine(line);
        }
    }
}
