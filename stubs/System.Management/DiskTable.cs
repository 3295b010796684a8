// Stand-in for Windows WMI under Mono: the Win32_PerfRawData_PerfDisk_PhysicalDisk class, read from
// /proc/diskstats. One row per whole disk (a block device with a device behind it in /sys/block,
// so partitions, loop, RAM and zram devices are left out), named as Windows names its disks: the
// disk number, a space, then its name ("0 vda"), plus the "_Total" row. DiskReadBytesPersec and
// DiskWriteBytesPersec are raw counters, the bytes read and written since boot (sectors of 512
// bytes), and Timestamp_Sys100NS the moment of the read in 100 ns units, as in any raw class.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Management
{
    static class DiskTable
    {
        internal static readonly HashSet<string> Properties = new HashSet<string>(
            new[] { "Name", "DiskReadBytesPersec", "DiskWriteBytesPersec", "Timestamp_Sys100NS" }, StringComparer.OrdinalIgnoreCase);

        internal static IEnumerable<Dictionary<string, object>> Read()
        {
            ulong stamp = (ulong)DateTime.UtcNow.ToFileTimeUtc();
            var disks = new List<Dictionary<string, object>>();
            // Fields: major, minor, name, reads, merged, sectors read, ms, writes, merged, sectors written, ...
            foreach (string line in File.ReadAllLines("/proc/diskstats"))
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 10 || !Directory.Exists(Path.Combine("/sys/block", fields[2], "device"))) continue;
                disks.Add(Row(disks.Count.ToString(CultureInfo.InvariantCulture) + " " + fields[2],
                    ulong.Parse(fields[5], CultureInfo.InvariantCulture) * 512, ulong.Parse(fields[9], CultureInfo.InvariantCulture) * 512, stamp));
            }
            disks.Add(Row("_Total", disks.Aggregate(0UL, (sum, d) => sum + (ulong)d["DiskReadBytesPersec"]),
                disks.Aggregate(0UL, (sum, d) => sum + (ulong)d["DiskWriteBytesPersec"]), stamp));
            return disks;
        }

        static Dictionary<string, object> Row(string name, ulong read, ulong written, ulong stamp)
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {
                { "Name", name }, { "DiskReadBytesPersec", read }, { "DiskWriteBytesPersec", written }, { "Timestamp_Sys100NS", stamp } };
        }
    }
}
