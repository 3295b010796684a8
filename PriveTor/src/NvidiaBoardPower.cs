using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>
/// Board input and auxiliary 12 V power of one NVIDIA card, from the driver's NVAPI power monitor.
/// PowerMonitorGetInfo (0xC12EB19E) says which channels exist and which power rail each measures;
/// PowerMonitorGetStatus (0xF40238EF) then gives every channel's average power, current and
/// voltage. Both are undocumented NVAPI calls, so any refusal simply means no reading.
/// </summary>
sealed class NvidiaBoardPower {
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetPower(IntPtr gpu, IntPtr buffer);

    // NV_GPU_POWER_MONITOR_GET_INFO version 3 is 3240 bytes: channelMask at 16 and 32 channel
    // descriptions of 60 bytes from offset 40, each with its rail at 16. NV_GPU_POWER_MONITOR_GET_STATUS
    // version 1 is 1436 bytes: the channel mask to read at 4 and 32 packed channel readings of 44
    // bytes from offset 28 (average mW at 0, mA at 12, µV at 16).
    const int InfoSize = 0xCA8, StatusSize = 0x59C, Channels = 32;
    const int InfoVersion = 0x00030CA8, StatusVersion = 0x0001059C;
    // Power rails: total board input (and its second form), and the external 8-pin and 6-pin
    // 12 V connectors.
    const int TotalBoard = 245, TotalBoard2 = 223;
    static readonly int[] External12VRails = { 250, 251, 252, 253, 228, 229, 230, 231 };

    /// <summary>
    /// Total board input such as "285.4 W", including the slot; null when the card has no such channel.
    /// </summary>
    public string Board;
    /// <summary>
    /// The external 12 V connectors together, such as "212.0 W · 12.04 V · 17.6 A" (their summed power
    /// and current and the lowest connector voltage); null when the card reports none.
    /// </summary>
    public string External12V;

    /// <summary>
    /// Null when either call is missing from the driver or refuses the request.
    /// </summary>
    public static NvidiaBoardPower Read(IntPtr gpu, GetPower getInfo, GetPower getStatus) {
        if (getInfo == null || getStatus == null) return null;
        IntPtr buffer = Marshal.AllocHGlobal(InfoSize);
        try {
            Marshal.Copy(new byte[InfoSize], 0, buffer, InfoSize);
            Marshal.WriteInt32(buffer, 0, InfoVersion);
            // The byte at 4 says whether the card supports the power monitor at all.
            if (getInfo(gpu, buffer) != 0 || Marshal.ReadByte(buffer, 4) == 0) return null;
            uint mask = (uint)Marshal.ReadInt32(buffer, 16);
            var rails = new int[Channels];
            for (int i = 0; i < Channels; i++) if ((mask & (1u << i)) != 0) rails[i] = Marshal.ReadInt32(buffer, 40 + i * 60 + 16);
            Marshal.Copy(new byte[StatusSize], 0, buffer, StatusSize);
            Marshal.WriteInt32(buffer, 0, StatusVersion);
            Marshal.WriteInt32(buffer, 4, unchecked((int)mask));
            if (getStatus(gpu, buffer) != 0) return null;
            double? board = null;
            double externalWatts = 0, externalAmps = 0, lowestVolts = 0;
            bool external = false;
            for (int i = 0; i < Channels; i++) {
                if ((mask & (1u << i)) == 0) continue;
                int at = 28 + i * 44;
                double watts = (uint)Marshal.ReadInt32(buffer, at) / 1000.0, amps = (uint)Marshal.ReadInt32(buffer, at + 12) / 1000.0, volts = (uint)Marshal.ReadInt32(buffer, at + 16) / 1000000.0;
                // The main total board rail wins over its second form when a card has both.
                if (rails[i] == TotalBoard || (rails[i] == TotalBoard2 && board == null)) board = watts;
                else if (External12VRails.Contains(rails[i])) {
                    external = true; externalWatts += watts; externalAmps += amps;
                    if (volts > 0 && (lowestVolts == 0 || volts < lowestVolts)) lowestVolts = volts;
                }
            }
            return new NvidiaBoardPower {
                Board = board == null ? null : board.Value.ToString("0.0", CultureInfo.InvariantCulture) + " W",
                External12V = !external ? null : externalWatts.ToString("0.0", CultureInfo.InvariantCulture) + " W" +
                    (lowestVolts > 0 ? " · " + lowestVolts.ToString("0.00", CultureInfo.InvariantCulture) + " V" : "") +
                    (externalAmps > 0 ? " · " + externalAmps.ToString("0.0", CultureInfo.InvariantCulture) + " A" : "")
            };
        } finally {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
