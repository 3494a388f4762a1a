using System;
using System.Collections.Generic;

namespace Telmetra.Data
{
    public class Disk
    {
        public enum PARTITION_STYLES : uint
        {
            MBR = 1,
            GPT = 2
        }

        public Int64 DiskSize;
        /// <summary>
        /// Holds a PARTITION_STYLES value stored as uint.
        /// </summary>
        public uint PartitionStyle;
        public List<Volume> Volumes = new List<Volume>();
    }

    public class BasicDisk
    {
        public int DiskNumber;
        public string Make;
        public string Model;
        /// <summary>
        /// Display text, such as the output of Formaters.FormatSize.
        /// </summary>
        public string FormatedSize;
    }

    public class Volume
    {
        public string Name;
        /// <summary>
        /// The volume root, such as "C:\".
        /// </summary>
        public string MountPoint;
        /// <summary>
        /// Size in bytes.
        /// </summary>
        public Int64 VolumeSize;
    }
}
