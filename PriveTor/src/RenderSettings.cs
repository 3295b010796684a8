/*
 * Describe picks a renderer label in priority order: cube face or cuda, then graph, then Camera360
 * detected by renderer name or a setting ending in the camera class, otherwise plain MRQ. For
 * Camera360 without a recorded stereo flag it reads camera fields from queue.utxt in the job
 * folder, and a successful read also replaces the projection and layout with manifest values or
 * their defaults. Choice maps a value to a display label by numeric index or normalized name.
 */
using System;
using System.Linq;

// Summarizes a render item's renderer and, for Camera360, its projection and stereo layout.
internal static class RenderSettings {
	private const string CameraClass = "Camera360v3_PASS_MRQ";
	private static readonly string[] Projections = new[] { "projection2d", "projection360", "vr180",
		"fulldome", "cylindrical", "spherical" };
	private static readonly string[] Layouts = new[] { "sidebyside", "topbottom", "separate" };

	public static string Describe(string folder, RenderItem job, int index) {
		if (job == null) return "";
		if (job.cube_face != null || job.renderer == "cuda") return "CUDA · 360° 全景 · 单目";
		if (job.renderer == "graph" || !String.IsNullOrEmpty(job.graph)) return "UE 电影渲染图";
		bool camera360 = job.renderer == "camera360" || (job.settings ?? new string[0])
			.Any(setting => setting != null && setting.EndsWith("." + CameraClass, StringComparison.Ordinal));
		if (!camera360) return "UE 影片渲染队列";
		string projection = job.projection, layout = job.stereo_layout;
		bool? stereo = job.stereo;
		// Recorded projection and layout are kept as they are unless stereo is missing and the
		// manifest provides camera values.
		if (!stereo.HasValue) {
			string error;
			var manifest = MrqManifest.TryLoad(System.IO.Path.Combine(folder, "queue.utxt"),
				null, out error);
			var values = manifest == null ? null : manifest.ReadCamera(index, CameraClass);
			if (values != null) {
				object raw = MrqManifest.Field(values, "Stereo");
				string text = Convert.ToString(raw);
				// Null or "0" means mono and "1" means stereo; other text must parse as a boolean,
				// or stereo stays unknown.
				if (raw == null || text == "0") stereo = false;
				else if (text == "1") stereo = true;
				else { bool parsed; if (Boolean.TryParse(text, out parsed)) stereo = parsed; }
				projection = Convert.ToString(MrqManifest.Field(values, "ProjectionType")
					?? "projection360");
				layout = Convert.ToString(MrqManifest.Field(values, "StitchingType") ?? "topbottom");
			}
		}
		if (!stereo.HasValue) return "Camera360 · 单目或双目未记录";
		string projectionLabel = Choice(projection, Projections,
			new[] { "2D", "360° 全景", "VR180", "穹幕", "柱面", "球面" });
		// The layout label applies only to stereo output.
		string layoutLabel = stereo.Value ? Choice(layout, Layouts,
			new[] { "左右排列", "上下排列", "左右眼分别输出" }) : "";
		return String.Join(" · ", new[] { "Camera360", projectionLabel,
			stereo.Value ? "双目" : "单目", layoutLabel }.Where(value => !String.IsNullOrWhiteSpace(value)));
	}

	private static string Choice(string value, string[] keys, string[] display) {
		if (String.IsNullOrEmpty(value)) return "";
		// Only the part after the last colon is matched: "EStitching:Top_Bottom" becomes
		// "topbottom", index 1; a number such as "2" indexes directly; an unknown value is
		// returned unchanged.
		string[] parts = value.Split(':');
		string key = parts[parts.Length - 1].Replace("_", "").ToLowerInvariant();
		int index;
		if (!Int32.TryParse(key, out index)) index = Array.IndexOf(keys, key);
		return index >= 0 && index < display.Length ? display[index] : value;
	}
}
