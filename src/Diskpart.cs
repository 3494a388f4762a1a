/*
 * Builds and runs Windows diskpart scripts that wipe a physical disk and lay out fresh partitions
 * matching the volumes of one or more snapshot disks. DoesPhysicalDiskExist first checks that the
 * target disk opens and is big enough. CleanDisk then wipes it, and each PrepareDisk overload
 * writes a script to a temp file, runs diskpart.exe on it hidden, waits, deletes the file and
 * returns the exit code. As each volume gets a new drive letter, its old root is recorded in the
 * caller's volumeMapping. Letter B goes to the boot partition, and free letters come from the
 * GetLogicalDrives bitmask.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Telmetra.Data;

namespace Telmetra.Lib
{
	public partial class Diskpart
	{
        /// <summary>
        /// Returns a bitmask of existing drive letters, with bit 0 for A, bit 1 for B, and so on up
        /// to bit 25 for Z.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint GetLogicalDrives();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// The out long receives the 8-byte disk length in bytes that IOCTL_DISK_GET_LENGTH_INFO
        /// writes.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize,
            out long lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns 0 when physical disk diskNumber exists and holds at least size bytes, -1 when it
        /// cannot be opened or measured, and -2 when it is smaller.
        /// </summary>
        public static int DoesPhysicalDiskExist(int diskNumber, long size)
        {
            // GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING
            IntPtr disk = CreateFileW(String.Format(@"\\.\PhysicalDrive{0}", diskNumber), 0x80000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            // A handle value of -1 is INVALID_HANDLE_VALUE, which CreateFileW returns when the
            // drive cannot be opened.
            if (disk == new IntPtr(-1))
                return -1;

            long length;
            uint returned;
            // IOCTL_DISK_GET_LENGTH_INFO
            bool measured = DeviceIoControl(disk, 0x7405C, IntPtr.Zero, 0, out length, 8, out returned, IntPtr.Zero);
            // The handle is closed before the result is checked, so it is released on both the
            // success and the failure path.
            CloseHandle(disk);
            if (!measured)
                return -1;
            // For example, a 500 GB disk checked against a 1 TB snapshot gives -2.
            return length < size ? -2 : 0;
        }

        /// <summary>
        /// Labels go inside label="..." in the script, so quotes and line breaks are removed to
        /// keep a label from closing the quoted value or starting a new command line.
        /// </summary>
        private static string SanitizeLabel(string label)
        {
            return label.Replace("\"", "").Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Returns the first free letter after fromLetter. If no later letter is free, or
        /// fromLetter is 'Z' or beyond, it returns fromLetter + 1 unchanged. For example, from 'C'
        /// with D used and E free, it returns 'E'.
        /// </summary>
        public static char GetNextFreeDriveLetter(char fromLetter)
        {
            uint drives = GetLogicalDrives();
            // XOR with the low 26 bits flips every letter bit, so a set bit now means the letter
            // is free.
            drives ^= 0x3ffffff;

            char c = (char)(fromLetter + 1);
            int pos = c - 'A';
            if (pos < 26)
            {
                for (; pos < 26; pos++)
                {
                    // Shift binds tighter than &, so this tests (1 << pos) & drives.
                    if ((1 << pos & drives) != 0)
                        break;
                }
                // If the loop ran past Z, pos is 26 and c keeps the value fromLetter + 1.
                if (pos < 26)
                    c = (char)(pos + 'A');
            }
            return c;
        }

		/// <summary>
		/// Selects and cleans diskNumber through a one-off diskpart script and returns diskpart's
		/// exit code. It returns -999 when no temp file can be created.
		/// </summary>
		public static int CleanDisk(int diskNumber)
		{
			string fileName = null;
			try
			{
				// GetTempFileName creates an empty file, and AppendAllText below then writes the
				// script into it.
				fileName = Path.GetTempFileName();
			}
			catch (Exception)
			{
				return -999;
			}

			StringBuilder script = new StringBuilder();
			script.AppendFormat("select disk {0}\n", diskNumber);
			script.Append("clean\n\n");
			script.Append("exit\n");

            File.AppendAllText(fileName, script.ToString());

            string arguments = string.Format("/s \"{0}\"", fileName);
            ProcessStartInfo startInfo = new ProcessStartInfo("diskpart.exe", arguments);
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Waiting for exit comes before deleting the script, so diskpart has finished reading
            // it, and ExitCode can only be read once the process has ended.
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                File.Delete(fileName);
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Lays out every volume of every snapshot disk, in order, as partitions on the one target
        /// disk. It keeps each volume's original letter where that letter is free. Only the first
        /// snapshot disk's size is checked against the target. It returns the DoesPhysicalDiskExist
        /// code, -999, or diskpart's exit code.
        /// </summary>
        public static int PrepareDisk(List<Disk> snapshotDisks, BasicDisk systemDisk, Dictionary<string, string> volumeMapping, int systemReservedSize, char startLetter)
		{
            int diskResult = DoesPhysicalDiskExist(systemDisk.DiskNumber, snapshotDisks[0].DiskSize);
            if (diskResult != 0)
                return diskResult;

            CleanDisk(systemDisk.DiskNumber);

            string fileName = null;
            try
            {
                fileName = Path.GetTempFileName();
            }
            catch (Exception)
            {
                return -999;
            }

            bool isGptStyle = false;
            List<Volume> snapshotVolumes = new List<Volume>();
            // The target becomes GPT if any snapshot disk is GPT, and all volumes are flattened
            // into one list in disk order.
            for (int j = 0; j < snapshotDisks.Count; j++)
            {
                if (snapshotDisks[j].PartitionStyle == (uint)Disk.PARTITION_STYLES.GPT)
                    isGptStyle = true;

                for (int k = 0; k < snapshotDisks[j].Volumes.Count; k++)
                    snapshotVolumes.Add(snapshotDisks[j].Volumes[k]);
            }

            StringBuilder script = new StringBuilder();
            script.AppendFormat("select disk {0}\n", systemDisk.DiskNumber);
            script.Append("clean\n\n");

            // GPT gets a 100 MB FAT32 EFI partition on B plus an MSR of systemReservedSize MB. MBR
            // gets an active NTFS "System Reserved" partition of systemReservedSize MB on B.
            if (isGptStyle)
			{
                script.Append("convert gpt\n\n");
				script.Append("create partition efi size=100\n");
				script.Append("format quick fs=fat32 label=\"System\"\n");
				script.Append("assign letter=\"B\"\n\n");
				// An MSR partition holds no volume, so it is not formatted.
				script.AppendFormat("create partition msr size={0}\n\n", systemReservedSize);
			}
			else
			{
				script.AppendFormat("create partition primary size={0}\n", systemReservedSize);
				script.Append("format quick fs=ntfs label=\"System Reserved\"\n");
				script.Append("active\n");
				script.Append("assign letter=\"B\"\n\n");
			}

            // A set bit in freeDrives means the letter is free.
            // Each letter assigned below clears its bit, so two volumes never get the same letter.
            uint freeDrives = GetLogicalDrives();
            freeDrives ^= 0x3ffffff;

            for (int j = 0; j < snapshotVolumes.Count; j++)
			{
                Volume volume = snapshotVolumes[j];

                // The last partition has no size, so it fills the remaining space. Others are
                // sized in MiB, for example 53687091200 bytes >> 20 = 51200.
                if (j == snapshotVolumes.Count - 1)
                    script.Append("create partition primary\n");
                else
                    script.AppendFormat("create partition primary size={0}\n", volume.VolumeSize >> 20);

                if (String.IsNullOrEmpty(volume.Name))
                    script.Append("format quick fs=ntfs\n");
                else
                    script.AppendFormat("format quick fs=ntfs label=\"{0}\"\n", SanitizeLabel(volume.Name));

                // A volume without a mount point is still created and formatted but gets no letter
                // and no mapping entry.
                string oldMountPoint = volume.MountPoint;
                if (String.IsNullOrEmpty(oldMountPoint))
                    continue;

                char oldLetter = oldMountPoint[0];
                uint bitmask = 1U << (oldLetter - 'A');
                // The original letter is kept if it is free. Otherwise the scan moves upward to
                // the next free letter.
                if ((bitmask & freeDrives) == 0)
                {
                    for (oldLetter++; oldLetter <= 'Z'; oldLetter++)
                    {
                        bitmask = 1U << (oldLetter - 'A');
                        if ((bitmask & freeDrives) != 0)
                            break;
                    }
                }

                // If the scan passed 'Z', no letter is assigned and nothing is recorded in
                // volumeMapping.
                if (oldLetter <= 'Z')
                {
                    // The key is the old root, such as "D:\", and the value is the new root, such
                    // as "E:\".
                    oldMountPoint = oldMountPoint.Substring(0, 3);
                    volumeMapping[oldMountPoint] = string.Format(@"{0}:\", oldLetter);

                    script.AppendFormat("assign letter=\"{0}\"\n\n", oldLetter);
                    freeDrives &= ~(bitmask);
                }
            }
			
			script.Append("exit\n");

			File.AppendAllText(fileName, script.ToString());

			string arguments = string.Format("/s \"{0}\"", fileName);
			ProcessStartInfo startInfo = new ProcessStartInfo("diskpart.exe", arguments);
			startInfo.CreateNoWindow = true;
			startInfo.WindowStyle = ProcessWindowStyle.Hidden;
			using (Process process = Process.Start(startInfo))
			{
				process.WaitForExit();
				File.Delete(fileName);
				return process.ExitCode;
			}
		}

		/// <summary>
		/// Single-disk layout that numbers letters upward from startLetter instead of keeping the
		/// original ones. MBR keeps a System Reserved partition, and any other style is converted
		/// to GPT. The return codes match the list overload.
		/// </summary>
		public static int PrepareDisk(Disk snapshotDisk, BasicDisk systemDisk, Dictionary<string, string> volumeMapping, int systemReservedSize, char startLetter)
		{
			int diskResult = DoesPhysicalDiskExist(systemDisk.DiskNumber, snapshotDisk.DiskSize);
			if (diskResult != 0)
				return diskResult;

			CleanDisk(systemDisk.DiskNumber);

			string fileName = null;
			try
			{
				fileName = Path.GetTempFileName();
			}
			catch (Exception)
			{
				return -999;
			}

			StringBuilder script = new StringBuilder();
			script.AppendFormat("select disk {0}\n", systemDisk.DiskNumber);
			script.Append("clean\n\n");

			if (snapshotDisk.PartitionStyle == (uint)Disk.PARTITION_STYLES.MBR)
			{
				script.AppendFormat("create partition primary size={0}\n", systemReservedSize);
				script.Append("format quick fs=ntfs label=\"System Reserved\"\n");
				script.Append("active\n");
				script.Append("assign letter=\"B\"\n\n");
			}
			else
			{
				script.Append("convert gpt\n\n");
				script.Append("create partition efi size=100\n");
				script.Append("format quick fs=fat32 label=\"System\"\n");
				script.Append("assign letter=\"B\"\n\n");
				// An MSR partition holds no volume, so it is not formatted.
				script.AppendFormat("create partition msr size={0}\n\n", systemReservedSize);
			}
            // Letters only exist once diskpart runs, so the system query never sees them. Passing
            // the previous letter back in is what keeps them distinct. For example, from 'C' with
            // D and E free, the volumes get D, then E.
            char letter = startLetter;

            // The loop stops before the last volume, which is added after it without a size so it
            // takes the remaining space.
            for (int j = 0; j < snapshotDisk.Volumes.Count - 1; j++)
			{
				Volume volume = snapshotDisk.Volumes[j];

				script.AppendFormat("create partition primary size={0}\n", volume.VolumeSize >> 20);

				if (String.IsNullOrEmpty(volume.Name))
					script.Append("format quick fs=ntfs\n");
				else
					script.AppendFormat("format quick fs=ntfs label=\"{0}\"\n", SanitizeLabel(volume.Name));

                letter = GetNextFreeDriveLetter(letter);
                string oldMountPoint = volume.MountPoint;
                // A letter is assigned even when the mount point is empty; only the mapping entry
                // is skipped.
                if (oldMountPoint != "")
                {
                    oldMountPoint = oldMountPoint.Substring(0, 3);
                    volumeMapping[oldMountPoint] = string.Format(@"{0}:\", letter);
                }
				script.AppendFormat("assign letter=\"{0}\"\n\n", letter);
			}

			// Volumes must hold at least one entry, because index Count - 1 is read here.
			Volume lastVolume = snapshotDisk.Volumes[snapshotDisk.Volumes.Count - 1];
			script.Append("create partition primary\n");

			if (String.IsNullOrEmpty(lastVolume.Name))
				script.Append("format quick fs=ntfs\n");
			else
				script.AppendFormat("format quick fs=ntfs label=\"{0}\"\n", SanitizeLabel(lastVolume.Name));

            letter = GetNextFreeDriveLetter(letter);
            string lastMountPoint = lastVolume.MountPoint;
            if (lastMountPoint != "")
            {
                lastMountPoint = lastMountPoint.Substring(0, 3);
                volumeMapping[lastMountPoint] = string.Format(@"{0}:\", letter);
            }
            script.AppendFormat("assign letter=\"{0}\"\n\n", letter);
			
			script.Append("exit\n");

			File.AppendAllText(fileName, script.ToString());

			string arguments = string.Format("/s \"{0}\"", fileName);
			ProcessStartInfo startInfo = new ProcessStartInfo("diskpart.exe", arguments);
			startInfo.CreateNoWindow = true;
			startInfo.WindowStyle = ProcessWindowStyle.Hidden;
			using (Process process = Process.Start(startInfo))
			{
				process.WaitForExit();
				File.Delete(fileName);
				return process.ExitCode;
			}
		}
	}
}
