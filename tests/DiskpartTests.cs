/*
 * Checks Diskpart.PrepareDisk and CleanDisk inside a fresh World folder. There, drive letters are
 * plain folders, disk 0 is the PhysicalDrive0 file, and the diskpart program first on PATH leaves
 * diskpart.log behind. The tests check how snapshot volume letters map to restored letters, which
 * codes a bad target disk returns, and the exit code passed back from a clean.
 */
using System.Collections.Generic;
using System.IO;
using Telmetra.Data;
using Telmetra.Lib;
using Xunit;

namespace Telmetra.Tests
{
    public class DiskpartTests
    {
        [Fact]
        public void PrepareDisk_KeepsAFreeSnapshotLetter_AndMovesOneInUse()
        {
            World.Enter("C");
            var mapping = new Dictionary<string, string>();

            // C: already exists in the working folder, so snapshot C:\ moves to the next free
            // letter, D. E:\ is free and keeps its letter.
            int result = Diskpart.PrepareDisk(new List<Disk> { World.NewDisk(@"C:\", @"E:\") }, new BasicDisk { DiskNumber = 0 }, mapping, 350, 'B');

            Assert.Equal(0, result);
            Assert.Equal(@"D:\", mapping[@"C:\"]);
            Assert.Equal(@"E:\", mapping[@"E:\"]);
            string script = File.ReadAllText("diskpart.log");
            Assert.Contains("assign letter=\"D\"", script);
            Assert.Contains("convert gpt", script);
            // After the run, the kept volume's letter and the letter passed as 'B' both exist as
            // folders.
            Assert.True(Directory.Exists("E:") && Directory.Exists("B:"));
        }

        [Fact]
        public void PrepareDisk_OneSnapshotDisk_HandsOutLettersInOrderAfterStartLetter()
        {
            World.Enter("D");
            var mapping = new Dictionary<string, string>();

            // D is in use, so letters handed out in order from C skip it: X gets C, Y gets E and Z
            // gets F.
            Assert.Equal(0, Diskpart.PrepareDisk(World.NewDisk(@"X:\", @"Y:\", @"Z:\"), new BasicDisk { DiskNumber = 0 }, mapping, 350, 'B'));

            Assert.Equal(@"C:\", mapping[@"X:\"]);
            Assert.Equal(@"E:\", mapping[@"Y:\"]);
            Assert.Equal(@"F:\", mapping[@"Z:\"]);
        }

        [Fact]
        public void PrepareDisk_MissingOrSmallDisk_ReturnsItsCodeWithoutRunningDiskpart()
        {
            World.Enter();
            Disk large = World.NewDisk(@"C:\");
            large.DiskSize = World.DiskSize + 1;

            // Only PhysicalDrive0 exists, so disk 1 gives -1. A snapshot disk one byte larger than
            // the target gives -2.
            Assert.Equal(-1, Diskpart.PrepareDisk(new List<Disk> { World.NewDisk(@"C:\") }, new BasicDisk { DiskNumber = 1 }, new Dictionary<string, string>(), 350, 'B'));
            Assert.Equal(-2, Diskpart.PrepareDisk(large, new BasicDisk { DiskNumber = 0 }, new Dictionary<string, string>(), 350, 'B'));
            // Neither failure writes a diskpart script.
            Assert.False(File.Exists("diskpart.log"));
        }

        [Fact]
        public void CleanDisk_ReturnsDiskpartsExitCode()
        {
            World.Enter();

            Assert.Equal(0, Diskpart.CleanDisk(0));
            // Disk 3 has no device, so the exit code passed back is nonzero.
            Assert.NotEqual(0, Diskpart.CleanDisk(3));
        }
    }
}
