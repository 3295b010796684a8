using System.Collections.Generic;

/// <summary>
/// One sample of every reading taken at the same moment. Time is milliseconds since the Unix
/// epoch; Values maps a key such as "cpu.total" or "disk:0 C:.read" to its number, and a reading
/// that was not taken is simply absent.
/// </summary>
sealed class PerformanceFrame
{
    public long Time { get; set; }
    public Dictionary<string, double> Values { get; set; } = new Dictionary<string, double>();

    /// <summary>
    /// Null when the frame holds no value for the key, so a missing reading differs from zero.
    /// </summary>
    public double? Get(string key)
    {
        double value;
        return Values.TryGetValue(key, out value) ? value : (double?)null;
    }
}
