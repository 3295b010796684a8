/*
 * Scans the tail of a post-processing log for lines that start with Stitched, Encoded or Encoding
 * followed by count/total, keeps only the last match, and stamps it with the log's last write time
 * as the observation time.
 */
using System;
using System.Text.RegularExpressions;

// Reads the latest stitch or encode progress line from the tail of a post-processing log.
internal sealed class PostProgress {
	/// <summary>
	/// Multiline mode makes ^ match at each line start within the tail.
	/// </summary>
	private static readonly Regex ProgressLine = new Regex(@"(?m)^(Stitched|Encoded|Encoding) (\d+)/(\d+):");

	public readonly string Kind;
	public readonly int Count;
	public readonly int Total;
	public readonly DateTime ObservedUtc;

	private PostProgress(string kind, int count, int total, DateTime observed) {
		Kind = kind; Count = count; Total = total; ObservedUtc = observed;
	}

	public string Display {
		get {
			string stage = Kind == "Stitched" ? "全景拼接" : Kind == "Encoded" ? "视频编码帧" : "视频编码分块";
			return stage + " " + Count + "/" + Total;
		}
	}

	public static PostProgress Read(string file) {
		var matches = ProgressLine.Matches(JobFiles.Tail(file, 16384));
		if (matches.Count == 0) return null;
		var last = matches[matches.Count - 1];
		int count, total;
		// Overflowing numbers, a zero total or a count above the total make the read return null,
		// just as no match does.
		if (!Int32.TryParse(last.Groups[2].Value, out count) || !Int32.TryParse(last.Groups[3].Value, out total)
				|| total < 1 || count < 0 || count > total) return null;
		string kind = last.Groups[1].Value;
		return new PostProgress(kind, count, total, System.IO.File.GetLastWriteTimeUtc(file));
	}
}
