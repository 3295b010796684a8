/*
 * Describe maps a status receipt's phase to a status text and, for rendering and post-processing
 * phases, hands a count, total, observation time and fallback rate to Estimate. Estimate keeps one
 * smoothed rate in instance fields tied to a sample key; a new key, a count that went backwards or
 * an older observation resets it, so the rate only builds up when one instance is reused across
 * polls. Native stitch items are estimated on timeline ticks through DescribeNative, which also
 * appends elapsed time. Receipt times arrive either as text, read by ParseUtc, or as Unix seconds,
 * read by UnixUtc.
 */
using System;
using System.Globalization;
using System.Linq;

// Turns progress receipts into a finish-time estimate, smoothing the observed rate per sample key.
internal sealed class RenderEstimate {
	private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>
	/// count and sampledUtc hold the last observation; rateCount and rateUtc mark where the current
	/// rate window began; rate is the smoothed units per second.
	/// </summary>
	private string sampleKey;
	private long count;
	private long rateCount;
	private DateTime sampledUtc;
	private DateTime rateUtc;
	private double rate;

	public string Describe(RenderJob job, Receipt state, Receipt progress, PostProgress post, bool encodesVideo, DateTime now) {
		if (state == null) return "等待任务开始";
		if (JobFiles.HasSucceeded(state.phase)) {
			DateTime? finished = ParseUtc(state.updated_utc);
			return finished.HasValue ? "实际完成 " + Clock(finished.Value, now) : "已完成";
		}
		if (state.phase == "partial") return "部分全景已保存";
		if (state.phase == "images_ready") return "成品图像已完成";
		if (state.phase == "failed" || state.phase == "cancelled" || state.phase == "interrupted") return "任务已停止";
		if (state.phase == "resuming") return "正在校验断点";
		if (state.phase == "repairing") return "正在推进到缺帧位置并采集";
		if (state.phase == "repair_stitching") return "正在验收和拼接全景";
		if (state.phase == "cancelling") return "正在取消";
		if (state.phase == "rendering") {
			// The reverse branch is taken only when the completed count is known and does not
			// exceed the total.
			if (progress != null && progress.render_reverse && progress.reverse_total > 0
					&& progress.reverse_completed.HasValue
					&& progress.reverse_completed.Value <= progress.reverse_total.Value) {
				return Estimate(job.job_id + "/reverse", progress.reverse_completed.Value, progress.reverse_total.Value,
					UnixUtc(progress.time_utc) ?? now, 0, "倒序渲染", now);
			}
			RenderItem[] jobs = job.jobs ?? new RenderItem[0];
			// job_index is preferred, then jobs_completed; with no progress receipt the first item
			// is assumed.
			int index = progress != null ? progress.job_index ?? progress.jobs_completed : 0;
			if (index >= 0 && index < jobs.Length && jobs[index] != null && jobs[index].mode == "selvefen_stitch") {
				return DescribeNative(job, state, progress, index, now);
			}
			if (progress == null || !(progress.total_frames > 0 && progress.current_frame > 0)) return "正在估算…";
			// Six distinct cube faces of one sequence are estimated as a single run.
			bool faces = jobs.Length == 6 && jobs.All(item => item != null && item.cube_face.HasValue)
				&& jobs.Select(item => item.cube_face.Value).Distinct().Count() == 6
				&& jobs.All(item => item.sequence == jobs[0].sequence) && index >= 0 && index < jobs.Length;
			int total = progress.total_frames.Value;
			int current = progress.current_frame.Value;
			if (current > total) return "等待渲染进度";
			string key = job.job_id + "/ue/" + (faces ? "faces" : index.ToString(CultureInfo.InvariantCulture));
			if (faces) {
				// Faces run one after another, so with 100 frames per face, index 2 and frame 40
				// this becomes 240 of 600.
				current += index * total;
				total *= jobs.Length;
			}
			// Items other than the last get the per-task scope; the last item, or the combined
			// faces run, is labelled by whether a post-processing plan follows.
			string scope = !faces && index + 1 < jobs.Length ? "当前任务"
				: String.IsNullOrEmpty(job.post_config) ? "" : "离屏渲染";
			return Estimate(key, current, total, UnixUtc(progress.time_utc) ?? now, progress.render_fps ?? 0,
				scope, now);
		}
		if (state.phase == "postprocessing" || state.phase == "encoding_mp4") {
			bool encoding = state.phase == "encoding_mp4";
			if (post == null) return encoding ? "等待视频编码进度" : "等待后处理进度";
			if (post.Kind == "Encoding") return "编码中 · 等待帧进度";
			DateTime? started = ParseUtc(state.updated_utc);
			double fallback = 0;
			// For stitching, the fallback rate is panoramas done since the status update, e.g. 30
			// panoramas 60 seconds later gives 0.5 per second; it needs more than one second to
			// avoid a spike.
			if (post.Kind == "Stitched" && started.HasValue) {
				double seconds = (post.ObservedUtc - started.Value).TotalSeconds;
				if (seconds > 1) fallback = post.Count / seconds;
			}
			return Estimate(job.job_id + "/" + state.phase + "/" + post.Kind, post.Count, post.Total,
				post.ObservedUtc, fallback,
				encoding ? "MP4 合成" : post.Kind == "Stitched" && encodesVideo ? "全景拼接" : "", now);
		}
		return "等待渲染开始";
	}

