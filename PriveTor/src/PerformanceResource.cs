using System.Linq;
using PriveTor;

/// <summary>
/// One thing a performance chart shows: the processor ("cpu"), memory ("mem"), a GPU ("gpu"), a
/// physical disk ("disk") or a network interface ("net"). Every value key of the resource starts
/// with Id and a dot, e.g. "gpu:luid_0x00000000_0x0000d1b5.ded" or "net:eth0.rx".
/// </summary>
internal sealed class PerformanceResource
{
    public string Id, Kind, Title, Model, Name;
    /// <summary>
    /// GPU memory sizes in GiB: the adapter's own memory and the system memory it may share. Zero
    /// for other kinds.
    /// </summary>
    public double Dedicated, Shared;

    /// <summary>
    /// The current value shown beside the title: utilisation for processor and GPU, memory in use,
    /// and the summed read and write (or receive and send) rate for disks and networks.
    /// A missing reading shows as a dash.
    /// </summary>
    public string Value(PerformanceFrame frame)
    {
        switch (Kind)
        {
            case "cpu": return Show(frame.Get(Id + ".total"), "0", "%");
            case "gpu": return Show(frame.Get(Id + ".busy"), "0", "%");
            case "mem": return Show(frame.Get(Id + ".used"), "0.0", " GiB");
            default:
                var values = (Kind == "disk" ? new[] { ".read", ".write" } : new[] { ".rx", ".tx" }).Select(key => frame.Get(Id + key)).Where(v => v != null).ToArray();
                return Show(values.Length == 0 ? null : values.Sum(), "0.0", Kind == "disk" ? " MiB/s" : " Mb/s");
        }
    }

    static string Show(double? value, string format, string unit) { return value == null ? "—" : PerformanceChart.Number(value, format) + unit; }
}
