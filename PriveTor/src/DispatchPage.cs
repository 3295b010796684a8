/*
 * Shows how the current render task is split across devices: a summary with the accepted-frame
 * total and a preview thumbnail, plus two tabs, a route view and a detailed list. Display is the
 * main entry point. It reads a status snapshot, builds one DispatchRoute per assignment, binds the
 * routes to the route view, rebuilds the list only when its text changes, and then asks SetPreview
 * for the newest thumbnail. Empty and every handled read failure go through ClearFleet, which also
 * blanks the preview. SetPreview loads thumbnails off the UI thread and uses imageGeneration,
 * which Dispose also bumps, to drop stale results.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class DispatchPage : UserControl {
	static readonly Color Paper = DispatchRouteView.Paper, Ink = DispatchRouteView.Ink;
	readonly Label title = Line("当前渲染任务"), total = Line("待上报"), stage = Line("");
	readonly Label notice = Line(""), previewCaption = Line("最近验收画面");
	readonly PictureBox picture = new PictureBox {
		Dock = DockStyle.Fill,
		SizeMode = PictureBoxSizeMode.Zoom,
		BackColor = Color.FromArgb(243, 240, 233)
	};
	readonly ListView devices = new ListView {
		View = View.Details,
		FullRowSelect = true,
		HideSelection = false,
		MultiSelect = false,
		Dock = DockStyle.Fill,
		HeaderStyle = ColumnHeaderStyle.Nonclickable,
		AccessibleName = "当前任务的渲染设备分工"
	};
	readonly DispatchRouteView routeView = new DispatchRouteView();
	readonly WorkspaceButton reviewButton;
	/// <summary>
	/// Path and digest of the last preview request; a request matching both is ignored.
	/// </summary>
	string previewKey, previewDigest;
	/// <summary>
	/// True while a load loop runs, so a newer request only updates previewKey and the running loop
	/// picks it up.
	/// </summary>
	bool loadingPreview;
	/// <summary>
	/// Text of the list rows last rendered; null forces the next Display to rebuild the list.
	/// </summary>
	string rowsKey;
	/// <summary>
	/// Bumped on every new preview request and on dispose; a load that finishes under an older
	/// value is discarded.
	/// </summary>
	int imageGeneration;

	public DispatchPage(Action chooseProject, Action showDetails, Action confirm) {
		Dock = DockStyle.Fill;
		BackColor = Paper;
		ForeColor = Ink;
		var outer = new TableLayoutPanel {
			Dock = DockStyle.Fill,
			Padding = new Padding(24, 12, 24, 18),
			ColumnCount = 1,
			RowCount = 4,
			BackColor = Paper
		};
		outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 53));
		outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 128));
		outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
		reviewButton = WorkspaceStyle.Button("核对并确认…", confirm);
		reviewButton.Primary = true;
		reviewButton.Visible = false;
		title.Font = new Font("Microsoft YaHei UI", 19, FontStyle.Bold);
		total.Font = new Font("Microsoft YaHei UI", 20);
		var summary = new TableLayoutPanel {
			Dock = DockStyle.Fill,
			ColumnCount = 2,
			RowCount = 3,
			Margin = new Padding(0, 0, 0, 7),
			Padding = new Padding(13, 5, 12, 7),
			BackColor = WorkspaceStyle.Surface
		};
		summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 73));
		summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));
		summary.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
		summary.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
		summary.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		summary.Controls.Add(Line("全片已验收"), 0, 0);
		summary.Controls.Add(total, 0, 1);
		summary.Controls.Add(stage, 0, 2);
		summary.Controls.Add(previewCaption, 1, 0);
		summary.Controls.Add(picture, 1, 1);
		summary.SetRowSpan(picture, 2);
		var tabs = new WorkspaceNavigation("设备职责与帧验收", false);
		var routeTab = new Panel { Text = "按设备", BackColor = Paper };
		var listTab = new Panel { Text = "验收明细", BackColor = Paper };
		devices.BackColor = Color.White;
		devices.ForeColor = Ink;
		routeTab.Controls.Add(routeView);
		listTab.Controls.Add(devices);
		tabs.SetPages(routeTab, listTab);
		outer.Controls.Add(WorkspaceStyle.Heading(title,
			WorkspaceStyle.Button("选择工程…", chooseProject),
			WorkspaceStyle.Button("查看渲染", showDetails),
			reviewButton), 0, 0);
		outer.Controls.Add(summary, 0, 1);
		outer.Controls.Add(tabs, 0, 2);
		outer.Controls.Add(notice, 0, 3);
		notice.ForeColor = stage.ForeColor = WorkspaceStyle.Muted;
		foreach (var name in new[] { "设备", "当前帧段", "写出", "验收（原帧段）", "连接与进度" })
			devices.Columns.Add(name);
		// Column widths are percentages of the client width minus the scrollbar, e.g. 1000 - 17 -
		// 3 = 980 gives the first column 980 * 17 / 100 = 166; the 300 floor keeps columns from
		// collapsing.
		devices.SizeChanged += (sender, args) => {
			int width = Math.Max(300, devices.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 3);
			int[] portions = { 17, 16, 10, 23, 34 };
			for (int index = 0; index < portions.Length; index++)
				devices.Columns[index].Width = width * portions[index] / 100;
		};
		Controls.Add(outer);
		// Start in the empty state so a hint shows before any snapshot arrives.
		Empty("连接设备并分配帧段后，这里会显示当前任务的分工。");
	}

	static Label Line(string name) {
		return new Label {
			Text = name,
			Dock = DockStyle.Fill,
			TextAlign = ContentAlignment.MiddleLeft,
			AutoEllipsis = true
		};
	}

	/// <summary>
	/// Either end missing gives the placeholder; 1 and 240 give "1–240".
	/// </summary>
	static string Range(int? first, int? last) {
		return first == null || last == null ? "待上报" : first + "–" + last;
	}

	internal void Empty(string message) {
		title.Text = "当前渲染任务";
		stage.Text = "";
		reviewButton.Visible = false;
		ClearFleet(message);
	}

	/// <summary>
	/// Clears only the fleet parts; the title, stage and review button are reset by Empty instead.
	/// </summary>
	void ClearFleet(string message) {
		total.Text = "待上报";
		notice.Text = message;
		routeView.Bind(new DispatchRoute[0], message);
		if (devices.Items.Count != 0) devices.Items.Clear();
		// Forgetting the key makes the next Display rebuild the list even if its text matches the
		// old rows.
		rowsKey = null;
		SetPreview(null);
	}

	internal void Display(RenderTaskSnapshot task, string phase, string statusPath, DateTime utc) {
		title.Text = task.Item == null ? "当前渲染任务" : (task.Item.name ?? task.Item.sequence_name ?? "当前渲染任务");
		stage.Text = string.Join("  ·  ", new[] { System.IO.Path.GetFileNameWithoutExtension(task.Job.project), phase }
			.Where(value => !string.IsNullOrWhiteSpace(value)));
		reviewButton.Visible = task.CanReview;
		string error;
		try {
			var fleet = DispatchSnapshot.Read(statusPath, task.Review, utc, out error);
			// Read reports its own reason through error when it returns no snapshot.
			if (fleet == null) { ClearFleet(error); return; }
			var readyJob = fleet.ready_job;
			// Inclusive frame count computed in long so the subtraction cannot overflow, e.g. 1 to
			// 240 gives 240; a missing end gives 0, which forces the placeholder below.
			long all = readyJob.first == null || readyJob.last == null ? 0 : (long)readyJob.last - (long)readyJob.first + 1;
			// The total shows only in compose role with a count inside 1..all; a null count fails
			// the lifted comparison. 120 of 240 shows as "120 / 240 帧" with current-culture
			// grouping.
			total.Text = fleet.role == "compose"
				&& fleet.accepted_frames >= 0 && fleet.accepted_frames <= all && all > 0
				? fleet.accepted_frames.Value.ToString("N0", CultureInfo.CurrentCulture)
				  + " / " + all.ToString("N0", CultureInfo.CurrentCulture) + " 帧"
				: "待上报";
			var work = fleet.assignments ?? new DispatchSnapshot.Work[0];
			var peers = fleet.stations ?? new DispatchSnapshot.Peer[0];
			var receiver = fleet.TransferHost();
			// In render role only this machine's own assignment is shown.
			if (fleet.role == "render" && fleet.local_work != null)
				work = new[] { fleet.local_work };
			var rows = work.Where(a => a != null).Select((a, index) => {
				// An assignment with no matching station, or a station whose online flag is null,
				// counts as online.
				var peer = peers.FirstOrDefault(p => p != null && p.id == a.node);
				var online = peer == null || peer.online != false;
				var connection = online ? InterconnectView.FormatPhase(a.phase) : "离线";
				var state = string.Join(" · ", new[] { connection, a.waiting_for, a.error }.Where(v => !string.IsNullOrWhiteSpace(v)));
				// The target range falls back to the assigned range; when they differ it is
				// appended, e.g. 50 received on 1–100 with target 1–120 gives "50 帧（1–120）".
				int? targetFirst = a.target_first ?? a.first, targetLast = a.target_last ?? a.last;
				var accepted = a.received == null ? "待上报" : (a.received.Value + " 帧");
				if (targetFirst != a.first || targetLast != a.last)
					accepted += "（" + Range(targetFirst, targetLast) + "）";
				int? frames = a.frame_progress ?? a.frames;
				var worker = fleet.WorkerName(a, peer);
				// Key by worker name when known, else by node id, else by position among the
				// non-null assignments.
				var stationKey = worker == "未上报设备名"
					? (string.IsNullOrWhiteSpace(a.node) ? "unnamed:" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) : "node:" + a.node)
					: "computer:" + worker;
				return new DispatchRoute {
					StationKey = stationKey,
					Worker = worker,
					Receiver = receiver,
					First = a.first,
					Last = a.last,
					Range = Range(a.first, a.last),
					Written = frames == null ? "待上报" : frames.Value.ToString(),
					Accepted = accepted,
					Status = string.IsNullOrWhiteSpace(state) ? "待上报" : state
				};
			}).ToArray();
			routeView.Bind(rows, "当前任务尚无已分配的设备帧段。");
			var values = rows.Select(r => r.ReceiptCells()).ToArray();
			// Cells joined by tab and rows by newline; an unchanged snapshot leaves the list, and
			// its selection, untouched.
			var key = string.Join("\n", values.Select(row => string.Join("\t", row)));
			if (key != rowsKey) {
				// EndUpdate sits in finally so drawing resumes even if AddRange throws.
				devices.BeginUpdate();
				try {
					devices.Items.Clear();
					devices.Items.AddRange(values.Select(row => new ListViewItem(row)).ToArray());
				} finally { devices.EndUpdate(); }
				rowsKey = key;
			}
			notice.Text = rows.Length == 0 ? "已连接互联。当前任务尚无设备帧段回执。" :
				(fleet.role == "compose" ? "主调度及合成 · " : "本机子计算 · ") + fleet.local_computer;
			SetPreview(fleet.PreviewPath(), fleet.preview_sha256);
		} catch (System.IO.IOException exception) { ClearFleet("互联状态暂时无法读取。" + exception.Message); }
		catch (UnauthorizedAccessException exception) { ClearFleet("无法读取互联状态。" + exception.Message); }
		catch (ArgumentException exception) { ClearFleet("互联记录格式有误。" + exception.Message); }
		catch (InvalidOperationException exception) { ClearFleet("互联记录格式有误。" + exception.Message); }
	}

	/// <summary>
	/// Each distinct request disposes the shown image at once and bumps the generation. If a loop
	/// is already running, the method returns and that loop fetches the newest previewKey after its
	/// stale result.
	/// </summary>
	async void SetPreview(string path, string digest = null) {
		if (path == previewKey && digest == previewDigest) return;
		previewKey = path;
		previewDigest = digest;
		imageGeneration++;
		var old = picture.Image;
		picture.Image = null;
		if (old != null) old.Dispose();
		previewCaption.Text = "已验收画面";
		if (path == null || loadingPreview) return;
		loadingPreview = true;
		try {
			// The loop ends once ClearFleet sets previewKey to null or the page is disposed.
			while (previewKey != null && !IsDisposed) {
				var generation = imageGeneration;
				var requested = previewKey;
				try {
					var thumbnail = await Task.Run(() => ReadThumbnail(requested));
					// A stale or orphaned bitmap is disposed, and the loop retries with whatever
					// previewKey holds now.
					if (IsDisposed || generation != imageGeneration) { thumbnail.Dispose(); continue; }
					picture.Image = thumbnail;
					previewCaption.Text = System.IO.Path.GetFileName(requested);
					break;
				} catch (Exception exception) when (exception is System.IO.IOException || exception is UnauthorizedAccessException
					|| exception is ArgumentException || exception is OutOfMemoryException || exception is ExternalException) {
					// A failure for a superseded request is ignored so the newer request still
					// gets loaded.
					if (IsDisposed || generation != imageGeneration) continue;
					previewCaption.Text = "暂时无法预览该帧";
					// Clearing the key lets a later Display with the same path try again.
					previewKey = null;
					break;
				}
			}
		} finally {
			loadingPreview = false;
		}
	}

	/// <summary>
	/// Sharing ReadWrite and Delete lets the writer keep working on the file during the read.
	/// Copying into a new Bitmap avoids depending on the stream after it closes. The scale fits
	/// 360×180 without enlarging: 1920×1080 gives min(0.1875, 0.1667), so 320×180, and each side is
	/// at least 1.
	/// </summary>
	static Bitmap ReadThumbnail(string path) {
		using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
		using (var source = Image.FromStream(stream)) {
			double scale = Math.Min(1, Math.Min(360.0 / source.Width, 180.0 / source.Height));
			return new Bitmap(source,
				Math.Max(1, (int)(source.Width * scale)),
				Math.Max(1, (int)(source.Height * scale)));
		}
	}

	protected override void Dispose(bool disposing) {
		if (disposing) {
			// Bumping the generation makes any in-flight load discard its result instead of
			// assigning it to a disposed page.
			imageGeneration++;
			if (picture.Image != null) {
				picture.Image.Dispose();
				picture.Image = null;
			}
		}
		base.Dispose(disposing);
	}
}
