/*
 * Find gathers labelled output folders from records beside the job file: the video export result,
 * the submitted post-processing plan, a reverse-render confirmation, recorded resume roots and
 * each item's output root. Paths are made absolute and de-duplicated case-insensitively, so the
 * first record to name a folder sets its label. When the plan adds any folder, Find returns with
 * only video and plan folders. Open acts on the folders that exist when clicked: a message when
 * there are none, Explorer directly for one, a context menu for several.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// The MRQ output's final directory is chosen by UE when the render finishes; only the folders
// named by the job's own records are listed.
internal static class RenderOutputs {
	private sealed class PostPlan {
		public PostDestination stitch { get; set; }
		public PostDestination encode { get; set; }
	}

	private sealed class PostDestination {
		public string output_dir { get; set; }
	}

	// index (optional) narrows the list to one item's folders.
	public static OutputFolder[] Find(string jobPath, RenderJob job, int? index = null) {
		var folders = new List<OutputFolder>();
		string directory = Path.GetDirectoryName(jobPath);
		VideoExportReceipt video = OptionalJson<VideoExportReceipt>(Path.Combine(directory, "video-result.json"));
		// The video receipt counts only for this job id, and relative file paths in it are
		// skipped.
		if (video != null && video.job_id == job.job_id && video.files != null) {
			foreach (string file in video.files.Where(file => !String.IsNullOrEmpty(file) && Path.IsPathRooted(file))) {
				Add(folders, "MP4 视频", null, Path.GetDirectoryName(file));
			}
		}
		PostPlan post;
		// The top-level post_config is the submitted plan.
		if (!String.IsNullOrWhiteSpace(job.post_config) && Path.IsPathRooted(job.post_config)) {
			// Relative output_dir values in the plan resolve against the plan file's own folder.
			post = OptionalJson<PostPlan>(job.post_config);
			string parent = Path.GetDirectoryName(job.post_config);
			if (post != null) {
				int listed = folders.Count;
				if (post.stitch != null) Add(folders, "全景 PNG", parent, post.stitch.output_dir);
				if (post.encode != null) Add(folders, "视频", parent, post.encode.output_dir);
				// Once the plan contributed a folder, item output roots are not listed.
				if (folders.Count > listed) return folders.ToArray();
			}
		}
		RenderItem[] jobs = job.jobs ?? new RenderItem[0];
		// A confirmed reverse render of a single item lists its reversed output folder.
		RenderReview.Receipt confirmation = OptionalJson<RenderReview.Receipt>(
			Path.Combine(directory, "confirm.json"));
		if (confirmation != null && confirmation.render_reverse && confirmation.job_id == job.job_id
				&& jobs.Length == 1) {
			string owner = Absolute(null, jobs[0].output_root);
			if (owner != null) {
				// An output root whose folder name is Tempory has its parent used as the owner
				// instead.
				if (String.Equals(Path.GetFileName(owner), "Tempory", StringComparison.OrdinalIgnoreCase)) {
					owner = Path.GetDirectoryName(owner);
				}
				Add(folders, "倒序成片", owner, Path.Combine("SelvefenReverse", job.job_id));
			}
		}
		string[] resumePaths = OptionalJson<string[]>(
			Path.Combine(Path.GetDirectoryName(jobPath), "resume-output-roots.json"));
		// An index outside the item range is ignored and every item is listed.
		IEnumerable<int> rows = index.HasValue && index.Value >= 0 && index.Value < jobs.Length
			? new int[] { index.Value } : Enumerable.Range(0, jobs.Length);
		foreach (int current in rows) {
			RenderItem item = jobs[current];
			if (item == null) continue;
			// A single-item job uses the generic label rather than the item's name.
			string name = jobs.Length == 1 ? "渲染文件" : item.name;
			// Resume roots are matched to items by position in the recorded array.
			if (resumePaths != null && current < resumePaths.Length) {
				Add(folders, "续渲染输出 · " + name, null, resumePaths[current]);
			}
			string output = Absolute(null, item.output_root);
			// Directory.Exists returns false for null, so an unresolvable root also takes the
			// fallback.
			if (!Directory.Exists(output)) {
				// When the configured folder is missing, fall back to the folder of a recorded
				// frame that still exists.
				string receiptPath = Path.Combine(Path.GetDirectoryName(jobPath),
					"outputs-" + (current + 1).ToString("000") + ".json");
				string[] recorded = OptionalJson<string[]>(receiptPath);
				string frame = recorded == null ? null : recorded.FirstOrDefault(
					file => Path.IsPathRooted(file) && File.Exists(file));
				if (frame != null) output = Path.GetDirectoryName(frame);
			}
			// Add drops a null output, so an item with neither root nor recorded frame adds
			// nothing.
			Add(folders, name, null, output);
		}
		return folders.ToArray();
	}

	public static bool CanOpen(OutputFolder[] folders) {
		return folders.Any(folder => Directory.Exists(folder.DirectoryPath));
	}

	public static void Open(Button anchor, OutputFolder[] folders) {
		OutputFolder[] existing = folders.Where(folder => Directory.Exists(folder.DirectoryPath)).ToArray();
		if (existing.Length == 0) {
			WorkspacePanels.Report(anchor, "输出文件夹", "输出文件夹尚未创建。");
			return;
		}
		if (existing.Length == 1) {
			OpenOne(anchor, existing[0]);
			return;
		}
		var menu = new ContextMenuStrip();
		// Kept in a variable so the menu's Disposed handler can unsubscribe this exact delegate.
		EventHandler disposeWithButton = (object sender, EventArgs e) => { menu.Dispose(); };
		foreach (OutputFolder folder in existing) {
			var item = new ToolStripMenuItem(folder.Name) { ToolTipText = folder.DirectoryPath };
			item.Click += (object sender, EventArgs e) => OpenOne(anchor, folder);
			menu.Items.Add(item);
		}
		// Dispose the menu together with its button.
		anchor.Disposed += disposeWithButton;
		// Disposing on the next message pump runs after the drop-down has finished closing.
		menu.Disposed += (object sender, EventArgs e) => anchor.Disposed -= disposeWithButton;
		// When the button has no handle or is going away, the menu is not disposed here; the
		// button's Disposed handler covers that case.
		menu.Closed += (object sender, ToolStripDropDownClosedEventArgs e) => {
			if (anchor.IsHandleCreated && !anchor.Disposing && !anchor.IsDisposed) {
				anchor.BeginInvoke((MethodInvoker)menu.Dispose);
			}
		};
		// The menu opens below the button's bottom-left corner.
		menu.Show(anchor, 0, anchor.Height);
	}

	private static void OpenOne(Button anchor, OutputFolder folder) {
		try {
			// The using block releases the process handle right away without waiting for Explorer.
			using (System.Diagnostics.Process.Start("explorer.exe", Selvefen.Win.Quote(folder.DirectoryPath))) {
			}
		} catch (Exception ex) {
			WorkspacePanels.Report(anchor, "打开输出文件夹", ex.Message);
		}
	}

	// Missing or unreadable records count as absent.
	private static T OptionalJson<T>(string file) where T : class {
		// Only the listed exception types become null; any other exception propagates to the
		// caller.
		try {
			return JobFiles.Find<T>(file);
		} catch (IOException) {
		} catch (UnauthorizedAccessException) {
		} catch (ArgumentException) {
		} catch (InvalidOperationException) {
		}
		return null;
	}

	private static void Add(List<OutputFolder> found, string name, string parent, string value) {
		string path = Absolute(parent, value);
		// Comparison ignores case, so the first entry for a path keeps its label.
		if (path != null && !found.Any(folder => String.Equals(folder.DirectoryPath, path,
				StringComparison.OrdinalIgnoreCase))) {
			// A blank name falls back to the generic output label.
			found.Add(new OutputFolder(String.IsNullOrWhiteSpace(name) ? "渲染文件" : name, path));
		}
	}

	private static string Absolute(string parent, string value) {
		// Rooted values are normalized; relative ones need a parent and return null without one,
		// and invalid paths also return null.
		if (String.IsNullOrWhiteSpace(value)) return null;
		try {
			if (!Path.IsPathRooted(value)) {
				if (parent == null) return null;
				value = Path.Combine(parent, value);
			}
			return Path.GetFullPath(value);
		} catch (ArgumentException) {
			return null;
		} catch (NotSupportedException) {
			return null;
		} catch (PathTooLongException) {
			return null;
		}
	}
}
