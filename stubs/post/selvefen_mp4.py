# Stand-in for the install's Post\selvefen_mp4.py, which makes MP4 videos from a finished job's
# panoramas (the bundled encoder can't be had here; this uses ffmpeg from the machine's PATH).
#   python -B -X utf8 selvefen_mp4.py <job.json> [--retry]
# For each render item it takes the accepted panoramas: those Post stitched (the post_config's
# stitch output_dir, named <prefix><frame><suffix><extension>) or, for a natively stitched item,
# the files in the worker's outputs-NNN.json. It encodes them in frame order at the item's fps
# to <frames folder>/MP4/<sequence_name>.mp4 (a --retry keeps earlier files and writes
# <sequence_name>-2.mp4, -3 ...), printing "Encoded N/M: <file>", and writes video-result.json
# {job_id, files, message} in the job folder. Errors print "MP4 合成失败：<reason>" and exit 1.
import json
import os
import re
import subprocess
import sys
import uuid


class VideoError(Exception):
    pass


def read_json(path):
    with open(path, encoding="utf-8-sig") as handle:
        return json.load(handle)


def applied(job, folder):
    """The job as confirmed: the CUDA mono plan when the confirmation chose it."""
    confirm = read_json(os.path.join(folder, "confirm.json")) if os.path.exists(os.path.join(folder, "confirm.json")) else {}
    plan = (job.get("cuda_mono") or {}).get("plan")
    if confirm.get("cuda_mono") and plan:
        job = dict(job, jobs=plan["jobs"], post_config=plan.get("post_config"))
    return job


def panoramas(job, folder):
    """[(item, [panorama paths in frame order])]."""
    post = read_json(job["post_config"]) if job.get("post_config") else {}
    stitched = {entry["job_index"]: entry for entry in (post.get("stitch") or {}).get("items") or []}
    result = []
    for index, item in enumerate(job["jobs"]):
        if index in stitched:
            entry = stitched[index]
            out_dir = os.path.normpath(os.path.join(os.path.dirname(job["post_config"]), post["stitch"]["output_dir"]))
            pattern = re.compile(re.escape(entry["prefix"]) + r"(-?\d{%d,})" % entry["padding"]
                                 + re.escape(entry["suffix"] + entry["extension"]) + "$")
            found = sorted((int(m.group(1)), os.path.join(out_dir, name)) for name in os.listdir(out_dir)
                           for m in [pattern.match(name)] if m) if os.path.isdir(out_dir) else []
            paths = [path for _, path in found]
        else:
            record = os.path.join(folder, "outputs-%03d.json" % (index + 1))
            paths = read_json(record) if os.path.exists(record) else []
        paths = [path for path in paths if os.path.isfile(path) and os.path.getsize(path) > 0]
        if not paths:
            raise VideoError("渲染项 %s 没有可合成的成品图像。" % item.get("name"))
        result.append((item, paths))
    return result


def fps_value(text):
    number, _, denominator = str(text or "24").partition("/")
    return float(number) / float(denominator or 1)


def encode(item, paths, target, done, total):
    listing = "".join("file '%s'\nduration %.6f\n" % (path.replace("'", "'\\''"), 1.0 / fps_value(item.get("fps")))
                      for path in paths) + "file '%s'\n" % paths[-1].replace("'", "'\\''")
    concat = target + ".ffconcat"
    with open(concat, "w", encoding="utf-8") as handle:
        handle.write("ffconcat version 1.0\n" + listing)
    command = ["ffmpeg", "-hide_banner", "-nostdin", "-loglevel", "error", "-y", "-f", "concat", "-safe", "0", "-i", concat,
               "-r", str(item.get("fps") or 24), "-pix_fmt", "yuv420p", "-vf", "scale=trunc(iw/2)*2:trunc(ih/2)*2",
               "-frames:v", str(len(paths)), "-movflags", "+faststart", "-progress", "pipe:1", "-nostats", target]
    try:
        process = subprocess.Popen(command, stdin=subprocess.DEVNULL, stdout=subprocess.PIPE, stderr=subprocess.PIPE, text=True)
    except FileNotFoundError:
        os.remove(concat)
        raise VideoError("找不到 ffmpeg。")
    for line in process.stdout:
        if line.startswith("frame="):
            print("Encoded %d/%d: %s" % (done + min(int(line.split("=", 1)[1]), len(paths)), total, target), flush=True)
    error = process.stderr.read().strip()
    code = process.wait()
    os.remove(concat)
    if code != 0 or not os.path.isfile(target) or os.path.getsize(target) == 0:
        raise VideoError("ffmpeg 未能写出 %s：%s" % (target, error[-500:]))
    print("Encoded %d/%d: %s" % (done + len(paths), total, target), flush=True)


def main(argv):
    args = [arg for arg in argv[1:] if arg != "--retry"]
    retry = "--retry" in argv[1:]
    if len(args) != 1:
        print("usage: selvefen_mp4.py <job.json> [--retry]", file=sys.stderr)
        return 2
    job_path = os.path.abspath(args[0])
    folder = os.path.dirname(job_path)
    try:
        job = applied(read_json(job_path), folder)
        work = panoramas(job, folder)
        total = sum(len(paths) for _, paths in work)
        files, done = [], 0
        for item, paths in work:
            out_dir = os.path.join(os.path.dirname(paths[0]), "MP4")
            os.makedirs(out_dir, exist_ok=True)
            name = item.get("sequence_name") or item.get("name") or "render"
            target, n = os.path.join(out_dir, name + ".mp4"), 1
            while retry and os.path.exists(target):
                n += 1
                target = os.path.join(out_dir, "%s-%d.mp4" % (name, n))
            print("Encoding %d/%d: %s (%d frames)" % (len(files) + 1, len(work), target, len(paths)), flush=True)
            encode(item, paths, target, done, total)
            done += len(paths)
            files.append(target)
        receipt = {"job_id": job["job_id"], "files": files,
                   "message": "已合成 %d 个 MP4（%d 帧）：%s" % (len(files), total, "、".join(os.path.basename(f) for f in files))}
        temp = os.path.join(folder, "video-result.json.%s.tmp" % uuid.uuid4().hex)
        with open(temp, "w", encoding="utf-8") as handle:
            json.dump(receipt, handle, ensure_ascii=False, indent=2)
        os.replace(temp, os.path.join(folder, "video-result.json"))
        print(receipt["message"], flush=True)
        return 0
    except (VideoError, OSError, ValueError, KeyError) as failure:
        print("MP4 合成失败：%s" % failure, flush=True)
        return 1


if __name__ == "__main__":
    sys.exit(main(sys.argv))
