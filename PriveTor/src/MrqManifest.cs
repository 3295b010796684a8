/*
 * Reads a JSON snapshot of a UE Movie Render Queue. Its objects sit in Exports, keyed by path, and
 * are linked through 1-based indexes into ExportTable (positive) and ImportTable (negative).
 * TryLoad checks the size and an optional hash, then parses the file, and the constructor finds
 * the outermost queue export and its Jobs list. ReadSettings and ReadCamera pick a job by position
 * and resolve its setting references through ExportProperties and ClassPath, and ReadConfig
 * flattens each setting's tagged properties into display rows through ReadValue. Lookups go
 * through Get, Field and Number, which yield null or 0 on missing or mistyped data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

sealed class MrqManifest {
    /// <summary>
    /// Property bags keyed by the joined outer-chain name that ExportProperties builds.
    /// </summary>
    readonly Dictionary<string, object> exports;
    /// <summary>
    /// Rows carry ObjectName, OuterIndex and ClassIndex; an index n refers to row n - 1, so 0 means
    /// no object.
    /// </summary>
    readonly IList exportTable;
    readonly IList importTable;
    readonly IList jobs;
    MrqManifest(Dictionary<string, object> manifest) {
        exports = Get(manifest, "Exports") as Dictionary<string, object>;
        exportTable = Get(manifest, "ExportTable") as IList;
        importTable = Get(manifest, "ImportTable") as IList;
        if (exports == null || exportTable == null || importTable == null)
            throw new InvalidDataException("队列快照缺少 UE 对象表。");
        // The queue is the first export whose key starts with MoviePipelineQueue and has no ':' or
        // '.', which makes it an outermost object. If there is none, queue is null, Get returns
        // null for a null key, and the Jobs check below throws.
        string queue = exports.Keys.FirstOrDefault(name => name.StartsWith(
            "MoviePipelineQueue", StringComparison.Ordinal) && name.IndexOfAny(new[] { ':', '.' }) < 0);
        jobs = Field(Properties(Get(exports, queue)), "Jobs") as IList
            ?? throw new InvalidDataException("队列快照缺少任务列表。");
    }

    /// <summary>
    /// Returns null with the message in issue for a missing, oversized (over 16 MiB),
    /// hash-mismatched or unparsable snapshot. Exceptions outside the caught I/O, data, access,
    /// operation and argument kinds still propagate.
    /// </summary>
    public static MrqManifest TryLoad(string path, string expectedHash, out string issue) {
        issue = null;
        try {
            var file = new FileInfo(path);
            if (!file.Exists)
                throw new FileNotFoundException("未找到此任务的 UE 队列快照。");
            if (file.Length > 16 * 1024 * 1024L)
                throw new InvalidDataException("UE 队列快照超出桌面读取大小。");
            byte[] contents = File.ReadAllBytes(path);
            // A null or empty expectedHash skips the check; otherwise the digest of the raw bytes
            // must match it, ignoring letter case.
            if (!string.IsNullOrEmpty(expectedHash) && !string.Equals(
                    expectedHash, JobFiles.Sha256(contents), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("UE 队列快照的校验值与任务记录不一致。");
            return new MrqManifest(JobFiles.Parse<Dictionary<string, object>>(
                Encoding.UTF8.GetString(contents).TrimStart('\uFEFF')));
        } catch (Exception ex) {
            if (!(ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException
                    || ex is InvalidOperationException || ex is ArgumentException)) throw;
            issue = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Returns null for an out-of-range job index. Shot overrides are read with no class list, so
    /// their settings that lack bEnabled are flagged enabled_unknown. Job-level settings take that
    /// state from activeClasses instead.
    /// </summary>
    public MrqSettings ReadSettings(int jobIndex, string[] activeClasses) {
        object job = Job(jobIndex);
        if (job == null) return null;
        var shots = new List<MrqShotSettings>();
        foreach (object shot in Items(Field(job, "ShotInfo"))) {
            object shotProperties = ExportProperties(shot);
            object overrideRef = Field(shotProperties, "ShotOverrideConfig");
            // Shots whose override config does not resolve to an export are left out.
            if (ExportProperties(overrideRef) == null) continue;
            shots.Add(new MrqShotSettings {
                outer = Text(Field(shotProperties, "OuterName")),
                inner = Text(Field(shotProperties, "InnerName")),
                enabled = !IsFalse(Field(shotProperties, "bEnabled")),
                entries = ReadConfig(overrideRef, null)
            });
        }
        return new MrqSettings { entries = ReadConfig(Field(job, "Configuration"), activeClasses), shots = shots.ToArray() };
    }

    /// <summary>
    /// Returns the property bag of the first job setting whose short class name equals className,
    /// or null. An invalid job index resolves to no settings and so also gives null.
    /// </summary>
    public Dictionary<string, object> ReadCamera(int jobIndex, string className) {
        object config = ExportProperties(Field(Job(jobIndex), "Configuration"));
        foreach (object reference in Items(Field(config, "Settings")))
            if (string.Equals(ShortClass(ClassPath(reference)), className, StringComparison.Ordinal))
                return ExportProperties(reference) as Dictionary<string, object>;
        return null;
    }

    object Job(int i) {
        return i < 0 || i >= jobs.Count ? null : ExportProperties(jobs[i]);
    }

    MrqSettingEntry[] ReadConfig(object reference, string[] activeClasses) {
        object config = ExportProperties(reference);
        var settings = Items(Field(config, "Settings")).ToList();
        object output = Field(config, "OutputSetting");
        // The output setting is matched by export index. When Settings does not already reference
        // it, it is inserted first so that it leads the entries.
        if (output != null && !settings.Any(item => Number(item) == Number(output)))
            settings.Insert(0, output);
        var entries = new List<MrqSettingEntry>();
        foreach (object item in settings) {
            var properties = ExportProperties(item) as Dictionary<string, object>;
            if (properties == null) continue;
            string path = ClassPath(item), shortName = ShortClass(path);
            object enabledField = Field(properties, "bEnabled");
            var fields = new List<MrqSettingProperty>();
            foreach (var property in properties)
                if (property.Key != "bEnabled") ReadValue(fields, property.Key, property.Value);
            entries.Add(new MrqSettingEntry {
                class_path = path, label = KnownLabel(shortName), category = KnownCategory(shortName),
                enabled = enabledField == null ? activeClasses != null && activeClasses.Contains(path, StringComparer.Ordinal) : !IsFalse(enabledField),
                enabled_unknown = enabledField == null && activeClasses == null, properties = fields.ToArray()
            });
        }
        return entries.ToArray();
    }

    /// <summary>
    /// Appends a row for every container and every leaf, recursing depth first, with children named
    /// like Name[0] or Name.Key. List and struct rows get no value, and list rows also record
    /// element_count.
    /// </summary>
    void ReadValue(List<MrqSettingProperty> fields, string name, object tagged) {
        var field = new MrqSettingProperty { name = name, label = name };
        fields.Add(field);
        // A name containing Password, Secret, ApiKey or AccessToken, in any case, gets a masked
        // value and is not descended into.
        if (PrivateName(name)) { field.value = "••••"; return; }
        string type = Text(Get(tagged, "__Type"));
        // A tagged value carries __Type and __Value; an untagged value is used as it is, with an
        // empty type.
        object value = Get(tagged, "__Value") ?? tagged;
        var list = value as IList;
        var structure = value as Dictionary<string, object>;
        if (list != null) {
            field.element_count = list.Count;
            for (int i = 0; i < list.Count; i++) ReadValue(fields, name + "[" + i + "]", list[i]);
        } else if (structure != null) {
            // Keys starting with __ are tag metadata and are skipped.
            foreach (var item in structure)
                if (!item.Key.StartsWith("__", StringComparison.Ordinal)) ReadValue(fields, name + "." + item.Key, item.Value);
        } else if (type == "BoolProperty") {
            field.value = IsFalse(value) ? "False" : "True";
        } else if (type == "ObjectProperty" && Number(value) != 0) {
            int index = Number(value);
            field.value = index < 0 ? ObjectPath(importTable, -index, '.') : ObjectPath(exportTable, index, '.');
        } else field.value = Text(value);
    }

    object ExportProperties(object index) {
        int current = Number(index);
        var names = new List<string>();
        // The names.Count bound stops a cyclic OuterIndex chain after one pass over the table.
        while (current > 0 && current <= exportTable.Count && names.Count < exportTable.Count) {
            var row = exportTable[current - 1];
            names.Add(Text(Get(row, "ObjectName")));
            current = Number(Get(row, "OuterIndex"));
        }
        // A chain that leaves the table, points into imports or was cut off by the bound ends with
        // current nonzero, and it resolves to nothing.
        if (names.Count == 0 || current != 0) return null;
        names.Reverse();
        // Names run outermost first: the chain Setting_0 → Config → Queue_0 gives the key
        // Queue_0:Config.Setting_0.
        string key = names[0] + (names.Count > 1 ? ":" + string.Join(".", names.Skip(1)) : "");
        return Properties(Get(exports, key));
    }

    string ClassPath(object reference) {
        int index = Number(reference);
        if (index <= 0 || index > exportTable.Count) return "";
        object row = exportTable[index - 1];
        int classIndex = Number(Get(row, "ClassIndex"));
        if (classIndex < 0) return ObjectPath(importTable, -classIndex, '.');
        if (classIndex > 0) return ObjectPath(exportTable, classIndex, '.');
        // With no class reference, the class is taken from the object name minus a trailing
        // _number, so Setting_12 becomes Setting.
        return Regex.Replace(Text(Get(row, "ObjectName")), @"_\d+$", "");
    }

    /// <summary>
    /// Walks the outer chain within one table, following the absolute OuterIndex, and joins the
    /// names outermost first. An out-of-range index gives an empty string.
    /// </summary>
    static string ObjectPath(IList table, int index, char separator) {
        var names = new List<string>();
        while (index > 0 && index <= table.Count && names.Count < table.Count) {
            object row = table[index - 1];
            names.Add(Text(Get(row, "ObjectName")));
            index = Math.Abs(Number(Get(row, "OuterIndex")));
        }
        names.Reverse(); return string.Join(separator.ToString(), names);
    }

    /// <summary>
    /// Returns the text after the last '.', the whole string when there is no dot, or empty text
    /// for null. For example, A.B.MoviePipelineCameraSetting gives MoviePipelineCameraSetting.
    /// </summary>
    internal static string ShortClass(string path) {
        path = path ?? "";
        return path.Substring(path.LastIndexOf('.') + 1);
    }

    static string KnownLabel(string name) {
        switch (name) {
            case "MoviePipelineOutputSetting": return "输出";
            case "MoviePipelineAntiAliasingSetting": return "抗锯齿";
            case "MoviePipelineGameOverrideSetting": return "游戏重载";
            case "MoviePipelineHighResSetting": return "高分辨率";
            case "MoviePipelineCameraSetting": return "摄像机";
            case "MoviePipelineColorSetting": return "颜色输出";
            case "MoviePipelineConsoleVariableSetting": return "控制台变量";
            case "MoviePipelineBurnInSetting": return "烧入";
            case "MoviePipelineDebugSettings": return "调试选项";
            case "MoviePipelineCommandLineEncoder": return "命令行编码器";
            case "MoviePipelineImageSequenceOutput_PNG": return ".png序列[8位]";
            case "MoviePipelineImageSequenceOutput_JPG": return ".jpg序列[8位]";
            case "MoviePipelineImageSequenceOutput_BMP": return ".bmp序列[8位]";
            case "MoviePipelineImageSequenceOutput_EXR": return ".exr序列[16位]";
            case "MoviePipelineWaveOutput": return ".wav音频";
            case "MoviePipelineDeferredPassBase": return "延迟渲染";
            case "MoviePipelineDeferredPass_PathTracer": return "路径追踪器";
            case "MoviePipelinePanoramicPass": return "全景渲染";
            case "Camera360v3_PASS_MRQ": return "Selvefen Camera 360 Render";
            default: return name;
        }
    }

    /// <summary>
    /// The order of the checks matters. MoviePipelineOutputSetting is caught first because it would
    /// otherwise match Output. Next come names containing Output or Encoder, then Pass or Renderer,
    /// all ignoring case. So MoviePipelineImageSequenceOutput_PNG gives 导出 and
    /// MoviePipelinePanoramicPass gives 渲染.
    /// </summary>
    static string KnownCategory(string name) {
        if (name == "MoviePipelineOutputSetting") return "设置";
        if (name.IndexOf("Output", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("Encoder", StringComparison.OrdinalIgnoreCase) >= 0) return "导出";
        if (name.IndexOf("Pass", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("Renderer", StringComparison.OrdinalIgnoreCase) >= 0) return "渲染";
        return "设置";
    }

    /// <summary>
    /// Property values are stored as objects holding __Value, so this unwraps the named property.
    /// </summary>
    internal static object Field(object properties, string name) {
        return Get(Get(properties, name), "__Value");
    }

    static object Properties(object value) { return Get(Get(value, "Properties"), "__Value"); }

    static IEnumerable<object> Items(object value) {
        return (value as IList ?? new object[0]).Cast<object>();
    }

    static string Text(object value) {
        // Convert.ToString returns empty text for null, which Number reads as 0 and IsFalse does
        // not count as false.
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    static bool IsFalse(object value) {
        string text = Text(value);
        return text == "0" || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase);
    }

    static int Number(object value) {
        int result;
        // int.MinValue maps to 0 just like unparsable text, so callers can negate an import index
        // without overflow.
        return int.TryParse(Text(value), out result) && result != int.MinValue ? result : 0;
    }

    static bool PrivateName(string name) {
        return new[] { "Password", "Secret", "ApiKey", "AccessToken" }.Any(word =>
            name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Only a Dictionary&lt;string, object&gt; is searched. Any other object, a null key or a
    /// missing key gives null, so chained lookups fall through.
    /// </summary>
    static object Get(object obj, string key) {
        var dictionary = obj as Dictionary<string, object>;
        if (dictionary == null || key == null) return null;
        object result;
        return dictionary.TryGetValue(key, out result) ? result : null;
    }
}
