/*
 * Describes the job manifest that the engine plugin hands over in job.json. RenderPlan holds the
 * map, manifest, post-processing config, image items and optional capabilities; RenderJob extends
 * it with identity, editor, GPU and recovery fields. JobFiles.ValidateLocation checks
 * schema_version, job_id and project before the job folder path is accepted. WithCudaMono returns
 * a shallow copy whose plan fields come from the cuda_mono alternative, leaving the original job's
 * own fields unchanged.
 */
using System;

/// <summary>一个 CUDA 单目候选计划及其本机可执行性诊断。</summary>
sealed class CudaMonoOption
{
    /// <summary>仅在 issue 为空时存在；它是当前统一任务的完整替代计划。</summary>
    public RenderPlan plan { get; set; }

    /// <summary>不可提交或不可继续时的用户可读原因。</summary>
    public string issue { get; set; }
}

/// <summary>单个附加渲染方式；issue 为空时可提交。</summary>
sealed class RenderOptionCapability
{
    /// <summary>
    /// Capability state reported by the plugin; the issue text explains why the option cannot be
    /// used.
    /// </summary>
    public bool enabled { get; set; }
    public string issue { get; set; }
}

/// <summary>UE 插件提供的逆序渲染开关与本轮当前帧范围。</summary>
sealed class ReverseRenderOption
{
    /// <summary>
    /// first and last are nullable and may be absent.
    /// </summary>
    public bool enabled { get; set; }
    public string issue { get; set; }
    public int? first { get; set; }
    public int? last { get; set; }
}

/// <summary>
/// UE 插件向 SelvefenRender 交付的任务清单。字段名即跨语言契约本身，不得随意更改。
/// </summary>
class RenderPlan
{
    public string map { get; set; }
    public string manifest { get; set; }
    public string manifest_sha256 { get; set; }
    public string post_config { get; set; }
    /// <summary>
    /// One entry per image product; RenderTaskSnapshot clamps its progress index into this array
    /// and leaves the item unset when it is null or empty.
    /// </summary>
    public RenderItem[] jobs { get; set; }
    public RenderOptionCapability frame_tiling { get; set; }
    public RenderOptionCapability stereo_cuda { get; set; }
    public ReverseRenderOption reverse_render { get; set; }
}

/// <summary>
/// 从 job.json 读取的顶层任务。
/// </summary>
sealed class RenderJob : RenderPlan
{
    /// <summary>
    /// ValidateLocation accepts only 1.
    /// </summary>
    public int schema_version { get; set; }
    /// <summary>
    /// ValidateLocation requires exactly 32 lowercase hex characters. The job folder is named after
    /// this id.
    /// </summary>
    public string job_id { get; set; }
    /// <summary>
    /// Must be an absolute path to the project file. The job folder is derived from its directory
    /// as Saved\\SelvefenRender\\&lt;job_id&gt;.
    /// </summary>
    public string project { get; set; }
    public int editor_pid { get; set; }
    public long editor_creation_time { get; set; }
    public bool review_required { get; set; }
    public string agent_request_id { get; set; }
    public AgentRenderPlan agent_render { get; set; }
    public int recovery_protocol { get; set; }
    public string editor_exe { get; set; }
    public string worker_exe { get; set; }
    public string reopen_map { get; set; }
    public bool reopen_editor { get; set; }
    public bool editor_offscreen { get; set; }
    public string restore_manifest { get; set; }
    public string restore_manifest_sha256 { get; set; }
    public int gpu_index { get; set; }
    public int min_free_vram_mib { get; set; }
    public MrqSettingEntry[] mrq_available { get; set; }
    public CudaMonoOption cuda_mono { get; set; }
    public string standard_issue { get; set; }
    public string repair_source { get; set; }
    public string repair_plan_sha256 { get; set; }

    /// <summary>用同一请求中的可选 CUDA 单目候选生成交接工程的当前执行计划。不会原地修改原任务。</summary>
    public RenderJob WithCudaMono()
    {
        // No alternative plan means no copy can be built. A missing cuda_mono gives the
        // plugin-update message; otherwise its issue text, or a generic message when that is null,
        // is used.
        var alternative = cuda_mono == null ? null : cuda_mono.plan;
        if (alternative == null)
            throw new InvalidOperationException(
                cuda_mono == null
                    ? "请更新 UE 插件后重新提交 CUDA 单目任务。"
                    : cuda_mono.issue ?? "此任务无法应用 CUDA 单目全景。");
        // Shallow copy: identity, editor and GPU fields, along with reference fields such as
        // agent_render and mrq_available, are shared with the original.
        var copy = (RenderJob)MemberwiseClone();
        copy.map = alternative.map;
        copy.manifest = alternative.manifest;
        copy.manifest_sha256 = alternative.manifest_sha256;
        copy.post_config = alternative.post_config;
        // The jobs array is shared with alternative, not copied; editing an item through the copy
        // also changes the plan's item.
        copy.jobs = alternative.jobs;
        // The capability objects are replaced wholesale, so the copy reports the alternative's
        // capabilities even when they are null.
        copy.frame_tiling = alternative.frame_tiling;
        copy.stereo_cuda = alternative.stereo_cuda;
        copy.reverse_render = alternative.reverse_render;
        return copy;
    }
}

/// <summary>插件代理请求的投影方式、渲染顺序与帧范围。</summary>
sealed class AgentRenderPlan
{
    public string projection { get; set; }
    public string render_order { get; set; }
    public int? frame_start { get; set; }
    public int? frame_end { get; set; }
}


/// <summary>
/// 一个图像产品及其 MRQ 设置。
/// </summary>
sealed class RenderItem
{
    public string name { get; set; }
    public string map { get; set; }
    public string mode { get; set; }
    public string sequence { get; set; }
    public string sequence_name { get; set; }
    public string output_root { get; set; }
    public string fps { get; set; }
    public int width { get; set; }
    public int height { get; set; }
    public int capture_width { get; set; }
    public int capture_height { get; set; }
    /// <summary>
    /// Nullable; absent for items that are not cube faces.
    /// </summary>
    public int? cube_face { get; set; }
    public string[] settings { get; set; }
    public string graph { get; set; }
    public string renderer { get; set; }
    public string projection { get; set; }
    public bool? stereo { get; set; }
    public string stereo_layout { get; set; }
    public int? frame_start { get; set; }
    public int? frame_end { get; set; }
    public MrqSettings mrq_settings { get; set; }
    public string mrq_settings_error { get; set; }
    public MrqShotReference[] shots { get; set; }
}
