/*
 * Builds one view of a job for a UI refresh by reading its files in a fixed order. The order is
 * the applied job, the status receipt, worker progress, and then, for ended or post-render phases,
 * the worker result. The status receipt is adjusted in memory by ObserveRenderState for stale
 * renders and then by ResolveReviewState for jobs awaiting confirmation. Nothing is written back.
 * The current item comes from the progress receipt's index, clamped into the job's item list.
 */
using System;
using System.IO;

/// <summary>一次读取任务、状态回执、worker 进度与结果，供界面刷新使用。</summary>
sealed class RenderTaskSnapshot
{
    public readonly RenderReview Review;
    public readonly RenderJob Job;
    public readonly Receipt State;
    public readonly Receipt Progress;
    public readonly Receipt Result;
    public readonly string ProgressIssue;
    public readonly int ItemIndex;
    public readonly RenderItem Item;

    public RenderTaskSnapshot(string path)
    {
        Review = new RenderReview(path);
        Job = Review.ReadAppliedJob();
        // Null when status.json is missing or belongs to another job id; a corrupt file throws out
        // of the constructor.
        State = JobFiles.FindJobReceipt(Review.Folder, "status.json", Job.job_id);
        JobFiles.ObserveRenderState(State);
        // ResolveReviewState only acts on awaiting_confirmation, a phase ObserveRenderState never
        // sets or changes.
        ResolveReviewState();
        // Progress failures are captured in ProgressIssue instead of throwing.
        Progress = JobFiles.FindWorkerProgress(Review.Folder, Job.job_id, out ProgressIssue);
        if (State != null && (JobFiles.HasEnded(State.phase)
            || State.phase == "postprocessing" || State.phase == "encoding_mp4"))
        {
            string resultIssue;
            // The result's issue text is discarded; Result is simply left null.
            Result = JobFiles.FindWorkerReceipt(Review.Folder, "result.json", Job.job_id, "result", out resultIssue);
        }
        var items = Job.jobs;
        // Empty or missing items leave ItemIndex 0 and Item null.
        if (items == null || items.Length == 0) return;
        // Example: job_index null, jobs_completed 3 and three items give min(3, 2) = 2, the last
        // item. Negative values clamp to 0.
        int current = Progress == null ? 0 : Progress.job_index ?? Progress.jobs_completed;
        ItemIndex = Math.Max(0, Math.Min(current, items.Length - 1));
        Item = items[ItemIndex];
    }

    public bool CanReview { get { return State != null && State.phase == "awaiting_confirmation"; } }

    // 待确认任务的状态由取消标记、原编辑器是否存活与确认文件共同决定。
    private void ResolveReviewState()
    {
        if (!CanReview) return;
        // Precedence is the cancel marker first, then the closed editor, then the confirm file.
        // With none of them, the phase stays awaiting_confirmation.
        if (File.Exists(Path.Combine(Review.Folder, "cancel.request")))
        {
            State.phase = "cancelled";
            State.message = "已取消待确认任务。";
            return;
        }
        if (!RenderReview.EditorIsAvailable(Job))
        {
            State.phase = "review_source_closed";
            State.message = "提交任务的原 UE 编辑器已退出。请重新打开工程并提交。";
            return;
        }
        if (File.Exists(Path.Combine(Review.Folder, "confirm.json")))
        {
            State.phase = "confirming";
            State.message = "已发送开始确认，等待原 UE 编辑器完成交接检查。";
        }
    }
}
