/*
 * Plain property-bag types that hold MRQ render settings: job-wide dictionaries of anti-aliasing,
 * game-override and high-resolution values, per-shot copies keyed by outer and inner names,
 * setting entries with their properties, and console checks that pair an expected number with an
 * actual one. The settings view reads the three dictionaries by string key, so what they hold is
 * open-ended rather than typed.
 */
using System.Collections.Generic;

internal sealed class MrqSettings
{
    public Dictionary<string, object> anti_aliasing { get; set; }
    public Dictionary<string, object> game_overrides { get; set; }
    public Dictionary<string, object> high_resolution { get; set; }
    public MrqShotSettings[] shots { get; set; }
    public MrqConsoleCheck[] console_checks { get; set; }
    public MrqSettingEntry[] entries { get; set; }
}

internal sealed class MrqShotReference
{
    public string outer { get; set; }
    public string inner { get; set; }
    public bool enabled { get; set; }
}

internal sealed class MrqShotSettings
{
    public string outer { get; set; }
    public string inner { get; set; }
    public bool enabled { get; set; }
    /// <summary>
    /// Nullable: in the settings view's shot lookup, a shot with no number matches any requested
    /// number, and a request with no number matches any shot.
    /// </summary>
    public int? shot_number { get; set; }
    public Dictionary<string, object> anti_aliasing { get; set; }
    public Dictionary<string, object> high_resolution { get; set; }
    public MrqSettingEntry[] entries { get; set; }
}

internal sealed class MrqSettingEntry
{
    public string class_path { get; set; }
    public string label { get; set; }
    public string category { get; set; }
    public bool enabled { get; set; }
    public bool enabled_unknown { get; set; }
    public bool runtime_default { get; set; }
    public string tool_tip { get; set; }
    public MrqSettingProperty[] properties { get; set; }
}

internal sealed class MrqSettingProperty
{
    public string name { get; set; }
    public string label { get; set; }
    public string category { get; set; }
    public string value { get; set; }
    public string edit_condition { get; set; }
    public string tool_tip { get; set; }
    public int? element_count { get; set; }
}

internal sealed class MrqProjectCatalog
{
    public string project { get; set; }
    public string engine { get; set; }
    public MrqSettingEntry[] entries { get; set; }
}

internal sealed class MrqRuntimeRecord
{
    public string job_id { get; set; }
    public int job_index { get; set; }
    public int shot_number { get; set; }
    public string outer { get; set; }
    public string inner { get; set; }
    public double time_utc { get; set; }
    public MrqSettings settings { get; set; }
}

internal sealed class MrqConsoleCheck
{
    public string name { get; set; }
    public double expected { get; set; }
    public double actual { get; set; }
    /// <summary>
    /// Set with each check; the settings view counts checks where this is false and never
    /// recomputes it from expected and actual.
    /// </summary>
    public bool matches { get; set; }
}
