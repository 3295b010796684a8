/*
 * Collects machine performance readings and turns a saved fleet status file into a list of
 * machines for display. On the reporting side, Serve answers each "sample" line on standard input
 * with one JSON line of FleetVitals, which Collect builds from a PerformanceSource frame. On the
 * reading side, FleetPerformanceSnapshot.Read loads a Wire record through JobFiles.Read, decides
 * from its age whether it is live or historical, and builds one FleetMachine per valid station,
 * with an optional local machine placed first. Incoming numbers pass through Bounded or Clean and
 * incoming text through Text, so out-of-range values become null and strings are trimmed and
 * capped.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// used_gib and total_gib are in GiB, which is why ReadVitals divides the legacy MiB values by
/// 1024.
/// </summary>
sealed class FleetGpu { public string key { get; set; } public string name { get; set; } public double? percent { get; set; } public double? used_gib { get; set; } public double? total_gib { get; set; } }
/// <summary>
/// The lowercase property names are the JSON field names JavaScriptSerializer writes and reads, and
/// each reading is nullable so an absent counter stays null instead of becoming zero.
/// </summary>
sealed class FleetVitals
{
    public double? cpu { get; set; }
    public double? ram_used { get; set; }
    public double? ram_total { get; set; }
    public double? disk_read { get; set; }
    public double? disk_write { get; set; }
    public double? net_rx { get; set; }
    public double? net_tx { get; set; }
    public FleetGpu[] adapters { get; set; }

    /// <summary>
    /// Adds every frame value whose key has this prefix and suffix, so "disk:0.read" = 2.5 and
    /// "disk:1.read" = 1.25 give 3.75, rounded to three decimals. With no matching key it returns
    /// null, not 0.
    /// </summary>
    static double? Sum(PerformanceFrame frame, string prefix, string suffix)
    {
        var values = frame.Values.Where(p => p.Key.StartsWith(prefix, System.StringComparison.Ordinal) && p.Key.EndsWith(suffix, System.StringComparison.Ordinal)).ToArray();
        return values.Length > 0 ? System.Math.Round(values.Sum(p => p.Value), 3) : (double?)null;
    }

    /// <summary>
    /// An adapter is kept only if the frame has a ".ded" or ".busy" value for it, at most eight in
    /// source order. total_gib comes from the adapter's Dedicated property, not from the frame.
    /// </summary>
    internal static FleetVitals Collect(PerformanceSource source)
    {
        var frame = source.Read(16.0);
        return new FleetVitals {
            cpu = frame.Get("cpu.total"), ram_used = frame.Get("mem.used"), ram_total = frame.Get("mem.total"),
            disk_read = Sum(frame, "disk:", ".read"), disk_write = Sum(frame, "disk:", ".write"), net_rx = Sum(frame, "net:", ".rx"), net_tx = Sum(frame, "net:", ".tx"),
            adapters = source.Adapters.Where(a => frame.Get(a.Id + ".ded") != null || frame.Get(a.Id + ".busy") != null).Take(8).Select(a => new FleetGpu { key = a.Id, name = a.Name, percent = frame.Get(a.Id + ".busy"), used_gib = frame.Get(a.Id + ".ded"), total_gib = a.Dedicated }).ToArray()
        };
    }

    /// <summary>
    /// Loops until input ends or a line other than "sample" arrives, writing one JSON line per
    /// request. AutoFlush makes each line readable at once, and UTF8Encoding(false) writes no byte
    /// order mark.
    /// </summary>
    internal static int Serve()
    {
        var json = new JavaScriptSerializer();
        var utf8 = new UTF8Encoding(false);
        using (var input = new StreamReader(System.Console.OpenStandardInput(), utf8))
        using (var output = new StreamWriter(System.Console.OpenStandardOutput(), utf8) { AutoFlush = true })
        using (var source = new PerformanceSource())
        {
            while (input.ReadLine() == "sample") output.WriteLine(json.Serialize(Collect(source)));
        }
        return 0;
    }
}
/// <summary>
/// Title starts equal to Name and may gain an id suffix in Read. SampleTime is Unix milliseconds,
/// or 0 when the station's timestamp was rejected.
/// </summary>
sealed class FleetMachine { internal string Id, Name, Title, Role, State, Assignment; internal bool SelectableByDefault; internal long SampleTime; internal FleetVitals Vitals; }
sealed class FleetPerformanceSnapshot
{
    public sealed class LegacyGpu { public int? index { get; set; } public string name { get; set; } public double? percent { get; set; } public double? free_mib { get; set; } public double? total_mib { get; set; } }
    public sealed class Peer { public string id { get; set; } public string computer { get; set; } public string role { get; set; } public bool? online { get; set; } public int? heartbeat_age { get; set; } public double? received_at { get; set; } public LegacyGpu[] gpus { get; set; } public FleetVitals vitals { get; set; } public DispatchSnapshot.Work active { get; set; } }
    /// <summary>
    /// JSON shape of the saved status file. updated, received_at and local_sampled_at are Unix
    /// seconds held as doubles.
    /// </summary>
    public sealed class Wire { public double? updated { get; set; } public string group { get; set; } public string state { get; set; } public string role { get; set; } public string local_computer { get; set; } public LegacyGpu[] local_gpu { get; set; } public FleetVitals local_vitals { get; set; } public double? local_sampled_at { get; set; } public DispatchSnapshot.Work local_work { get; set; } public Peer[] stations { get; set; } }

    internal string Scope, Stamp;
    internal long Time;
    internal bool Historical;
    internal readonly List<FleetMachine> Machines = new List<FleetMachine>();

    /// <summary>
    /// True only for a non-null value from 0 to max inclusive, so negatives, NaN and anything above
    /// max fail.
    /// </summary>
    static bool Bounded(double? n, double max) { return n != null && n.Value >= 0 && n.Value <= max && !double.IsNaN(n.Value); }
    static double? Clean(double? n, double max) { return Bounded(n, max) ? n : null; }
    /// <summary>
    /// Returns "" for null or whitespace. Otherwise it trims, drops control characters and keeps
    /// the first max characters, so "  GPU\t0 " gives "GPU0".
    /// </summary>
    static string Text(string value, int max) { return string.IsNullOrWhiteSpace(value) ? "" : new string(value.Trim().Where(c => !char.IsControl(c)).Take(max).ToArray()); }

    /// <summary>
    /// Validates a station's adapter list and its legacy GPU list, then merges the two by adapter
    /// name.
    /// </summary>
    static FleetVitals ReadVitals(FleetVitals raw, FleetPerformanceSnapshot.LegacyGpu[] legacy)
    {
        raw = raw ?? new FleetVitals();
        var gpus = new List<FleetGpu>();
        foreach (var a in (raw.adapters ?? new FleetGpu[0]).Where(x => x != null).Take(8))
        {
            var key = Text(a.key, 80); var name = Text(a.name, 96);
            // Entries without a key or name are skipped, and for a repeated key the first entry
            // wins.
            if (key.Length == 0 || name.Length == 0 || gpus.Any(x => x.key == key)) continue;
            gpus.Add(new FleetGpu { key = key, name = name, percent = Clean(a.percent, 100), used_gib = Clean(a.used_gib, 1048576.0), total_gib = Clean(a.total_gib, 1048576.0) });
        }
        var legacyGpus = new List<FleetGpu>();
        foreach (var g in (legacy ?? new FleetPerformanceSnapshot.LegacyGpu[0]).Where(x => x != null).Take(8))
        {
            if (g.index == null || g.index < 0 || g.index > 255 || Text(g.name, 96).Length == 0) continue;
            var key = "gpu-" + g.index;
            if (legacyGpus.Any(x => x.key == key)) continue;
            // For example, total_mib 8192 and free_mib 2048 give used 6144 MiB, stored as 6 GiB of
            // 8 GiB. If free exceeds total it becomes null, and a zero or missing total leaves
            // both memory fields null.
            double? total = Clean(g.total_mib, 1073741824.0); double? free = Clean(g.free_mib, total ?? 0); double? used = total > 0 && total != null && free != null ? total - free : null;
            legacyGpus.Add(new FleetGpu { key = key, name = Text(g.name, 96), percent = Clean(g.percent, 100), used_gib = used == null ? (double?)null : used / 1024.0, total_gib = total > 0 ? total / 1024.0 : (double?)null });
        }
        // Groups legacy GPUs by name, ignoring case. If no adapter has that name, the legacy
        // entries are appended. If legacy has more entries than the matching adapters, those
        // adapters are replaced. If there is exactly one of each, the adapter's missing percent
        // and memory are filled from legacy. Any other case leaves the adapters unchanged.
        foreach (var duplicate in legacyGpus.GroupBy(a => a.name, System.StringComparer.OrdinalIgnoreCase))
        {
            var stored = gpus.Where(a => string.Equals(a.name, duplicate.Key, System.StringComparison.OrdinalIgnoreCase)).ToArray();
            if (stored.Length == 0) { gpus.AddRange(duplicate); continue; }
            if (duplicate.Count() > stored.Length) { foreach (var old in stored) gpus.Remove(old); gpus.AddRange(duplicate); continue; }
            if (stored.Length == 1 && duplicate.Count() == 1) { var legacyGpu = duplicate.First(); stored[0].percent = stored[0].percent ?? legacyGpu.percent; if (stored[0].used_gib == null && legacyGpu.used_gib != null) { stored[0].used_gib = legacyGpu.used_gib; stored[0].total_gib = legacyGpu.total_gib; } }
        }
        // ram_used may not exceed ram_total, and when ram_total is missing only 0 passes. Disk and
        // network rates are capped at 1e9.
        double? total_ram = Clean(raw.ram_total, 1048576.0);
        return new FleetVitals { cpu = Clean(raw.cpu, 100), ram_total = total_ram, ram_used = Clean(raw.ram_used, total_ram ?? 0), disk_read = Clean(raw.disk_read, 1000000000.0), disk_write = Clean(raw.disk_write, 1000000000.0), net_rx = Clean(raw.net_rx, 1000000000.0), net_tx = Clean(raw.net_tx, 1000000000.0), adapters = gpus.ToArray() };
    }

    internal static FleetPerformanceSnapshot Read(string file, System.DateTimeOffset now)
    {
        // A missing file is not an error. It yields an empty snapshot showing the waiting stamp
        // and no machines.
        if (!File.Exists(file)) return new FleetPerformanceSnapshot { Scope = "", Stamp = "等待互联设备上报" };
        // Files over 1 MiB are rejected before any parsing.
        if (new FileInfo(file).Length > 1048576) throw new InvalidDataException("互联状态记录过大。");
        var wire = JobFiles.Read<Wire>(file);
        if (wire == null || !Bounded(wire.updated, 253402300799.0) || wire.updated < 1) throw new InvalidDataException("互联记录缺少有效的保存时间。");
        var published = System.DateTimeOffset.FromUnixTimeMilliseconds(System.Convert.ToInt64(System.Math.Round(wire.updated.Value * 1000.0)));
        var age = (now - published).TotalSeconds;
        // The snapshot is live only if state is "connected" and it was saved between 2 seconds
        // ahead of now and 12 seconds ago. A record saved 15 seconds earlier is historical even
        // when connected.
        var live = wire.state == "connected" && age >= -2 && age <= 12;
        var result = new FleetPerformanceSnapshot { Scope = wire.group ?? "", Historical = !live, Time = published.ToUnixTimeMilliseconds(), Stamp = (live ? "互联更新" : "历史互联快照") + "　" + published.ToLocalTime().ToString("yyyy.MM.dd  HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) };
        // At most 32 stations are read, and null entries and repeated ids after the first are
        // skipped.
        foreach (var p in (wire.stations ?? new Peer[0]).Where(x => x != null).Take(32))
        {
            var id = Text(p.id, 96); var computer = Text(p.computer, 64);
            if (id.Length == 0 || computer.Length == 0 || result.Machines.Any(m => m.Id == id)) continue;
            // A station is online only when online is true and heartbeat_age is absent or from 0
            // to 19.
            bool online = p.online == true && (p.heartbeat_age == null || p.heartbeat_age >= 0 && p.heartbeat_age < 20);
            result.Machines.Add(new FleetMachine { Id = id, Name = computer, Title = computer, Role = Text(p.role, 32), State = !live ? (p.online == false ? "快照中离线" : "快照读数") : (online ? "在线" : p.online == null ? "状态未上报" : "离线 · 上次读数"), SelectableByDefault = online, Assignment = FrameRange(p.active), SampleTime = SampleMillis(p.received_at, published), Vitals = ReadVitals(p.vitals, p.gpus) });
        }
        var localName = Text(wire.local_computer, 64);
        // The local machine always goes to index 0 with the fixed id "@local" and is always
        // selectable by default.
        if (localName.Length > 0) result.Machines.Insert(0, new FleetMachine { Id = "@local", Name = localName, Title = localName, Role = "本机", State = live ? "在线" : "快照读数", SelectableByDefault = true, Assignment = FrameRange(wire.local_work), SampleTime = SampleMillis(wire.local_sampled_at, published), Vitals = ReadVitals(wire.local_vitals, wire.local_gpu) });
        // Machines that share a name, ignoring case, get an id suffix on their title. The
        // exception is a selectable machine that is the only selectable one in its group, which
        // keeps its plain name.
        foreach (var group in result.Machines.GroupBy(m => m.Name, System.StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)) foreach (var m in group)
        {
            if (m.SelectableByDefault && group.Count(x => x.SelectableByDefault) <= 1) continue;
            // The prefix starts at six characters and grows while another machine in the group
            // shares it. For example, ids "abcdef12" and "abcdef34" grow to "abcdef1" and
            // "abcdef3".
            int n = System.Math.Min(6, m.Id.Length);
            while (n < m.Id.Length && group.Any(other => other != m && other.Id.StartsWith(m.Id.Substring(0, n), System.StringComparison.Ordinal))) n++;
            m.Title = m.Name + " · " + (m.Id == "@local" ? "本机" : m.Id.Substring(0, n));
        }
        return result;
    }
    /// <summary>
    /// Seconds from 20 before the save time to 2 after it are turned into milliseconds. If the save
    /// was at 1000 s, then 985.5 gives 985500, while 970 gives 0.
    /// </summary>
    static long SampleMillis(double? seconds, System.DateTimeOffset saved)
    {
        var newest = saved.ToUnixTimeMilliseconds() / 1000.0;
        return Bounded(seconds, newest + 2) && seconds >= newest - 20 ? (long)(seconds.Value * 1000) : 0;
    }
    static string FrameRange(DispatchSnapshot.Work work)
    {
        // A range is shown only for the listed active phases and only when first ≤ last. For
        // example, first 12 and last 240 format as "0012–0240" plus the frame suffix.
        if (work == null || work.first == null || work.last == null || work.first > work.last || !new[] { "assigned", "confirming", "checking_gpu", "rendering", "resuming" }.Contains(work.phase)) return "";
        return work.first.Value.ToString("0000") + "–" + work.last.Value.ToString("0000") + " 帧";
    }
}
