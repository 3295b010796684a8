/*
 * Builds a hardware status snapshot for a panel. It covers CPU load from system times, CPU package
 * and core power from RAPL energy counters read through WMI, and memory use. It also covers NVIDIA
 * GPU figures from nvidia-smi and NVAPI, free space on the system and output disks, and a CUDA
 * check run through a bundled Python script. HardwareProbe keeps state between calls: previous CPU
 * times, previous energy counters and a cached voltage text. Read must therefore be called
 * repeatedly on the same instance before CPU usage and power move past their sampling
 * placeholders. Failures in the GPU part end up as a Detail message instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Instance methods depend on fields carried from one Read to the next; the disk, CUDA and config
/// helpers are static and keep no state.
/// </summary>
sealed class HardwareProbe {
    [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool GetDiskFreeSpaceEx(string directory, out ulong available, out ulong total, IntPtr totalFree);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool GetVolumePathName(string filename, StringBuilder volume, uint size);

    readonly CpuEnergyMeter cpuEnergy = new CpuEnergyMeter();
    /// <summary>
    /// Cumulative idle and kernel+user times from the previous GetSystemTimes call; both start at
    /// zero, so the first ReadSystem only records a baseline.
    /// </summary>
    ulong previousIdle, previousTotal;
    /// <summary>
    /// Index of the GPU whose nvidia-smi voltage text is cached in coreVoltage until
    /// nextVoltageRead; -1 means nothing is cached, so the first request always queries.
    /// </summary>
    int voltageGpu = -1;
    DateTime nextVoltageRead;
    string coreVoltage;

    sealed class GpuConfig { public int gpu_index { get; set; } }

    /// <summary>
    /// Reads gpu_index from Config/SelvefenRender.json in the project file's folder, e.g. project
    /// D:\jobs\a.proj gives D:\jobs\Config\SelvefenRender.json. An empty project or a null lookup
    /// result gives 0, and a value outside 0..255 throws instead of being clamped.
    /// </summary>
    public static int GpuIndex(string project) {
        if (String.IsNullOrEmpty(project)) return 0;
        var config = JobFiles.Find<GpuConfig>(Path.Combine(Path.GetDirectoryName(project), "Config", "SelvefenRender.json"));
        if (config == null) return 0;
        if (config.gpu_index < 0 || config.gpu_index > 255) throw new InvalidDataException("Config/SelvefenRender.json 中的 gpu_index 无效");
        return config.gpu_index;
    }

    public HardwareStatus Read(string project) {
        // Gpu starts as the unavailable text, so every early return or caught exception below
        // still leaves a label.
        var s = new HardwareStatus { Gpu = "NVIDIA GPU 性能暂不可用" };
        // ReadSystem runs before the GPU try block, so CPU and memory figures are filled even when
        // GPU probing fails.
        s.System = ReadSystem(s);
        try {
            // Looks in the system directory first, then in the NVSMI folder under Program Files.
            string smi = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");
            if (!File.Exists(smi))
                smi = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"NVIDIA Corporation\NVSMI\nvidia-smi.exe");
            // Mono has no system directory; there the tool is looked up on PATH.
            if (Environment.SystemDirectory.Length == 0)
                foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                    if (!File.Exists(smi) && folder.Trim('"').Length > 0) smi = Path.Combine(folder.Trim('"'), "nvidia-smi.exe");
            // Returns with Gpu still at its default text and the reason in Detail.
            if (!File.Exists(smi)) { s.Detail = "找不到 NVIDIA 驱动的 nvidia-smi.exe"; return s; }
            int index = GpuIndex(project);
            // The same index selects the GPU with -i and later labels it in Gpu, so the figures
            // and the label refer to one card.
            string prefix = "-i " + index + @" --format=csv,noheader,nounits --query-gpu=";
            // Older drivers may lack throttle-reason fields. Keep their thermal fields optional.
            string raw;
            // The 11-field query includes the three throttle reasons. When nvidia-smi exits
            // non-zero, Capture throws InvalidOperationException and the 8-field query is tried; a
            // TimeoutException is not caught here and reaches the outer catch.
            try {
                raw = Capture(smi, prefix + "name,driver_version,utilization.gpu,memory.used,memory.total,temperature.gpu,power.draw,clocks_event_reasons.hw_thermal_slowdown,clocks_event_reasons.sw_thermal_slowdown,clocks_event_reasons.hw_power_brake_slowdown,pci.bus_id", 4000);
            } catch (InvalidOperationException) {
                raw = Capture(smi, prefix + "name,driver_version,utilization.gpu,memory.used,memory.total,temperature.gpu,power.draw,pci.bus_id", 4000);
            }
            var values = raw.Trim().Split(',');
            // The field count tells which query answered: with 11 fields the throttle reasons sit
            // at 7 to 9, and in both forms pci.bus_id is the last field.
            if (values.Length != 8 && values.Length != 11) throw new InvalidDataException("nvidia-smi 未返回完整的显卡数据");
            s.Gpu = "GPU " + index + " " + values[0].Trim();
            s.GpuReading = new PerformanceGpuReading {
                Adapter = values[0].Trim(),
                Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Temperature = TryNumber(values[5], out double temperature) ? (double?)temperature : null,
                Watts = TryNumber(values[6], out double watts) ? (double?)watts : null
            };
            var cells = new List<string>();
            // The bus id from nvidia-smi is how NVAPI finds the same physical card, because the
            // two tools may number GPUs differently.
            var coreVolts = NvidiaCoreVoltage.Read(values[values.Length - 1], out NvidiaBoardPower boardPower);
            ReadGpuPower(s, boardPower);
            // With nounits the field is a bare number, e.g. "37" becomes "37%"; "[N/A]" fails to
            // parse and shows the dash text.
            cells.Add(TryNumber(values[2], out double number) ? number.ToString("0") + "%" : "负载 —");
            // nvidia-smi memory values are in MiB, so 8192 and 24576 become "8.0/24.0 GiB".
            cells.Add(TryNumber(values[3], out number) && TryNumber(values[4], out double total) ? String.Format("显存 {0:0.0}/{1:0.0} GiB", number / 1024, total / 1024) : "显存 —");
            cells.Add(TryNumber(values[5], out number) ? "核心 " + number.ToString("0") + " °C" : "核心温度 —");
            // The nvidia-smi power figure is shown only when NVAPI gave no board input reading, so
            // the panel never lists two board power values.
            if (boardPower == null || boardPower.Board == null) {
                cells.Add(TryNumber(values[6], out number) ? "整卡功耗 " + number.ToString("0") + " W" : "整卡功耗 —");
            }
            // NVAPI volts are formatted to three decimals, e.g. 0.875 V. Otherwise the cached
            // nvidia-smi text in mV is used, which can be null.
            string voltage = coreVolts.HasValue ? coreVolts.Value.ToString("0.000", CultureInfo.InvariantCulture) + " V" : ReadGpuVoltage(smi, index);
            cells.Add(voltage == null ? "核心电压未提供" : "核心电压 " + voltage);
            s.Performance = String.Join(" · ", cells);
            // Health is judged only when the throttle fields were returned; the 8-field form
            // leaves Health and HardwareAlert untouched.
            if (values.Length == 11) ReadHealth(s, values);
            s.Detail = "NVIDIA 驱动 " + values[1].Trim() + " · 采样时间 " + DateTime.Now.ToString("HH:mm:ss") + Environment.NewLine + "整卡功耗来自 NVIDIA 驱动。核心电压来自 " + (coreVolts.HasValue ? "NVAPI。" : voltage != null ? "nvidia-smi。" : "驱动接口，当前无读数。");
        } catch (Exception ex) { s.Detail = ex.Message; }
        return s;
    }

    /// <summary>
    /// Leaves the sample untouched when NVAPI gave neither channel; otherwise lists whichever
    /// channels it gave.
    /// </summary>
    static void ReadGpuPower(HardwareStatus sample, NvidiaBoardPower power) {
        if (power == null || (power.Board == null && power.External12V == null)) return;
        var cells = new List<string>();
        if (power.Board != null) cells.Add("整卡输入 " + power.Board);
        if (power.External12V != null) cells.Add("外接 12 V " + power.External12V);
        sample.GpuPowerLine = String.Join("    ·    ", cells);
        sample.GpuPowerDetail = "NVIDIA 驱动 NVAPI 供电通道 · 采样时间 " + DateTime.Now.ToString("HH:mm:ss") + Environment.NewLine +
            "整卡输入包含主板插槽供电。外接 12 V 显示辅助供电线路的读数。";
    }

    /// <summary>
    /// Fields 7 and 8 are the hardware and software thermal slowdown reasons, and field 9 is the
    /// power brake. HardwareAlert is set on every call. The normal text is written only when all
    /// three read "Not Active", so values such as "[N/A]" leave Health unset.
    /// </summary>
    static void ReadHealth(HardwareStatus sample, string[] fields) {
        bool thermal = IsActive(fields[7]) || IsActive(fields[8]);
        bool power = IsActive(fields[9]);
        sample.HardwareAlert = thermal || power;
        if (power && thermal) sample.Health = "异常 · 供电保护已触发，GPU 正在温控降频";
        else if (power) sample.Health = "异常 · 供电保护已触发 · 可能问题 供电异常";
        else if (thermal) sample.Health = "异常 · GPU 正在温控降频";
        else if (String.Equals(fields[7].Trim(), "Not Active", StringComparison.OrdinalIgnoreCase) &&
                 String.Equals(fields[8].Trim(), "Not Active", StringComparison.OrdinalIgnoreCase) &&
                 String.Equals(fields[9].Trim(), "Not Active", StringComparison.OrdinalIgnoreCase))
            sample.Health = "正常 · 未触发 GPU 温控或供电保护";
    }

    static bool IsActive(string value) {
        return String.Equals(value.Trim(), "Active", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Within 15 seconds for the same index the cached result is returned, including a null one.
    /// The window is set before the query, so a failed or timed-out query is also not repeated
    /// until it ends.
    /// </summary>
    string ReadGpuVoltage(string smi, int index) {
        DateTime now = DateTime.UtcNow;
        if (voltageGpu == index && now < nextVoltageRead) return coreVoltage;
        voltageGpu = index;
        nextVoltageRead = now.AddSeconds(15);
        coreVoltage = null;
        try {
            string text = Capture(smi, "-i " + index + " -q -d VOLTAGE", 2500);
            // Matches a whole line such as "Graphics : 850 mV" in any letter case and keeps the
            // number, giving "850 mV".
            Match match = Regex.Match(text, @"(?im)^\s*(?:Graphics|Graphics Voltage)\s*:\s*([0-9]+(?:\.[0-9]+)?)\s*mV\s*$");
            if (match.Success) coreVoltage = match.Groups[1].Value + " mV";
        } catch (InvalidOperationException) {
        } catch (TimeoutException) {
        }
        // Exceptions other than a non-zero exit or a timeout are not caught here and end in Read's
        // outer catch.
        return coreVoltage;
    }

    /// <summary>
    /// Runs the bundled detect_cuda.py with the bundled python.exe, using -B to skip bytecode files
    /// and -X utf8 for UTF-8 output, and passes the configured GPU index. Every exception,
    /// including a bad gpu_index, comes back as a CudaStatus carrying only the error text.
    /// </summary>
    public static CudaStatus CheckCuda(string directory, string project) {
        try {
            string post = Path.Combine(directory, "Post");
            string python = Path.Combine(post, "python", "python.exe");
            string check = Path.Combine(post, "detect_cuda.py");
            if (!File.Exists(python) || !File.Exists(check)) throw new FileNotFoundException("程序的 CUDA 检测组件缺失，请重新运行安装包");
            string json = Capture(python, "-B -X utf8 " + Selvefen.Win.Quote(check) + " " + GpuIndex(project), 15000);
            var status = JobFiles.Parse<CudaStatus>(json);
            if (status == null) throw new InvalidDataException("CUDA 检测没有返回结果");
            return status;
        } catch (Exception ex) {
            return new CudaStatus { error = ex.Message };
        }
    }

    /// <summary>
    /// When both paths resolve to the same volume root, only the system entry is returned, with the
    /// system role label; otherwise both entries are joined.
    /// </summary>
    public static DiskStatus ReadDisks(string output) {
        // Mono has no system directory; the root file system is then the system disk.
        string systemRoot = Path.GetPathRoot(Environment.SystemDirectory.Length > 0 ? Environment.SystemDirectory : "/");
        DiskStatus system = ReadDiskOrUnavailable(systemRoot, "系统盘");
        DiskStatus render = ReadDiskOrUnavailable(output, "输出盘");
        // An unavailable system disk can have a null Root, and then both entries are shown even if
        // they share a drive.
        if (system.Root != null && String.Equals(system.Root, render.Root, StringComparison.OrdinalIgnoreCase)) return system;
        return new DiskStatus {
            Text = system.Text + "     ·     " + render.Text,
            Detail = system.Detail + Environment.NewLine + Environment.NewLine + render.Detail
        };
    }

    /// <summary>
    /// Only the listed I/O, access, argument and Win32 exception types become an unavailable entry;
    /// any other exception propagates.
    /// </summary>
    static DiskStatus ReadDiskOrUnavailable(string path, string role) {
        try {
            DiskStatus status = ReadDisk(path);
            status.Detail = role + Environment.NewLine + status.Detail;
            return status;
        } catch (Exception ex) {
            // Invalid or unmounted paths must not stop the other part of the panel.
            if (!(ex is System.ComponentModel.Win32Exception || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)) throw;
            string root = null;
            // GetPathRoot can itself reject the path, and then the text shows no root.
            try { root = Path.GetPathRoot(path); } catch (ArgumentException) { }
            return new DiskStatus {
                Root = root,
                Text = role + " " + (root ?? "") + " 空间暂不可用",
                Detail = role + " " + path + Environment.NewLine + ex.Message
            };
        }
    }

    /// <summary>
    /// Walks up the directory chain only on Win32 errors 2 and 3 (file or path not found). For
    /// example, a missing D:\out\new\job is retried as D:\out\new\, then D:\out\, until an existing
    /// folder answers. Any other error, or running out of parents, throws Win32Exception.
    /// </summary>
    static DiskStatus ReadDisk(string path) {
        var directory = new DirectoryInfo(path);
        while (true) {
            // GetDiskFreeSpaceEx expects a directory name ending in a separator.
            string target = directory.FullName.TrimEnd('\\', '/') + @"\";
            ulong available, total;
            if (GetDiskFreeSpaceEx(target, out available, out total, IntPtr.Zero)) {
                string free = String.Format("可用 {0:0.0} / {1:0.0} GiB", available / 1073741824.0, total / 1073741824.0);
                // 32768 characters covers the extended Windows path length.
                var volume = new StringBuilder(32768);
                string volumeRoot = GetVolumePathName(target, volume, (uint)volume.Capacity) ? volume.ToString() : Path.GetPathRoot(target);
                // Only a drive-letter root of the form "D:\" gives the short "磁盘 D:" label; mount
                // folders and UNC roots get the generic label.
                string text = volumeRoot.Length == 3 && volumeRoot[1] == ':' ? "磁盘 " + volumeRoot.Substring(0, 2) : "磁盘空间";
                return new DiskStatus {
                    Root = volumeRoot,
                    Text = text + " " + free,
                    Detail = path + Environment.NewLine + "所在卷 " + volumeRoot + Environment.NewLine + free
                };
            }
            // The SetLastError flag on the import is what makes this error code belong to the
            // failed call.
            int error = Marshal.GetLastWin32Error();
            // Preserve path permissions and target form; walk up only when an output directory does not exist yet.
            if ((error != 2 && error != 3) || directory.Parent == null) throw new Win32Exception(error);
            directory = directory.Parent;
        }
    }

    /// <summary>
    /// Invariant culture keeps "12.5" parsing the same under any system locale; text such as
    /// "[N/A]" returns false.
    /// </summary>
    static bool TryNumber(string raw, out double value) {
        return Double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Returns stdout of a finished process. On timeout it kills the process and throws
    /// TimeoutException. On a non-zero exit it throws InvalidOperationException carrying stderr, or
    /// stdout when stderr is empty.
    /// </summary>
    static string Capture(string file, string arguments, int timeout) {
        var info = new ProcessStartInfo {
            FileName = file, Arguments = arguments, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        using (var process = Process.Start(info)) {
            // Keep both pipes drained while waiting, so a tool cannot stall on a full pipe.
            var output = new StringBuilder();
            var errors = new StringBuilder();
            process.OutputDataReceived += (sender, line) => { if (line.Data != null) output.AppendLine(line.Data); };
            process.ErrorDataReceived += (sender, line) => { if (line.Data != null) errors.AppendLine(line.Data); };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            if (!process.WaitForExit(timeout)) {
                // The process may exit between the wait and Kill, which then throws
                // InvalidOperationException; that is ignored.
                try { process.Kill(); } catch (InvalidOperationException) { }
                throw new TimeoutException(Path.GetFileName(file) + " 检测超时");
            }
            // WaitForExit without a timeout flushes the redirected output and error streams.
            process.WaitForExit();
            if (process.ExitCode != 0) {
                string detail = errors.Length > 0 ? errors.ToString() : output.ToString();
                throw new InvalidOperationException(Path.GetFileName(file) + " · " + detail.Trim());
            }
            return output.ToString();
        }
    }

    /// <summary>
    /// Field order matches MEMORYSTATUSEX, whose Length must hold the struct size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MemoryStatus { public uint Length, Load; public ulong PhysicalTotal, PhysicalAvailable, PageTotal, PageAvailable, VirtualTotal, VirtualAvailable, Extended; }

    /// <summary>
    /// CPU usage is 1 minus the idle share of the kernel+user delta, since Windows kernel time
    /// includes idle time. Example: totals go from 1000 to 1400 while idle rises by 300, giving 1 −
    /// 300/400 = 25%. The first call, or a counter that did not advance, shows the sampling text.
    /// </summary>
    string ReadSystem(HardwareStatus sample) {
        var cells = new List<string>();
        ulong idle, kernel, user;
        if (GetSystemTimes(out idle, out kernel, out user)) {
            ulong total = kernel + user;
            if (previousTotal > 0 && total > previousTotal && idle >= previousIdle) {
                double usage = 1.0 - (double)(idle - previousIdle) / (double)(total - previousTotal);
                cells.Add("CPU " + (Math.Max(0, Math.Min(1, usage)) * 100).ToString("0") + "%");
            } else cells.Add("CPU 采样中");
            // The baseline is stored even on a sampling round, so the next call can compute usage.
            previousTotal = total; previousIdle = idle;
        }
        CpuEnergyMeter.Reading energy = cpuEnergy.Sample();
        cells.Add(energy.PackageWatts.HasValue ? "封装功耗 " + FormatWatts(energy.PackageWatts.Value) : (energy.PackageAvailable ? "封装功耗采样中" : "封装功耗未提供"));
        // SystemDetail is rewritten on each call to say whether RAPL package counters exist.
        sample.SystemDetail = energy.PackageAvailable ? "封装功耗按 Windows RAPL 封装能耗计数器计算采样区间的平均值。" : "Windows 当前没有可读取的 RAPL 封装能耗计数器。";
        if (energy.CoresAvailable) {
            sample.CpuPowerLine = (energy.CoresWatts.HasValue ? "核心功耗 " + FormatWatts(energy.CoresWatts.Value) : "核心功耗采样中") +
                " · 核心电压、电流未提供";
            sample.CpuPowerDetail = "核心功耗按 Windows RAPL 各核心能耗计数器计算采样区间的平均值。" +
                Environment.NewLine + sample.CpuPowerDetail;
        }
        var mem = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
        // Used memory is total minus available physical memory, both shown in GiB.
        if (GlobalMemoryStatusEx(ref mem)) cells.Add(String.Format("内存 {0:0.0} / {1:0.0} GiB", (mem.PhysicalTotal - mem.PhysicalAvailable) / 1073741824.0, mem.PhysicalTotal / 1073741824.0));
        return String.Join(" · ", cells);
    }

    static string FormatWatts(double watts) {
        return watts.ToString("0.0", CultureInfo.InvariantCulture) + " W";
    }
}

/// <summary>
/// Finds the NVAPI GPU whose PCI bus and device match the nvidia-smi bus id, reads its board power,
/// and returns its core voltage in volts. Any unmet step returns null so Read falls back to
/// nvidia-smi.
/// </summary>
static class NvidiaCoreVoltage {
    /// <summary>
    /// Size of the handle array passed to the enumerate call; a larger reported count is rejected.
    /// </summary>
    const int MaxPhysicalGpus = 64;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int SessionCall();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int ListGpus([Out, MarshalAs(UnmanagedType.LPArray, SizeConst = MaxPhysicalGpus)] IntPtr[] handles, out uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int GetPciNumber(IntPtr gpu, out uint number);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int GetVoltage(IntPtr gpu, ref VoltageReading reading);

    /// <summary>
    /// Only the version at offset 0 and the microvolt value at offset 40 are mapped; the rest of
    /// the 76 bytes stays zero for the driver to fill.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 4, Size = 76)]
    struct VoltageReading {
        [FieldOffset(0)] public uint Version;
        [FieldOffset(40)] public uint Microvolts;
    }

    [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern IntPtr nvapi_QueryInterface(uint id);

    /// <summary>
    /// QueryInterface hands back a function pointer for an id; a zero pointer becomes null so
    /// callers can check for a missing entry.
    /// </summary>
    static T Load<T>(uint id) where T : class {
        IntPtr pointer = nvapi_QueryInterface(id);
        return pointer == IntPtr.Zero ? null : (T)(object)Marshal.GetDelegateForFunctionPointer(pointer, typeof(T));
    }

    public static double? Read(string pciAddress, out NvidiaBoardPower boardPower) {
        boardPower = null;
        // Accepts only an all-zero domain and function 0, e.g. "00000000:01:00.0" gives bus 0x01
        // and device 0x00; any other form returns null.
        Match match = Regex.Match(pciAddress.Trim(), @"^0+:([0-9a-f]{2}):([0-9a-f]{2})\.0$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) return null;
        uint bus = UInt32.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        uint device = UInt32.Parse(match.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        try {
            SessionCall initialize = Load<SessionCall>(0x0150E828);
            SessionCall unload = Load<SessionCall>(0xD22BDD7E);
            ListGpus listGpus = Load<ListGpus>(0xE5AC921F);
            GetPciNumber getBus = Load<GetPciNumber>(0x1BE0B8E5);
            GetPciNumber getDevice = Load<GetPciNumber>(0x2A0A350F);
            GetVoltage getVoltage = Load<GetVoltage>(0x465F9BCF);
            NvidiaBoardPower.GetPower getInput = Load<NvidiaBoardPower.GetPower>(0xC12EB19E);
            NvidiaBoardPower.GetPower getExternal = Load<NvidiaBoardPower.GetPower>(0xF40238EF);
            // Session, enumeration and PCI lookups are required. The voltage and power functions
            // may be null, and the voltage function is checked later.
            if (initialize == null || unload == null || listGpus == null || getBus == null || getDevice == null || initialize() != 0) return null;
            try {
                var handles = new IntPtr[MaxPhysicalGpus];
                uint count;
                if (listGpus(handles, out count) != 0 || count > MaxPhysicalGpus) return null;
                IntPtr target = IntPtr.Zero;
                for (int i = 0; i < count; i++) {
                    uint foundBus, foundDevice;
                    if (getBus(handles[i], out foundBus) != 0 || bus != foundBus) continue;
                    if (getDevice(handles[i], out foundDevice) != 0 || device != foundDevice) continue;
                    // Two handles with the same bus and device make the match ambiguous, so no
                    // reading is returned.
                    if (target != IntPtr.Zero) return null;
                    target = handles[i];
                }
                if (target == IntPtr.Zero) return null;
                // Board power is read before the voltage, so power can still be reported when the
                // voltage call fails.
                boardPower = NvidiaBoardPower.Read(target, getInput, getExternal);
                // NV_GPU_VOLTAGE_STATUS version 1, 76 bytes. NVAPI returns microvolts.
                var reading = new VoltageReading { Version = 0x0001004c };
                // Zero and anything above 3,000,000 µV (3 V) are treated as no reading.
                if (getVoltage == null || getVoltage(target, ref reading) != 0 || reading.Microvolts == 0 || reading.Microvolts > 3000000) return null;
                // For example, 875000 µV becomes 0.875 V.
                return reading.Microvolts / 1000000.0;
            }
            finally {
                // Unload runs on every path after a successful initialize, including the early
                // returns.
                unload();
            }
        }
        catch (DllNotFoundException) {
            // NVAPI is part of the display driver. If it is unavailable, use the driver's
            // nvidia-smi voltage reading instead of failing the hardware panel.
            return null;
        }
        catch (EntryPointNotFoundException) {
            // A driver DLL without the exported query function ends here.
            return null;
        }
        catch (BadImageFormatException) {
            // A DLL of the wrong bitness for this process ends here.
            return null;
        }
    }
}

/// <summary>
/// Turns RAPL energy counters from WMI into average watts over the interval since the previous
/// Sample call. Each call replaces the stored counters, so watts appear from the second successful
/// call onward.
/// </summary>
sealed class CpuEnergyMeter {
    /// <summary>
    /// Package counters have names like RAPL_Package0_PKG, and per-core counters have names like
    /// RAPL_Package0_Core3_CORE.
    /// </summary>
    static readonly Regex Package = new Regex("^RAPL_Package[0-9]+_PKG$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Core = new Regex("^RAPL_Package[0-9]+_Core[0-9]+_CORE$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    struct Counter { public ulong PicoWattHours, Ticks; }

    Dictionary<string, Counter> previousPackages = new Dictionary<string, Counter>(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, Counter> previousCores = new Dictionary<string, Counter>(StringComparer.OrdinalIgnoreCase);

    public struct Reading {
        public bool PackageAvailable, CoresAvailable;
        public double? PackageWatts, CoresWatts;
    }

    /// <summary>
    /// Collects the current package and core counters into fresh dictionaries, sums watts against
    /// the previous sets, and then makes the fresh sets the new baseline.
    /// </summary>
    public Reading Sample() {
        var packages = new Dictionary<string, Counter>(StringComparer.OrdinalIgnoreCase);
        var cores = new Dictionary<string, Counter>(StringComparer.OrdinalIgnoreCase);
        try {
            // Counter values use 100 ns and 10^-12 Wh units.
            var options = new EnumerationOptions { Rewindable = false, Timeout = TimeSpan.FromSeconds(1) };
            using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT Name, Energy, Timestamp_Sys100NS FROM Win32_PerfRawData_PowerMeterCounter_EnergyMeter WHERE Name LIKE 'RAPL_Package%'", options))
            using (var items = searcher.Get()) foreach (ManagementObject item in items) using (item) {
                var name = item["Name"] as string;
                // Counters missing a name, an energy value or a timestamp are skipped.
                if (name == null || item["Energy"] == null || item["Timestamp_Sys100NS"] == null) continue;
                Dictionary<string, Counter> destination = Package.IsMatch(name) ? packages : (Core.IsMatch(name) ? cores : null);
                if (destination == null) continue;
                // WMI property values may use different numeric types; normalize both.
                destination[name] = new Counter {
                    PicoWattHours = Convert.ToUInt64(item["Energy"], CultureInfo.InvariantCulture),
                    Ticks = Convert.ToUInt64(item["Timestamp_Sys100NS"], CultureInfo.InvariantCulture)
                };
            }
        } catch (ManagementException) {
            // A WMI, access or COM failure empties both sets, so this round reports the counters
            // as unavailable.
            packages.Clear(); cores.Clear();
        } catch (UnauthorizedAccessException) {
            packages.Clear(); cores.Clear();
        } catch (COMException) {
            packages.Clear(); cores.Clear();
        }
        var reading = new Reading {
            PackageAvailable = packages.Count > 0,
            CoresAvailable = cores.Count > 0,
            PackageWatts = SumWatts(previousPackages, packages),
            CoresWatts = SumWatts(previousCores, cores)
        };
        // The baseline is replaced even when empty, so after a failure the next round reports
        // sampling instead of a wattage.
        previousPackages = packages; previousCores = cores;
        return reading;
    }

    static double? SumWatts(Dictionary<string, Counter> before, Dictionary<string, Counter> current) {
        // Watts are summed only when the same set of counter names is present in both samples; a
        // counter appearing or disappearing gives null for this round.
        if (current.Count == 0 || current.Count != before.Count) return null;
        double total = 0;
        foreach (var item in current) {
            Counter previous;
            if (!before.TryGetValue(item.Key, out previous)) return null;
            double? watts = CalculateWatts(previous.PicoWattHours, previous.Ticks, item.Value.PicoWattHours, item.Value.Ticks);
            if (watts == null) return null;
            total += watts.Value;
        }
        return total;
    }

    /// <summary>
    /// One energy unit is 10^-12 Wh, which is 3.6e-9 J. Example: a delta of 2.5e10 units over
    /// 10,000,000 ticks (1 s) is 90 J in 1 s, giving 90 W. A counter that went backwards or a
    /// timestamp that did not advance gives null.
    /// </summary>
    internal static double? CalculateWatts(ulong earlier, ulong earlierTicks, ulong later, ulong laterTicks) {
        if (later < earlier || laterTicks <= earlierTicks) return null;
        double seconds = (laterTicks - earlierTicks) / 10000000.0;
        // The energy unit is 3.6 nanojoules. Reject implausibly short or long samples.
        if (seconds < 0.25 || seconds > 30) return null;
        return ((later - earlier) * 3.6e-9) / seconds;
    }
}
