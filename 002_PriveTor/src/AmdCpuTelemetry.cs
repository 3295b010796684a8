using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

/// <summary>
/// Core voltage of AMD Zen processors from the SVI2 telemetry their SMU keeps, read through the
/// WinRing0 (OpenLibSys) driver library when it is installed beside the program. Windows itself
/// offers no CPU core voltage. The driver session stays open while the window lives, so one
/// instance is kept and disposed when the window closes.
/// </summary>
sealed class AmdCpuTelemetry : IDisposable {
    [DllImport("WinRing0x64.dll")] static extern bool InitializeOls();
    [DllImport("WinRing0x64.dll")] static extern void DeinitializeOls();
    [DllImport("WinRing0x64.dll")] static extern uint GetDllStatus();
    [DllImport("WinRing0x64.dll")] static extern bool WritePciConfigDwordEx(uint pciAddress, uint register, uint value);
    [DllImport("WinRing0x64.dll")] static extern bool ReadPciConfigDwordEx(uint pciAddress, uint register, out uint value);

    // Windows describes the processor as e.g. "AMD64 Family 25 Model 33 Stepping 0, AuthenticAMD".
    static readonly Regex Identifier = new Regex(@"Family ([0-9]+) Model ([0-9]+).*AuthenticAMD", RegexOptions.CultureInvariant);
    readonly object gate = new object();
    // SMN address of the core voltage plane's telemetry register; 0 when there is nothing to read.
    uint plane;
    bool open;

    public AmdCpuTelemetry() {
        Match match = Identifier.Match(Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "");
        if (!match.Success) return;
        uint address = CorePlane(Int32.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), Int32.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
        if (address == 0) return;
        try {
            open = InitializeOls();
            if (open && GetDllStatus() == 0) plane = address;
        } catch (DllNotFoundException) {
        } catch (EntryPointNotFoundException) {
        } catch (BadImageFormatException) {
        }
    }

    /// <summary>
    /// The SVI2 core plane register per processor family and model: Zen and Zen+ (17h models 01h,
    /// 08h, 11h, 18h), Zen 2 (31h, 60h, 68h, 71h) and Zen 3 (19h models 00h, 01h, 08h, 21h, 50h).
    /// Later processors report over SVI3, which this does not read.
    /// </summary>
    static uint CorePlane(int family, int model) {
        if (family == 0x17) {
            switch (model) {
                case 0x01: case 0x08: case 0x11: case 0x18: return 0x0005A00C;
                case 0x31: return 0x0005A014;
                case 0x60: case 0x68: return 0x0005A038;
                case 0x71: return 0x0005A010;
            }
        } else if (family == 0x19) {
            switch (model) {
                case 0x00: case 0x01: case 0x08: return 0x0005A014;
                case 0x21: return 0x0005A010;
                case 0x50: return 0x0005A038;
            }
        }
        return 0;
    }

    /// <summary>
    /// The core voltage in volts, or null when it cannot be read. The register is reached through
    /// the SMN index (0x60) and data (0x64) registers of the root complex at PCI 00:00.0; bits 16 to
    /// 23 hold the voltage ID, 1.55 V less 6.25 mV per step.
    /// </summary>
    public double? CoreVoltage() {
        lock (gate) {
            uint value;
            if (plane == 0 || !WritePciConfigDwordEx(0, 0x60, plane) || !ReadPciConfigDwordEx(0, 0x64, out value)) return null;
            double volts = 1.55 - 0.00625 * ((value >> 16) & 0xFF);
            return volts > 0 ? volts : (double?)null;
        }
    }

    public void Dispose() {
        lock (gate) {
            plane = 0;
            if (open) DeinitializeOls();
            open = false;
        }
    }
}
