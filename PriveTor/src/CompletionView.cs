/*
 * Builds the completion panel from a job file: it loads the applied job through RenderReview,
 * requires a succeeded status receipt for that job id, then gathers the job's output folders
 * through RenderOutputs. A four-row table shows a headline, the path of the first output folder
 * that exists, and a strip of buttons. The open-project button is hidden once the receipt says the
 * editor was reopened, and a successful open closes the panel through Finish. TryOpenProject is
 * static and reports failures against whatever owner control it is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// Shown once a job's output has completed; offers to open the UE project and the output folder.
internal sealed class CompletionView : WorkspacePanel {
	internal CompletionView(string jobPath, string installDirectory) {
		var review = new RenderReview(jobPath);
		RenderJob job = review.ReadAppliedJob();
		Receipt state = JobFiles.FindJobReceipt(review.Folder, "status.json", job.job_id);
		// A missing receipt and an unfinished phase both abort construction, so callers must only
		// build this view for a finished job.
		if (state == null || !JobFiles.HasSucceeded(state.phase)) {
			throw new InvalidOperationException("任务输出尚未完成。");
		}
		OutputFolder[] outputs = RenderOutputs.Find(jobPath, job);
		// Null when no listed folder exists yet, which leaves the path row blank.
		OutputFolder folder = outputs.FirstOrDefault(output => Directory.Exists(output.DirectoryPath));
		Text = "渲染完成";
		var layout = new TableLayoutPanel { ColumnCount = 1, RowCount = 4, Dock = DockStyle.Fill,
			Padding = new Padding(24, 14, 24, 14) };
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		// Three fixed rows of 40, 32 and 44 pixels hold the headline, path and buttons; the
		// fourth, percent-sized row absorbs the leftover height.
		foreach (int height in new[] { 40, 32, 44 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		Controls.Add(layout);
		string name = Path.GetFileNameWithoutExtension(job.project);
		layout.Controls.Add(Line(state.editor_reopened
			? name + " 已打开 UE 工程。" : name + " 的输出已完成。现在打开 UE 工程？"), 0, 0);
		layout.Controls.Add(Line(folder == null ? "" : folder.DirectoryPath), 0, 1);
		// RightToLeft flow places the first control added, the open button, at the right edge.
		var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
			WrapContents = false, Margin = Padding.Empty, Padding = new Padding(0, 3, 0, 0) };
		WorkspaceButton open = WorkspaceStyle.Button("打开 UE 工程", null);
		open.Visible = !state.editor_reopened;
		WorkspaceButton openFolder = WorkspaceStyle.Button("打开输出文件夹", null);
		// Existence is checked once here; RenderOutputs.Open checks again on each click.
		openFolder.Enabled = RenderOutputs.CanOpen(outputs);
		buttons.Controls.AddRange(new Control[] { open, openFolder });
		layout.Controls.Add(buttons, 0, 2);
		open.Click += (object sender, EventArgs e) => {
			// The panel closes only when the project opened; on failure the error has already been
			// reported and the panel stays.
			if (TryOpenProject(this, jobPath, installDirectory)) Finish(DialogResult.Cancel);
		};
		openFolder.Click += (object sender, EventArgs e) => RenderOutputs.Open(openFolder, outputs);
	}

	// Opens the job's UE project, reporting any failure against the owner.
	internal static bool TryOpenProject(Control owner, string jobPath, string installDirectory) {
		// Any exception from the controller is caught and its message reported, and false tells
		// the caller not to proceed.
		try {
			new Controller(jobPath, installDirectory).OpenCompletedProject();
			return true;
		} catch (Exception ex) {
			WorkspacePanels.Report(owner, "打开 UE 工程", ex.Message);
			return false;
		}
	}

	/// <summary>
	/// The label fills its cell and truncates long paths with an ellipsis instead of wrapping.
	/// </summary>
	private static Label Line(string text) {
		return new Label { Text = text, Dock = DockStyle.Fill, AutoEllipsis = true,
			TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
	}
}
