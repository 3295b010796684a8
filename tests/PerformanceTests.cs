using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PriveTor;
using Xunit;
using static TestInstall;

// 渲染 › 本机性能: the local readings of this machine, through the window's own classes.
public sealed class PerformanceTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "performance-" + Guid.NewGuid().ToString("N"));
    readonly string path = Environment.GetEnvironmentVariable("PATH"), data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public PerformanceTests()
    {
        Directory.CreateDirectory(root);
        // As the README starts it: the stand-ins on PATH, and user data in a folder of this test.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(TestInstall.RepoRoot(), "stubs", "bin") + ":" + path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    [Fact]
    public void FleetVitalsAnswersEachSampleUntilStop()
    {
        // As the interconnect backend drives it: one JSON line per "sample", ended by "stop".
        TestInstall.Result vitals = Run("mono", new[] { Exe, "fleet-vitals" }, "sample\nsample\nstop\n");
        Assert.True(vitals.ExitCode == 0, vitals.Error);
        string[] lines = vitals.Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        double total = double.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+([0-9]+) kB").Groups[1].Value, CultureInfo.InvariantCulture) / 1048576;
        foreach (string line in lines)
            Assert.Equal(total, JobFiles.Parse<FleetVitals>(line).ram_total.Value, 6);
    }

    [Fact]
    public void PageBindsItsReadings()
    {
        Window(null, window =>
        {
            var navigations = All(window).OfType<WorkspaceNavigation>().ToList();
            Select(navigations, "渲染");
            Select(navigations, "本机性能");
            Control rows = All(window).First(c => c.AccessibleName == "本机硬件读数");
            Func<string, string> row = name =>
            {
                var table = (TableLayoutPanel)rows;
                Control label = table.Controls.Cast<Control>().First(c => c.Text == name && table.GetColumn(c) == 0);
                return table.GetControlFromPosition(1, table.GetRow(label)).Text;
            };
            List<PerformanceChart> charts = null;
            bool ready = TestInstall.Pump(20000, () =>
            {
                charts = All(window).OfType<PerformanceChart>().ToList();
                return charts.Count >= 3 && charts.All(c => (c.AccessibleDescription ?? "").EndsWith("，最近六十秒", StringComparison.Ordinal)) &&
                    Regex.IsMatch(row("系统"), "^CPU [0-9]+%") && row("磁盘").StartsWith("可用 ", StringComparison.Ordinal);
            });
            Assert.True(ready, String.Join(" | ", new[] { "GPU", "系统", "磁盘" }.Select(row)) + " | " + String.Join(" | ", charts.Select(c => c.AccessibleName + "：" + c.AccessibleDescription)));
            // One chart per resource of this machine, each showing the newest value.
            Assert.Equal(new[] { "CPU", "内存" }, charts.Take(2).Select(c => c.AccessibleName.Split('，')[0]));
            Assert.Matches(@"^[0-9]+%，", charts[0].AccessibleDescription);
            Assert.Matches(@"^[0-9]+\.[0-9] GiB，", charts[1].AccessibleDescription);
            Assert.Contains(charts, c => Regex.IsMatch(c.AccessibleDescription, @"^[0-9]+\.[0-9] MiB/s，"));
            // No NVIDIA device here: the rows say what the probe says then.
            Assert.Equal("NVIDIA GPU 性能暂不可用", row("GPU"));
            Assert.Equal("状态未确认 · 暂无 GPU 保护信号读数", row("GPU 保护"));
            Assert.Matches(@"^CPU [0-9]+% · 封装功耗未提供 · 内存 [0-9.]+ / [0-9.]+ GiB$", row("系统"));
            // The disk row keeps a fifth of the free space in reserve, between 8 and 64 GB.
            Match disk = Regex.Match(row("磁盘"), @"^可用 ([0-9.]+) GB · 磁盘剩余 ([0-9.]+) GB$");
            Assert.True(disk.Success, row("磁盘"));
            double usable = double.Parse(disk.Groups[1].Value, CultureInfo.InvariantCulture), free = double.Parse(disk.Groups[2].Value, CultureInfo.InvariantCulture);
            Assert.InRange(usable, free - Math.Min(Math.Max(free / 5, 8), 64) - 0.15, free - Math.Min(Math.Max(free / 5, 8), 64) + 0.15);
            // The CUDA row of the task page is read by the install's CUDA check.
            Label cuda = All(window).OfType<Label>().First(l => l.Text == "CUDA");
            string cudaText = cuda.Parent.Controls.Cast<Control>().First(c => c is Label && ((TableLayoutPanel)cuda.Parent).GetRow(c) == ((TableLayoutPanel)cuda.Parent).GetRow(cuda) && c != cuda).Text;
            Assert.Matches(@"^(CUDA .+ 个设备|不可用 · .+)$", cudaText);
            // On another page the charts stop sampling.
            var timer = (Timer)typeof(PerformanceWorkspace).GetField("timer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(All(window).OfType<PerformanceWorkspace>().Single());
            Select(navigations, "首页");
            Assert.True(TestInstall.Pump(3000, () => !timer.Enabled));
        });
    }

    [Fact]
    public void GpuRowFollowsTheDriversAnswers()
    {
        string project = Project(1);
        // A driver that knows the throttle reasons: one of them active is a thermal slowdown.
        Tool(false);
        HardwareStatus status = new HardwareProbe().Read(project);
        Assert.Equal("GPU 1 Test GPU 1", status.Gpu);
        Assert.Equal("37% · 显存 2.0/8.0 GiB · 核心 71 °C · 整卡功耗 215 W · 核心电压 850.000 mV", status.Performance);
        Assert.Equal("异常 · GPU 正在温控降频", status.Health);
        Assert.True(status.HardwareAlert);
        Assert.Equal("Test GPU 1", status.GpuReading.Adapter);
        Assert.Equal(71, status.GpuReading.Temperature);
        Assert.Equal(215.4, status.GpuReading.Watts);
        // An older driver refuses those fields; the shorter query still fills the readings.
        Tool(true);
        status = new HardwareProbe().Read(project);
        Assert.Equal("37% · 显存 2.0/8.0 GiB · 核心 71 °C · 整卡功耗 215 W · 核心电压 850.000 mV", status.Performance);
        Assert.Equal("状态未确认 · 暂无 GPU 保护信号读数", status.Health);
        Assert.False(status.HardwareAlert);
        // A GPU index outside 0–255 is never passed on.
        status = new HardwareProbe().Read(Project(300));
        Assert.Equal("NVIDIA GPU 性能暂不可用", status.Gpu);
        Assert.Equal("Config/SelvefenRender.json 中的 gpu_index 无效", status.Detail);
    }

    [Fact]
    public void CudaRowReadsTheInstallsCheck()
    {
        string install = Path.Combine(root, "install"), post = Path.Combine(install, "Post");
        Directory.CreateDirectory(Path.Combine(post, "python"));
        File.Copy(Path.Combine(TestInstall.Folder, "Post", "python", "python.exe"), Path.Combine(post, "python", "python.exe"));
        Assert.Equal("程序的 CUDA 检测组件缺失，请重新运行安装包", HardwareProbe.CheckCuda(install, null).error);
        // The check is given the project's GPU index and answers in JSON.
        File.WriteAllText(Path.Combine(post, "detect_cuda.py"), "import json, sys\nprint(json.dumps({'ok': True, 'runtime': '12.4', 'nvrtc': '12.4', 'devices': int(sys.argv[1]) + 1}))\n");
        CudaStatus status = HardwareProbe.CheckCuda(install, Project(2));
        Assert.True(status.ok, status.error);
        Assert.Equal(3, status.devices);
        // A failing check shows its own message.
        File.WriteAllText(Path.Combine(post, "detect_cuda.py"), "import sys\nsys.stderr.write('no CUDA driver\\n')\nsys.exit(1)\n");
        status = HardwareProbe.CheckCuda(install, null);
        Assert.False(status.ok);
        Assert.Equal("python.exe · no CUDA driver", status.error);
    }

    /// <summary>A project whose Config/SelvefenRender.json names the GPU index.</summary>
    string Project(int gpu)
    {
        string folder = Path.Combine(root, "project" + gpu);
        Directory.CreateDirectory(Path.Combine(folder, "Config"));
        File.WriteAllText(Path.Combine(folder, "Config", "SelvefenRender.json"), "{\"gpu_index\": " + gpu + "}");
        return Path.Combine(folder, "Demo.uproject");
    }

    /// <summary>
    /// Puts a driver tool first on PATH that answers nvidia-smi's queries field by field for the
    /// GPU index asked for; an old one rejects the throttle-reason fields as old drivers do.
    /// </summary>
    void Tool(bool old)
    {
        string bin = Path.Combine(root, old ? "old" : "new"), tool = Path.Combine(bin, "nvidia-smi.exe");
        Directory.CreateDirectory(bin);
        File.WriteAllText(tool, "#!/usr/bin/env python3\nimport sys\nargs = sys.argv[1:]\nindex = args[args.index('-i') + 1]\n" +
            "if '-q' in args:\n    print('    Voltage\\n        Graphics                          : 850.000 mV')\n    sys.exit(0)\n" +
            "fields = [a for a in args if a.startswith('--query-gpu=')][0].split('=', 1)[1].split(',')\n" +
            (old ? "if any(f.startswith('clocks_event_reasons') for f in fields):\n    sys.stderr.write('Field is not a valid field to query.\\n')\n    sys.exit(2)\n" : "") +
            "values = {'name': 'Test GPU ' + index, 'driver_version': '550.54', 'utilization.gpu': '37', 'memory.used': '2048', 'memory.total': '8192',\n" +
            "    'temperature.gpu': '71', 'power.draw': '215.40', 'clocks_event_reasons.hw_thermal_slowdown': 'Not Active',\n" +
            "    'clocks_event_reasons.sw_thermal_slowdown': 'Active', 'clocks_event_reasons.hw_power_brake_slowdown': 'Not Active', 'pci.bus_id': '00000000:01:00.0'}\n" +
            "print(', '.join(values[f] for f in fields))\n");
        Process.Start("chmod", "+x " + tool).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
    }

    static void Select(List<WorkspaceNavigation> navigations, string title)
    {
        WorkspaceNavigation navigation = navigations.First(n => n.Pages.Any(p => p.Text == title));
        navigation.SelectedPage = navigation.Pages.First(p => p.Text == title);
    }
}
