/*
 * Reads and interprets the read-only status record that a local relay writes for a multi-machine
 * dispatch session, and models one row of the assignment table built from it. Read parses the JSON
 * file and accepts it only when all of these hold: its ready job matches the reviewed job's id and
 * manifest hash, its role is compose or render, its state is connected, and its timestamp is
 * fresh. Otherwise Read returns null and sets a reason for display. Once a snapshot is accepted,
 * TransferHost, WorkerName and PreviewPath derive display names and an optional preview path from
 * its fields. DispatchRoute holds preformatted cells plus a frame range, and Matches filters rows
 * by frame number or by name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>本机协作中转写出的只读状态。界面绝不写它，也不把它用作任务提交指针。</summary>
sealed class DispatchSnapshot
{
    /// <summary>
    /// Fallback returned by WorkerName when neither the work item, its peer, nor a local render
    /// machine supplies a non-blank name.
    /// </summary>
    internal const string UnnamedWorker = "未上报设备名";
    /// <summary>
    /// Read compares id ordinally with the reviewed job id, and job_sha256 case-insensitively with
    /// the review hash.
    /// </summary>
    public sealed class JobScope { public string id { get; set; } public string job_sha256 { get; set; } public int? first { get; set; } public int? last { get; set; } }
    /// <summary>
    /// One assignment reported by the relay; a non-blank computer here takes precedence over every
    /// other name source in WorkerName.
    /// </summary>
    public sealed class Work
    {
        public string node { get; set; } public string computer { get; set; } public string gpu { get; set; }
        public string phase { get; set; } public string waiting_for { get; set; } public string error { get; set; }
        public int? first { get; set; } public int? last { get; set; }
        public int? target_first { get; set; } public int? target_last { get; set; }
        public int? frame_progress { get; set; } public int? frames { get; set; } public int? received { get; set; }
    }
    /// <summary>
    /// A station known to the relay; TransferHost looks for the entry whose id is exactly compose.
    /// </summary>
    public sealed class Peer
    {
        public string id { get; set; } public string computer { get; set; }
        public bool? online { get; set; } public int? heartbeat_age { get; set; }
    }

    public string state { get; set; }
    public string role { get; set; }
    public string local_computer { get; set; }
    public string directory { get; set; }
    public string preview_file { get; set; }
    public string preview_sha256 { get; set; }
    public Work local_work { get; set; }
    public JobScope ready_job { get; set; }
    public Work[] assignments { get; set; }
    public Peer[] stations { get; set; }
    public long? accepted_frames { get; set; }
    /// <summary>
    /// Seconds since the Unix epoch, in UTC, when the relay wrote this record; Read rejects records
    /// more than 12 s old or more than 2 s in the future.
    /// </summary>
    public double updated { get; set; }

    // 合成端的设备名：本机为合成端时取本机名，否则取 id 为 compose 的站点。
    internal string TransferHost()
    {
        if (role == "compose") return local_computer;
        // A null stations array is treated as empty and null entries are skipped; the first
        // compose entry wins.
        var compose = (stations ?? new Peer[0]).FirstOrDefault(delegate(Peer p) {
            return p != null && p.id == "compose"; });
        // Null when no compose station is listed; the station's computer may itself be null.
        return compose == null ? null : compose.computer;
    }

    /// <summary>
    /// Example: with work.computer blank, peer null, role render and local_computer "A", the result
    /// is "A". With role compose it falls through to UnnamedWorker. work must not be null.
    /// </summary>
    internal string WorkerName(Work work, Peer peer)
    {
        if (!string.IsNullOrWhiteSpace(work.computer)) return work.computer;
        if (peer != null && !string.IsNullOrWhiteSpace(peer.computer)) return peer.computer;
        if (role == "render" && !string.IsNullOrWhiteSpace(local_computer)) return local_computer;
        return UnnamedWorker;
    }

    /// <summary>
    /// Either returns a snapshot with reason null, or returns null with a non-null reason. A
    /// missing file is a normal waiting state, not an error.
    /// </summary>
    internal static DispatchSnapshot Read(string file, RenderReview review, DateTime utc, out string reason)
    {
        reason = null;
        if (!File.Exists(file)) { reason = "等待互联设备上报。"; return null; }
        // Exceptions from reading or parsing the file propagate to the caller; a JSON null yields
        // a null value, which the next check turns into a reason.
        var value = JobFiles.Read<DispatchSnapshot>(file);
        if (value == null || value.ready_job == null || string.IsNullOrWhiteSpace(value.ready_job.id))
            reason = "互联记录尚未提供可核对的任务标识。";
        else if (value.ready_job.id != review.Job.job_id ||
                 !string.Equals(value.ready_job.job_sha256, review.Sha256, StringComparison.OrdinalIgnoreCase))
            reason = "此互联会话对应其他任务或另一份任务清单。";
        else if (value.role != "compose" && value.role != "render") reason = "互联回执尚未提供可识别的设备角色。";
        else {
            // Example: with updated 5 s before utc, age is 5 and the record passes if connected.
            // At 13 s, or at -3 s from clock skew, it fails.
            double age = (utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds - value.updated;
            // A NaN age always fails. The reconnecting state gets its own message; every other
            // failure here shares the generic waiting message.
            if (double.IsNaN(age) || age < -2 || age > 12 || value.state != "connected")
                reason = value.state == "reconnecting" ? "中转正在重连，等待新的设备回执。" : "等待互联恢复并上报最新状态。";
        }
        // value is returned only when every check left reason unset.
        return reason == null ? value : null;
    }

    // 仅合成端提供预览；文件名必须是目录内的纯文件名且为 JPEG 或 PNG。
    internal string PreviewPath()
    {
        // directory must be absolute. preview_file must be a bare name, so "sub\\a.png" fails
        // because GetFileName returns "a.png". It also must not contain invalid file-name
        // characters.
        if (role != "compose" || string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory) ||
            string.IsNullOrWhiteSpace(preview_file) || Path.GetFileName(preview_file) != preview_file ||
            preview_file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        // The extension is lower-cased first, so "Shot.PNG" passes as ".png".
        string extension = Path.GetExtension(preview_file).ToLowerInvariant();
        if (extension != ".jpg" && extension != ".jpeg" && extension != ".png") return null;
        return Path.Combine(directory, preview_file);
    }
}

/// <summary>互联界面中的一行分配记录。</summary>
sealed class DispatchRoute
{
    /// <summary>
    /// Row fields are preformatted display text; only First and Last carry numbers, and both may be
    /// null.
    /// </summary>
    internal string StationKey;
    internal string Worker;
    internal string Receiver;
    internal string Range;
    internal string Written;
    internal string Accepted;
    internal string Status;
    internal int? First;
    internal int? Last;

    /// <summary>
    /// The five visible columns in display order. StationKey, Receiver and the numeric range are
    /// excluded.
    /// </summary>
    internal string[] ReceiptCells() { return new string[] { Worker, Range, Written, Accepted, Status }; }

    /// <summary>
    /// Worker must be non-null whenever a non-blank query is given. Receiver may be null.
    /// </summary>
    internal bool Matches(string query)
    {
        // A blank or whitespace query matches every row.
        if (string.IsNullOrWhiteSpace(query)) return true;
        int frame;
        // The range is inclusive: with First 100 and Last 199, "150" and "199" match. A number
        // outside the range still falls through to the text search, so "12" can match a worker
        // named "Node12".
        if (int.TryParse(query, NumberStyles.Integer, CultureInfo.InvariantCulture, out frame) &&
            First.HasValue && Last.HasValue && frame >= First.Value && frame <= Last.Value) return true;
        return Worker.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
            (Receiver != null && Receiver.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
    }
}