	private string DescribeNative(RenderJob job, Receipt state, Receipt progress, int index, DateTime now) {
		DateTime? started = ParseUtc(state.updated_utc);
		DateTime? observed = progress != null ? UnixUtc(progress.time_utc) : null;
		string text = "正在准备渲染";
		if (progress != null
				&& !(observed.HasValue && started.HasValue && observed.Value < started.Value.AddSeconds(-2))) {
			long ticks = progress.native_timeline_ticks ?? -1;
			long totalTicks = progress.native_timeline_total_ticks ?? 0;
			// While the output index is still below the reused-slice count, slices are being
			// restored rather than rendered.
			if (progress.reused_slices > 0 && (progress.native_output_index ?? -1) < progress.reused_slices) {
				text = "正在恢复切片";
			} else if (observed.HasValue && totalTicks > 0 && ticks >= 0 && ticks <= totalTicks) {
				// The key includes the tick total and status update time, so a restarted or
				// resized timeline starts a fresh sample.
				string key = job.job_id + "/timeline/" + index + "/" + totalTicks + "/" + state.updated_utc;
				string scope = index + 1 < job.jobs.Length ? "当前渲染项" : "全景渲染";
				// A six-second window keeps the rate from being recomputed on every small tick
				// advance.
				text = Estimate(key, ticks, totalTicks, observed.Value, 0, scope, now, 6);
			} else {
				text = progress.current_frame > 0 ? "正在采集切片 · 缺少估算数据" : "正在估算…";
			}
		}
		// Elapsed time is appended only when the start time is not in the future.
		return started.HasValue && now >= started.Value ? text + " · 已用 " + Duration(now - started.Value) : text;
	}

	private string Estimate(string key, long current, long total, DateTime observed, double fallbackRate,
			string scope, DateTime now, double rateWindowSeconds = 0) {
		// At or past the total there is nothing left to estimate, only a finishing message.
		if (current >= total) return scope == "" ? "正在校验或写入成品" : scope + "正在收尾";
		// A new key, a count that went backwards or an older observation means a different or
		// restarted stream, so the sample restarts from the fallback rate.
		if (sampleKey != key || current < count || observed < sampledUtc) {
			sampleKey = key;
			rateCount = count = current;
			rateUtc = sampledUtc = observed;
			rate = fallbackRate;
		} else if (current > count && observed > sampledUtc) {
			double seconds = (observed - rateUtc).TotalSeconds;
			// With the default window of zero, every advance updates the rate.
			if (seconds >= rateWindowSeconds) {
				double sample = (current - rateCount) / seconds;
				// Exponential smoothing: an old rate of 2.0 and a new sample of 4.0 give 0.65 ×
				// 2.0 + 0.35 × 4.0 = 2.7.
				rate = rate > 0 ? 0.65 * rate + 0.35 * sample : sample;
				rateCount = current;
				rateUtc = observed;
			}
			// The count advances even when the window has not elapsed, so the next rate sample
			// still measures from rateUtc.
			count = current;
			sampledUtc = observed;
		}
		if (rate <= 0 && fallbackRate > 0) rate = fallbackRate;
		// More than 18 seconds without a new sample is shown as waiting rather than a stale
		// estimate.
		if ((now - sampledUtc).TotalSeconds > 18) return "等待进度更新";
		if (rate <= 0 || Double.IsNaN(rate) || Double.IsInfinity(rate)) return "正在估算…";
		double remaining = (total - current) / rate;
		// Anything over 90 days is treated as not yet estimable.
		if (remaining > TimeSpan.FromDays(90).TotalSeconds) return "正在估算…";
		// The finish time counts from the earlier of the sample time and now: 120 units left at 2
		// per second finishes 60 seconds after the sample.
		DateTime finish = (sampledUtc < now ? sampledUtc : now).AddSeconds(Math.Ceiling(remaining));
		if (finish <= now) return "等待进度更新";
		// Remaining time is rounded up and never shown below one second.
		TimeSpan left = TimeSpan.FromSeconds(Math.Max(1, Math.Ceiling((finish - now).TotalSeconds)));
		return (scope == "" ? "" : scope + " ") + Clock(finish, now) + " 结束 · 剩余约 " + Duration(left);
	}

	private static string Duration(TimeSpan duration) {
		if (duration.TotalDays >= 1) return duration.Days + " 天 " + duration.Hours + " 小时";
		if (duration.TotalHours >= 1) return duration.Hours + " 小时 " + duration.Minutes + " 分";
		// Under an hour, the Minutes component is the whole minute count.
		if (duration.Minutes > 0) return duration.Minutes + " 分 " + duration.Seconds + " 秒";
		return duration.Seconds + " 秒";
	}

	private static DateTime? ParseUtc(string value) {
		DateTime parsed;
		// RoundtripKind keeps a Z or offset suffix; text without either is treated as local time
		// by ToUniversalTime.
		if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) return null;
		return parsed.ToUniversalTime();
	}

	private static DateTime? UnixUtc(double? seconds) {
		// The negated comparisons also reject NaN, which fails every comparison.
		if (!seconds.HasValue || !(seconds.Value >= 0) || !(seconds.Value < 4102444800d)) return null;
		return Epoch.AddSeconds(seconds.Value);
	}

	private static string Clock(DateTime time, DateTime now) {
		DateTime local = time.ToLocalTime();
		// The date is shown only when the finish falls on a different local day than now.
		return local.ToString(local.Date == now.ToLocalTime().Date ? "HH:mm:ss" : "MM-dd HH:mm:ss",
			CultureInfo.InvariantCulture);
	}
}
