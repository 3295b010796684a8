/*
 * Turns a job's submitted MRQ settings and the values observed at run time into display text, with
 * a one-line summary and a longer report for each of three groups: anti-aliasing, game overrides
 * and high resolution. Describe starts from the submitted dictionaries, swapping in a uniquely
 * matching shot's own ones where there is one. It then takes the run-time ones when present,
 * compares the two as formatted text, and builds status wording plus reports. Every lookup goes
 * through Value and Text, so numbers and flags are compared and shown as invariant-culture
 * strings, and missing keys or dictionaries read as empty text.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

internal sealed class MrqSettingsView
{
    /// <summary>
    /// Parallel arrays: a method resolved to position i in AliasKeys, or a numeric method i, is
    /// shown as AliasNames[i].
    /// </summary>
    private static readonly string[] AliasNames = { "无", "FXAA", "TAA", "MSAA", "TSR", "SMAA" };
    private static readonly string[] AliasKeys = { "none", "fxaa", "taa", "msaa", "tsr", "smaa" };

    public string AntiAliasing;
    public string GameOverrides;
    public string HighResolution;
    public string AntiAliasingDetails;
    public string GameOverrideDetails;
    public string HighResolutionDetails;

    /// <summary>
    /// Returns the single enabled shot whose outer and inner names both equal the request and whose
    /// number agrees, where a missing number on either side counts as agreeing; zero or several
    /// matches give null. For example, two enabled shots with the same names numbered 1 and 2
    /// resolve for number 2 but give null when number is null.
    /// </summary>
    internal static MrqShotSettings FindShot(
        MrqSettings settings, string outer, string inner, int? number)
    {
        if (settings == null || settings.shots == null)
        {
            return null;
        }
        var matches = settings.shots.Where(shot => shot != null && shot.enabled
            && shot.outer == outer && shot.inner == inner
            && (!number.HasValue || !shot.shot_number.HasValue || shot.shot_number == number)).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    public static MrqSettingsView Describe(RenderItem item, Receipt progress, Receipt state = null)
    {
        // Graph-driven items are reported unavailable before any settings are read, whether they
        // are marked by renderer or by a non-blank graph.
        if (item != null && (item.renderer == "graph" || !string.IsNullOrWhiteSpace(item.graph)))
        {
            return Unavailable("由 UE 电影渲染图管理");
        }
        var submitted = item == null ? null : item.mrq_settings;
        var running = progress == null ? null : progress.mrq_runtime;
        if (submitted == null && running == null)
        {
            // The run-time error takes precedence over the item's own settings error; with
            // neither, the plain not-recorded text is used.
            var error = progress == null ? null : progress.mrq_runtime_error;
            if (string.IsNullOrEmpty(error) && item != null)
            {
                error = item.mrq_settings_error;
            }
            return Unavailable(string.IsNullOrEmpty(error)
                ? "任务未记录 MRQ 参数"
                : "读取 MRQ 参数失败" + Environment.NewLine + error);
        }
        var aa = submitted == null ? null : submitted.anti_aliasing;
        var hr = submitted == null ? null : submitted.high_resolution;
        if (submitted != null && submitted.shots != null && progress != null)
        {
            // Outer and inner names are deliberately reused between MRQ cameras. Match
            // both names to the rendered clip's explicit camera cut instead of choosing an
            // arbitrary first match and recording the wrong per-shot overrides.
            var shot = FindShot(submitted, progress.subsequence, progress.camera, progress.shot_number);
            // Without a unique match the job-wide anti-aliasing and high-resolution values stay;
            // game overrides are never taken per shot.
            if (shot != null)
            {
                aa = shot.anti_aliasing;
                hr = shot.high_resolution;
            }
        }
        var go = submitted == null ? null : submitted.game_overrides;
        // With no run-time values, each run-side dictionary falls back to the submitted one so the
        // reports still list settings, while the Differs flags below stay false.
        var runAA = running == null ? aa : running.anti_aliasing;
        var runGO = running == null ? go : running.game_overrides;
        var runHR = running == null ? hr : running.high_resolution;
        var checks = running == null ? new MrqConsoleCheck[0] : (running.console_checks ?? new MrqConsoleCheck[0]);
        var aaDiffers = running != null && Differs(aa, runAA);
        var goDiffers = running != null && Differs(go, runGO);
        var hrDiffers = running != null && Differs(hr, runHR);
        // Sample auditing is on only when the run recorded actual subsamples; mismatches compare
        // formatted text, so a double 16.0 against an integer 16 still agrees because Text prints
        // both as 16.
        var sampleAudit = !string.IsNullOrEmpty(Value(runHR, "actual_subsamples"));
        var tileMismatch = sampleAudit && Value(runHR, "actual_subsamples")
            != Value(runHR, "expected_subsamples");
        var burleyMismatch = !string.IsNullOrEmpty(Value(runHR, "actual_burley_samples"))
            && Value(runHR, "actual_burley_samples") != Value(runHR, "burley_sample_count");
        // Counts console checks reported as not matching; this feeds only the game-override
        // status.
        var mismatches = checks.Count(check => !check.matches);
        // Submission status is separate from UE-observed values. Completion keeps this
        // wording, while a transition failure or running write failure never leaves it.
        var observed = progress != null && !string.IsNullOrEmpty(progress.mrq_runtime_error)
            ? "运行核验失败"
            : state != null && JobFiles.HasEnded(state.phase) ? "任务结束前未取得运行值" : "已提交，等待运行核验";
        // Status precedence: with no run values the submission wording is used; otherwise a
        // difference wins, then a submitted dictionary that agrees, then the plain read text.
        var aaStatus = running == null ? observed : aaDiffers ? "运行值与提交不同" : aa != null ? "运行配置与提交一致" : "运行配置已读取";
        if (Flag(runAA, "temporal_aa_disabled_by_tiling"))
        {
            aaStatus += " · 瓦片渲染时 UE 关闭时域抗锯齿";
        }
        var goStatus = running == null ? observed
            : goDiffers ? "运行值与提交不同"
            : mismatches > 0 ? "有 " + mismatches + " 项运行值不同"
            : checks.Length > 0 ? "已核验 " + checks.Length + " 项控制台参数" : "运行配置已读取";
        // The missing-values case is checked first, even ahead of the no-run case; tiling is
        // reported as applied only when selvefen_frame_tiles is set and neither sample count
        // disagrees, and that outranks hrDiffers.
        var hrStatus = runHR == null ? "任务未记录高分辨率参数"
            : running == null ? observed
            : !string.IsNullOrEmpty(Value(runHR, "selvefen_frame_tiles")) && !tileMismatch && !burleyMismatch
            ? "本次桌面分块已应用"
            : hrDiffers || tileMismatch || burleyMismatch ? "运行值有差异" : sampleAudit ? "瓦片与采样计数已核验" : "运行配置已读取";
        var aaText = aaStatus + Environment.NewLine + Environment.NewLine + AntiAliasingReport(runAA);
        var goText = goStatus + Environment.NewLine + Environment.NewLine + GameReport(runGO);
        var hrText = hrStatus + Environment.NewLine + Environment.NewLine
            + HighResolutionReport(runHR);
        // Submitted values are appended only when they differ, so a job that agrees shows a single
        // report per group.
        if (aaDiffers)
        {
            aaText += Environment.NewLine + Environment.NewLine + "提交值" + Environment.NewLine
                + AntiAliasingReport(aa);
        }
        if (goDiffers)
        {
            goText += Environment.NewLine + Environment.NewLine + "提交值" + Environment.NewLine
                + GameReport(go);
        }
        if (hrDiffers)
        {
            hrText += Environment.NewLine + Environment.NewLine + "提交值" + Environment.NewLine
                + HighResolutionReport(hr);
        }
        if (running != null && checks.Length > 0)
        {
            goText += Environment.NewLine + Environment.NewLine + "UE 运行值核验" + Environment.NewLine
                + string.Join(Environment.NewLine, checks.Select(check => check.name
                    + "    预期 " + Number(check.expected) + "    实际 " + Number(check.actual)
                    + (check.matches ? "    一致" : "    不一致")));
        }
        // Reached only without run values; the error is repeated in all three reports because each
        // group is shown separately.
        if (running == null && progress != null && !string.IsNullOrEmpty(progress.mrq_runtime_error))
        {
            aaText += Environment.NewLine + Environment.NewLine + progress.mrq_runtime_error;
            goText += Environment.NewLine + Environment.NewLine + progress.mrq_runtime_error;
            hrText += Environment.NewLine + Environment.NewLine + progress.mrq_runtime_error;
        }
        return new MrqSettingsView
        {
            AntiAliasing = aaStatus + (runAA == null ? "" : " · " + AliasMethod(runAA)
                + " · 空间 " + Value(runAA, "spatial_sample_count")
                + " · 临时 " + Value(runAA, "temporal_sample_count")),
            GameOverrides = goStatus + (runGO == null ? "" : !Flag(runGO, "enabled")
                ? " · 已关闭" : " · " + Streaming(runGO)
                + " · LOD0 " + Switch(runGO, "use_lod_zero")
                + " · 禁用 HLOD " + Switch(runGO, "disable_hlods")),
            HighResolution = hrStatus + (runHR == null ? "" : " · " + Tiles(runHR)
                + " · 重叠 " + Overlap(runHR)),
            AntiAliasingDetails = aaText,
            GameOverrideDetails = goText,
            HighResolutionDetails = hrText
        };
    }

    private static MrqSettingsView Unavailable(string text)
    {
        // The summary keeps only the first line; TrimEnd drops the carriage return that is left
        // behind when Environment.NewLine is CR LF, as in the error text built in Describe.
        var first = text.Split('\n')[0].TrimEnd();
        return new MrqSettingsView
        {
            AntiAliasing = first,
            GameOverrides = first,
            HighResolution = first,
            AntiAliasingDetails = text,
            GameOverrideDetails = text,
            HighResolutionDetails = text
        };
    }

    private static bool Differs(Dictionary<string, object> expected,
        Dictionary<string, object> actual)
    {
        // Only keys present in the submitted dictionary are compared, so extra run-time keys never
        // count as a difference; a missing run key reads as empty text and so differs unless the
        // submitted value also formats as empty.
        return expected != null && (actual == null || expected.Any(pair =>
            !string.Equals(Text(pair.Value), Value(actual, pair.Key), StringComparison.Ordinal)));
    }

    private static string AntiAliasingReport(Dictionary<string, object> values)
    {
        if (values == null)
        {
            return "此任务未记录抗锯齿参数。";
        }
        return string.Join(Environment.NewLine, new[]
        {
            "抗锯齿方法    " + AliasMethod(values),
            "重载抗锯齿    " + Switch(values, "override_anti_aliasing"),
            "空间采样数    " + Value(values, "spatial_sample_count"),
            "临时采样数    " + Value(values, "temporal_sample_count"),
            "使用镜头切换作为暖场    " + Switch(values, "use_camera_cut_for_warm_up"),
            "渲染暖场帧    " + Switch(values, "render_warm_up_frames"),
            "渲染暖场数    " + Value(values, "render_warm_up_count"),
            "引擎暖场数    " + Value(values, "engine_warm_up_count")
        });
    }

    private static string GameReport(Dictionary<string, object> values)
    {
        if (values == null)
        {
            return "此任务未记录游戏覆盖参数。";
        }
        // Any value for enabled other than a case-insensitive True, including a missing key,
        // reports the overrides as off.
        if (!Flag(values, "enabled"))
        {
            return "游戏覆盖已在 UE 中关闭。";
        }
        var gameMode = Value(values, "game_mode");
        return string.Join(Environment.NewLine, new[]
        {
            "游戏模式重载    " + (string.IsNullOrWhiteSpace(gameMode) ? "关卡默认" : gameMode),
            "过场动画质量设置    " + Switch(values, "cinematic_quality_settings"),
            "纹理流送    " + Streaming(values),
            "使用 LOD0    " + Switch(values, "use_lod_zero"),
            "禁用 HLOD    " + Switch(values, "disable_hlods"),
            "高质量阴影    " + Switch(values, "use_high_quality_shadows"),
            "阴影距离范围    " + Value(values, "shadow_distance_scale"),
            "阴影半径阈值    " + Value(values, "shadow_radius_threshold"),
            "视距范围    " + Override(values, "override_view_distance_scale", "view_distance_scale"),
            "清空草地流送    " + Switch(values, "flush_grass_streaming"),
            "草地裁剪距离比例    " + Override(values, "override_grass_cull_distance_scale",
                "grass_cull_distance_scale"),
            "草地密度比例    " + Override(values, "override_grass_density_scale", "grass_density_scale"),
            "清空流送管理器    " + Switch(values, "flush_streaming_managers"),
            "虚拟纹理反馈系数    " + Override(values, "override_virtual_texture_feedback_factor",
                "virtual_texture_feedback_factor")
        });
    }

    private static string HighResolutionReport(Dictionary<string, object> values)
    {
        if (values == null)
        {
            return "此任务未记录高分辨率参数。";
        }
        // The Burley count is listed with a note when the subsurface override is off; the audit
        // lines below are added only when the run recorded actual sample values.
        var text = string.Join(Environment.NewLine, new[]
        {
            "瓦片数量    " + Tiles(values),
            "纹理锐度偏差    " + Value(values, "texture_sharpness_bias"),
            "重叠比率    " + Overlap(values),
            "覆盖次表面散射    " + Switch(values, "override_sub_surface_scattering"),
            "Burley 采样数    " + Value(values, "burley_sample_count")
            + (Flag(values, "override_sub_surface_scattering") ? "" : "（覆盖关闭）"),
            "为每个瓦片分配历史    " + Switch(values, "allocate_history_per_tile"),
            "分页到系统内存    " + Switch(values, "page_to_system_memory")
        });
        if (!string.IsNullOrEmpty(Value(values, "actual_subsamples")))
        {
            text += Environment.NewLine + Environment.NewLine + "每输出帧总子采样    预期 "
                + Value(values, "expected_subsamples") + "    UE 运行值 "
                + Value(values, "actual_subsamples");
        }
        if (!string.IsNullOrEmpty(Value(values, "actual_burley_samples")))
        {
            text += Environment.NewLine + "Burley 采样    UE 运行值 "
                + Value(values, "actual_burley_samples");
        }
        return text;
    }

    /// <summary>
    /// Explicit grid columns and rows take precedence, so 4 and 2 give 4 × 2 with 8 tiles;
    /// otherwise tile_count is treated as a square, so 3 gives 3 × 3 with 9, computed in long; 1 is
    /// labelled as the whole frame, and a missing or non-positive count gives a dash.
    /// </summary>
    private static string Tiles(Dictionary<string, object> values)
    {
        int columns;
        int rows;
        if (int.TryParse(Value(values, "grid_columns"), out columns)
            && int.TryParse(Value(values, "grid_rows"), out rows)
            && columns > 0 && rows > 0)
        {
            return columns + " × " + rows + "（" + (columns * rows) + " 块，桌面设置）";
        }
        int count;
        if (!int.TryParse(Value(values, "tile_count"), out count) || count <= 0)
        {
            return "—";
        }
        if (count != 1)
        {
            return count + " × " + count + "（" + ((long)count * count) + " 块）";
        }
        return "1 × 1（整帧）";
    }

    private static string Overlap(Dictionary<string, object> values)
    {
        double overlap;
        // Parsed with the invariant culture, which matches how Text formats doubles; a ratio of
        // 0.125 shows as 12.5%.
        if (!double.TryParse(Value(values, "overlap_ratio"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out overlap))
        {
            return "—";
        }
        return Number(overlap * 100.0) + "%";
    }

    private static string AliasMethod(Dictionary<string, object> values)
    {
        var overridden = Flag(values, "override_anti_aliasing");
        // The project method is shown unless the override flag is set. For example, TemporalAA
        // lowers to temporalaa, is renamed taa below and maps to index 2; a numeric string such as
        // 3 is used directly as an index.
        var method = Value(values, overridden ? "anti_aliasing_method" : "project_method").ToLowerInvariant();
        // Strips an enum prefix and the underscore after it, for example "AAM_TSR" becomes "tsr".
        if (method.StartsWith("aam", StringComparison.Ordinal))
        {
            method = method.Substring(3).TrimStart('_');
        }
        else if (method.StartsWith("aa", StringComparison.Ordinal))
        {
            method = method.Substring(2);
        }
        if (method == "temporalaa")
        {
            method = "taa";
        }
        int index;
        if (!int.TryParse(method, out index))
        {
            index = Array.IndexOf(AliasKeys, method);
        }
        // Out-of-range numbers and unknown keys are shown as the processed text, and an empty
        // result for a non-overridden method shows the follow-project text alone.
        var name = index >= 0 && index < AliasNames.Length ? AliasNames[index] : method;
        return overridden ? "覆盖 " + name : (string.IsNullOrEmpty(name) ? "跟随工程" : "跟随工程 " + name);
    }

    private static string Streaming(Dictionary<string, object> values)
    {
        var mode = Value(values, "texture_streaming");
        // Matching is exact and case-sensitive; any other mode, including empty, reads as
        // following the project.
        switch (mode)
        {
            case "disabled": return "禁用流送";
            case "fullyload": return "完整加载使用的纹理";
            default: return "跟随工程";
        }
    }

    private static string Override(Dictionary<string, object> values, string enabled, string name)
    {
        // The value is shown only when its paired enabled flag is true.
        return Flag(values, enabled) ? Value(values, name) : "跟随工程";
    }

    private static string Switch(Dictionary<string, object> values, string name)
    {
        return Flag(values, name) ? "开启" : "关闭";
    }

    private static bool Flag(Dictionary<string, object> values, string name)
    {
        // A bool true formats as True through Text, and string values match without regard to
        // case.
        return string.Equals(Value(values, name), "True", StringComparison.OrdinalIgnoreCase);
    }

    private static string Value(Dictionary<string, object> values, string name)
    {
        object value;
        // Null dictionaries and missing keys both give empty text rather than null, so callers can
        // compare and concatenate without checks.
        return values != null && values.TryGetValue(name, out value) ? Text(value) : "";
    }

    private static string Text(object value)
    {
        // Doubles and decimals go through Number, so 2.0 and 2.0m both print as 2; other values,
        // integers and bools included, use invariant-culture conversion.
        if (value is double) return Number((double)value);
        if (value is decimal) return Number((double)(decimal)value);
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static string Number(double value)
    {
        // At most six decimal places, with trailing zeros, the bare point and grouping dropped:
        // 1234.5 gives 1234.5 and 0.3333333 gives 0.333333.
        return value.ToString("0.######", CultureInfo.InvariantCulture);
    }
}
