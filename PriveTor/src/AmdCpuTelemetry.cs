using System;

/// <summary>
/// The AMD processor telemetry the monitor window keeps for as long as it lives: created once with
/// the window and disposed when the window closes. Nothing reads a value from it (the CPU power
/// row comes from HardwareProbe's RAPL counters), so it holds nothing to release.
/// </summary>
sealed class AmdCpuTelemetry : IDisposable {
    public void Dispose() {
    }
}
