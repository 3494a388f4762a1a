using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Api = Telmetra.Data.Api;

namespace Telmetra.Data
{
    /// <summary>
    /// What a restore was started with, saved as plain "name = value" lines.
    /// </summary>
    public class RestoreConfig
    {
        public Api.Machine Machine;
        public Dictionary<string, string> VolumeMapping;
        public string SnapshotDbPath;
        public string RecoveryDbPath;
        public List<Disk> SnapshotDisks;
        public List<BasicDisk> SystemDisks;

        public void Save(string path)
        {
            StringBuilder text = new StringBuilder();
            // Machine, VolumeMapping, SnapshotDisks and SystemDisks must all be set, or Save
            // throws NullReferenceException.
            text.AppendFormat("Machine = {0} (OS {1}.{2})\n", Machine.ID_MAC, Machine.OSMajor, Machine.OSMinor);
            text.AppendFormat("SnapshotDbPath = {0}\n", SnapshotDbPath);
            text.AppendFormat("RecoveryDbPath = {0}\n", RecoveryDbPath);
            foreach (KeyValuePair<string, string> mapping in VolumeMapping)
                text.AppendFormat("VolumeMapping = {0} -> {1}\n", mapping.Key, mapping.Value);
            foreach (Disk disk in SnapshotDisks)
            {
                text.AppendFormat("SnapshotDisk = {0} bytes, style {1}\n", disk.DiskSize, disk.PartitionStyle);
                foreach (Volume volume in disk.Volumes)
                    text.AppendFormat("SnapshotVolume = {0} \"{1}\" {2} bytes\n", volume.MountPoint, volume.Name, volume.VolumeSize);
            }
            foreach (BasicDisk disk in SystemDisks)
                text.AppendFormat("SystemDisk = {0} {1} {2} {3}\n", disk.DiskNumber, disk.Make, disk.Model, disk.FormatedSize);
            // Overwrites any existing file. Lines end in "\n" on every platform.
            File.WriteAllText(path, text.ToString());
        }
    }
}
