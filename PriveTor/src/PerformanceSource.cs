using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Samples this computer for the local performance charts and the fleet vitals. Each Read gives
/// one frame whose keys start with a resource Id: "cpu.total" and "cpu.&lt;group&gt;,&lt;n&gt;" (%),
/// "mem.used/total/free/commit/cache" (GiB), "disk:&lt;disk&gt;.read/.write" (MiB/s),
/// "net:&lt;interface&gt;.rx/.tx" (Mb/s), and for each GPU "&lt;id&gt;.busy", one key per engine type such as
/// "&lt;id&gt;.3d" (%), and "&lt;id&gt;.ded/.shr" (GiB).
/// Processors and GPU engines come from the Windows performance counters, disks from their raw
/// counters in WMI, memory from GlobalMemoryStatusEx, networks from the interface statistics and
/// the GPU list from DXGI. A set the system does not offer simply leaves its keys out.
/// </summary>
internal sealed class PerformanceSource : IDisposable
{
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("dxgi.dll")] static extern int CreateDXGIFactory1([In] ref Guid riid, out IntPtr factory);

    [StructLayout(LayoutKind.Sequential)]
    struct MemoryStatus { public uint Length, Load; public ulong PhysicalTotal, PhysicalAvailable, PageTotal, PageAvailable, VirtualTotal, VirtualAvailable, Extended; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct AdapterDescription
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId, DeviceId, SubSysId, Revision;
        public UIntPtr DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int EnumAdapters1(IntPtr factory, uint index, out IntPtr adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int GetDesc1(IntPtr adapter, out AdapterDescription description);

    const double GiB = 1073741824.0, MiB = 1048576.0;
    // GPU Engine instances read "pid_1234_luid_0x00000000_0x0000C8E5_phys_0_eng_3_engtype_VideoDecode",
    // GPU Adapter Memory instances "luid_0x00000000_0x0000C8E5_phys_0".
    static readonly Regex GpuInstance = new Regex(@"luid_(0x[0-9a-f]{8}_0x[0-9a-f]{8})_phys_[0-9]+(?:_eng_([0-9]+)_engtype_(.+))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Processor, memory, GPUs, disks and networks, in that order, as found when the source was
    /// created.
    /// </summary>
    internal readonly List<PerformanceResource> Resources = new List<PerformanceResource>();
    internal IEnumerable<PerformanceResource> Adapters { get { return Resources.Where(r => r.Kind == "gpu"); } }
    /// <summary>
    /// Physical cores of all processors, or 0 when the system does not say.
    /// </summary>
    internal readonly int Cores;

    readonly Dictionary<string, PerformanceResource> gpus = new Dictionary<string, PerformanceResource>();
    readonly CounterSet processors, engines, dedicated, shared;
    readonly PerformanceCounter cache;
    readonly NetworkInterface[] networks;
    readonly Dictionary<string, long[]> networkBytes = new Dictionary<string, long[]>();
    Dictionary<string, ulong[]> diskBytes;
    readonly Stopwatch clock = Stopwatch.StartNew();
    double networkTime, lastRead = -1;

    public PerformanceSource()
    {
        // Processor Information names processors "group,number"; where only the older Processor set
        // exists (Mono has no processor groups) the numbers are taken as group 0.
        processors = new CounterSet(PerformanceCounterCategory.Exists("Processor Information") ? "Processor Information" : "Processor", "% Processor Time");
        string name = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string
            ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";
        Resources.Add(new PerformanceResource { Id = "cpu", Kind = "cpu", Title = "CPU", Model = name.Trim(), Name = name.Trim() });
        var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
        string size = GlobalMemoryStatusEx(ref memory) ? String.Format(CultureInfo.InvariantCulture, "共 {0:0.0} GiB", memory.PhysicalTotal / GiB) : "";
        Resources.Add(new PerformanceResource { Id = "mem", Kind = "mem", Title = "内存", Model = size, Name = "内存" });
        if (PerformanceCounterCategory.Exists("Memory")) cache = new PerformanceCounter("Memory", "Cache Bytes", true);
        foreach (var adapter in ReadAdapters())
        {
            gpus[adapter.Id.Substring("gpu:luid_".Length)] = adapter;
            Resources.Add(adapter);
        }
        engines = new CounterSet("GPU Engine", "Utilization Percentage");
        dedicated = new CounterSet("GPU Adapter Memory", "Dedicated Usage");
        shared = new CounterSet("GPU Adapter Memory", "Shared Usage");
        diskBytes = ReadDisks();
        // PhysicalDisk instances read "0 C:" or "1 D: E:": the disk number, then its volumes.
        foreach (string disk in diskBytes.Keys.OrderBy(d => d, StringComparer.Ordinal))
        {
            int space = disk.IndexOf(' ');
            Resources.Add(new PerformanceResource { Id = "disk:" + disk, Kind = "disk", Title = "磁盘 " + (space < 0 ? disk : disk.Substring(0, space)), Model = space < 0 ? "" : disk.Substring(space + 1), Name = disk });
        }
        networks = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel).ToArray();
        foreach (var network in networks)
            Resources.Add(new PerformanceResource { Id = "net:" + network.Id, Kind = "net", Title = network.Name, Model = network.Description, Name = network.Name });
        Cores = CountCores();
    }

    /// <summary>
    /// Takes one frame. Rates are averaged since the previous Read; when there was none, or it lies
    /// more than window seconds back, the counters are primed first and the rates cover the next
    /// second instead, the shortest interval the counters are meant to be read at; a Read sooner
    /// than a second after the previous one waits out the rest of that second. A caller that reads
    /// every few seconds passes a window somewhat longer than its own interval.
    /// </summary>
    internal PerformanceFrame Read(double window)
    {
        double since = clock.Elapsed.TotalSeconds - lastRead;
        if (lastRead < 0 || since > window)
        {
            Sample();
            Thread.Sleep(1000);
        }
        else if (since < 1) Thread.Sleep(TimeSpan.FromSeconds(1 - since));
        var values = Sample();
        lastRead = clock.Elapsed.TotalSeconds;
        return new PerformanceFrame { Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Values = values };
    }

    Dictionary<string, double> Sample()
    {
        var values = new Dictionary<string, double>();
        foreach (var cpu in processors.Next())
        {
            // Group totals such as "0,_Total" are not processors of their own.
            if (cpu.Key == "_Total") values["cpu.total"] = Percent(cpu.Value);
            else if (!cpu.Key.Contains("_Total")) values["cpu." + (cpu.Key.Contains(",") ? cpu.Key : "0," + cpu.Key)] = Percent(cpu.Value);
        }
        var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
        if (GlobalMemoryStatusEx(ref memory))
        {
            values["mem.total"] = memory.PhysicalTotal / GiB;
            values["mem.free"] = memory.PhysicalAvailable / GiB;
            values["mem.used"] = (memory.PhysicalTotal - memory.PhysicalAvailable) / GiB;
            // The commit limit less what is still available to commit is the commit charge.
            values["mem.commit"] = (memory.PageTotal - memory.PageAvailable) / GiB;
        }
        if (cache != null) values["mem.cache"] = cache.NextSample().RawValue / GiB;
        ReadGpus(values);
        var disks = ReadDisks();
        foreach (var disk in disks)
        {
            // Bytes since the previous sample over the time between the two stamps; a counter that
            // went back counts as no transfer, and a disk new since then has no rate yet.
            ulong[] before;
            if (!diskBytes.TryGetValue(disk.Key, out before) || disk.Value[2] <= before[2]) continue;
            double seconds = (disk.Value[2] - before[2]) / 10000000.0;
            values["disk:" + disk.Key + ".read"] = (disk.Value[0] >= before[0] ? disk.Value[0] - before[0] : 0) / MiB / seconds;
            values["disk:" + disk.Key + ".write"] = (disk.Value[1] >= before[1] ? disk.Value[1] - before[1] : 0) / MiB / seconds;
        }
        diskBytes = disks;
        ReadNetworks(values);
        return values;
    }

    void ReadGpus(Dictionary<string, double> values)
    {
        if (gpus.Count == 0) return;
        // An adapter whose engines have no process on them is idle rather than unread.
        foreach (var gpu in gpus.Values) values[gpu.Id + ".busy"] = 0;
        // Processes on the same engine add up; engines of one type (two Copy engines, say) report
        // the busiest, and the adapter as a whole its busiest engine, as Task Manager shows them.
        var load = new Dictionary<Tuple<PerformanceResource, string, string>, double>();
        foreach (var item in engines.Next())
        {
            Match match = GpuInstance.Match(item.Key);
            PerformanceResource gpu;
            if (!match.Success || !match.Groups[2].Success || !gpus.TryGetValue(match.Groups[1].Value.ToLowerInvariant(), out gpu)) continue;
            // Engine types become keys in lower case with spaces, e.g. "Compute_0" gives ".compute 0".
            var engine = Tuple.Create(gpu, match.Groups[3].Value.Replace('_', ' ').ToLowerInvariant(), match.Groups[2].Value);
            double sum;
            load[engine] = (load.TryGetValue(engine, out sum) ? sum : 0) + Math.Max(0, item.Value);
        }
        foreach (var engine in load)
        {
            string key = engine.Key.Item1.Id + "." + engine.Key.Item2, whole = engine.Key.Item1.Id + ".busy";
            double busy = Percent(engine.Value), before;
            values[key] = values.TryGetValue(key, out before) ? Math.Max(before, busy) : busy;
            values[whole] = Math.Max(values[whole], busy);
        }
        foreach (var pair in new[] { new { Set = dedicated, Suffix = ".ded" }, new { Set = shared, Suffix = ".shr" } })
            foreach (var item in pair.Set.Next())
            {
                Match match = GpuInstance.Match(item.Key);
                PerformanceResource gpu;
                if (!match.Success || !gpus.TryGetValue(match.Groups[1].Value.ToLowerInvariant(), out gpu)) continue;
                double sum;
                values[gpu.Id + pair.Suffix] = (values.TryGetValue(gpu.Id + pair.Suffix, out sum) ? sum : 0) + item.Value / GiB;
            }
    }

    void ReadNetworks(Dictionary<string, double> values)
    {
        double now = clock.Elapsed.TotalSeconds, seconds = now - networkTime;
        foreach (var network in networks)
        {
            long[] bytes, before;
            try
            {
                var statistics = network.GetIPv4Statistics();
                bytes = new[] { statistics.BytesReceived, statistics.BytesSent };
            }
            catch (NetworkInformationException) { continue; }
            // Bytes become megabits per second; a counter that went back (the adapter was reset)
            // counts as no traffic.
            if (networkBytes.TryGetValue(network.Id, out before) && seconds > 0)
            {
                values["net:" + network.Id + ".rx"] = Math.Max(0, bytes[0] - before[0]) * 8 / 1000000.0 / seconds;
                values["net:" + network.Id + ".tx"] = Math.Max(0, bytes[1] - before[1]) * 8 / 1000000.0 / seconds;
            }
            networkBytes[network.Id] = bytes;
        }
        networkTime = now;
    }

    static double Percent(double value) { return Math.Max(0, Math.Min(100, value)); }

    static T Method<T>(IntPtr instance, int slot) where T : class
    {
        return (T)(object)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), slot * IntPtr.Size), typeof(T));
    }

    /// <summary>
    /// The hardware adapters DXGI lists, numbered in its order; software renderers are left out.
    /// Ids carry the adapter LUID the GPU counters name their instances by.
    /// </summary>
    static List<PerformanceResource> ReadAdapters()
    {
        var list = new List<PerformanceResource>();
        var factoryId = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        IntPtr factory;
        try
        {
            if (CreateDXGIFactory1(ref factoryId, out factory) != 0) return list;
        }
        catch (DllNotFoundException) { return list; }
        catch (EntryPointNotFoundException) { return list; }
        try
        {
            // IDXGIFactory1::EnumAdapters1 is vtable slot 12 and IDXGIAdapter1::GetDesc1 slot 10;
            // EnumAdapters1 fails with DXGI_ERROR_NOT_FOUND past the last adapter.
            var enumerate = Method<EnumAdapters1>(factory, 12);
            IntPtr adapter;
            for (uint i = 0; enumerate(factory, i, out adapter) == 0; i++)
            {
                try
                {
                    AdapterDescription description;
                    // Flag 2 is DXGI_ADAPTER_FLAG_SOFTWARE (the Microsoft Basic Render Driver).
                    if (Method<GetDesc1>(adapter, 10)(adapter, out description) != 0 || (description.Flags & 2) != 0) continue;
                    string luid = String.Format(CultureInfo.InvariantCulture, "0x{0:x8}_0x{1:x8}", description.LuidHigh, description.LuidLow);
                    list.Add(new PerformanceResource {
                        Id = "gpu:luid_" + luid, Kind = "gpu", Title = "GPU " + list.Count, Model = description.Description, Name = description.Description,
                        Dedicated = (ulong)description.DedicatedVideoMemory / GiB, Shared = (ulong)description.SharedSystemMemory / GiB
                    });
                }
                finally { Marshal.Release(adapter); }
            }
        }
        finally { Marshal.Release(factory); }
        return list;
    }

    /// <summary>
    /// Bytes read and written so far and the 100 ns time stamp of each physical disk, from the raw
    /// PhysicalDisk counters; empty when they cannot be read.
    /// </summary>
    static Dictionary<string, ulong[]> ReadDisks()
    {
        var disks = new Dictionary<string, ulong[]>();
        try
        {
            var options = new EnumerationOptions { Rewindable = false, Timeout = TimeSpan.FromSeconds(1) };
            using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT Name, DiskReadBytesPersec, DiskWriteBytesPersec, Timestamp_Sys100NS FROM Win32_PerfRawData_PerfDisk_PhysicalDisk", options))
            using (var items = searcher.Get()) foreach (ManagementObject item in items) using (item)
            {
                var name = item["Name"] as string;
                if (name == null || name == "_Total") continue;
                disks[name] = new[] { Convert.ToUInt64(item["DiskReadBytesPersec"], CultureInfo.InvariantCulture), Convert.ToUInt64(item["DiskWriteBytesPersec"], CultureInfo.InvariantCulture), Convert.ToUInt64(item["Timestamp_Sys100NS"], CultureInfo.InvariantCulture) };
            }
        }
        catch (ManagementException) { disks.Clear(); }
        catch (COMException) { disks.Clear(); }
        catch (UnauthorizedAccessException) { disks.Clear(); }
        return disks;
    }

    static int CountCores()
    {
        int cores = 0;
        try
        {
            var options = new EnumerationOptions { Rewindable = false, Timeout = TimeSpan.FromSeconds(1) };
            using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT NumberOfCores FROM Win32_Processor", options))
            using (var items = searcher.Get()) foreach (ManagementObject item in items) using (item)
                cores += Convert.ToInt32(item["NumberOfCores"] ?? 0, CultureInfo.InvariantCulture);
        }
        catch (ManagementException) { return 0; }
        catch (COMException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
        return cores;
    }

    public void Dispose()
    {
        foreach (var set in new[] { processors, engines, dedicated, shared }) set.Dispose();
        if (cache != null) cache.Dispose();
    }

    /// <summary>
    /// One counter of every instance of a performance counter set, turned into per-instance
    /// values between successive calls. A set the system lacks has no instances.
    /// </summary>
    sealed class CounterSet : IDisposable
    {
        readonly PerformanceCounterCategory category;
        readonly string counter;
        readonly Dictionary<string, PerformanceCounter> counters = new Dictionary<string, PerformanceCounter>();
        Dictionary<string, CounterSample> previous = new Dictionary<string, CounterSample>();
        bool oneByOne;

        internal CounterSet(string category, string counter)
        {
            if (PerformanceCounterCategory.Exists(category)) this.category = new PerformanceCounterCategory(category);
            this.counter = counter;
        }

        /// <summary>
        /// An instance seen for the first time has no earlier sample and so no value yet.
        /// </summary>
        internal Dictionary<string, double> Next()
        {
            var values = new Dictionary<string, double>();
            if (category == null) return values;
            var current = Sample();
            foreach (var item in current)
            {
                CounterSample before;
                if (previous.TryGetValue(item.Key, out before)) values[item.Key] = CounterSample.Calculate(before, item.Value);
            }
            previous = current;
            return values;
        }

        Dictionary<string, CounterSample> Sample()
        {
            var samples = new Dictionary<string, CounterSample>();
            if (!oneByOne)
            {
                try
                {
                    // One snapshot of all instances, so a set with an instance per process, such
                    // as GPU Engine, costs a single read.
                    var instances = category.ReadCategory()[counter];
                    if (instances != null) foreach (InstanceData item in instances.Values) samples[item.InstanceName] = item.Sample;
                    return samples;
                }
                catch (NotImplementedException)
                {
                    // Mono reads counters only one by one.
                    oneByOne = true;
                }
            }
            var names = new HashSet<string>(category.GetInstanceNames());
            foreach (string gone in counters.Keys.Where(name => !names.Contains(name)).ToArray()) { counters[gone].Dispose(); counters.Remove(gone); }
            foreach (string name in names)
            {
                PerformanceCounter item;
                if (!counters.TryGetValue(name, out item)) counters[name] = item = new PerformanceCounter(category.CategoryName, counter, name, true);
                samples[name] = item.NextSample();
            }
            return samples;
        }

        public void Dispose()
        {
            foreach (var item in counters.Values) item.Dispose();
            counters.Clear();
        }
    }
}
