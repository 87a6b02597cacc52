// Stand-in for WMI's System.Management on Linux, where Mono's throws NotImplementedException.
// Only the members that HDDApplicationContext calls: Win32_PerfFormattedData_PerfDisk_PhysicalDisk
// gives its "_Total" instance, whose DiskBytesPersec is read from /proc/diskstats.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private const int sectorBytes = 512;

        private readonly string className;
        private readonly Stopwatch sinceLastCall = new Stopwatch();
        private ulong lastSectors;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            ManagementObjectCollection instances = new ManagementObjectCollection();
            if (className != "Win32_PerfFormattedData_PerfDisk_PhysicalDisk")
                return instances;

            // Bytes read plus written per second on the whole disks since the previous call; the
            // first call has nothing to compare with and gives 0.
            ulong sectors = readSectors();
            ulong bytesPerSec = 0;
            if (sinceLastCall.IsRunning && sinceLastCall.Elapsed.TotalSeconds > 0)
                bytesPerSec = (ulong)((sectors - lastSectors) * sectorBytes / sinceLastCall.Elapsed.TotalSeconds);
            lastSectors = sectors;
            sinceLastCall.Restart();

            ManagementObject total = new ManagementObject();
            total.properties["Name"] = "_Total";
            total.properties["DiskBytesPersec"] = bytesPerSec;
            instances.objects.Add(total);
            return instances;
        }

        private static ulong readSectors()
        {
            // Fields: major, minor, name, reads, merged, sectors read, ms, writes, merged,
            // sectors written, ... Partitions, loop and RAM devices have no /sys/block/NAME/device.
            ulong sectors = 0;
            foreach (string line in File.ReadAllLines("/proc/diskstats"))
            {
                string[] fields = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (Directory.Exists("/sys/block/" + fields[2] + "/device"))
                    sectors += ulong.Parse(fields[5]) + ulong.Parse(fields[9]);
            }
            return sectors;
        }

        public void Dispose()
        {
        }
    }

    // The stand-in's instances hold no handles, so there is nothing for Dispose to release.
    public class ManagementObjectCollection : IDisposable
    {
        internal readonly List<ManagementObject> objects = new List<ManagementObject>();

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        // WMI matches property names without regard to case.
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }

        public void Dispose()
        {
        }
    }
}
