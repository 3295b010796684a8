# Stand-in for the install's Post\selvefen_post.py, the post-processing tool that stitches the
# Camera360 slices MRQ rendered into panoramas (the CUDA stitcher and NVENC encoder can't be had
# here; this stitches on the CPU and encodes with ffmpeg).
#   python -B selvefen_post.py preflight <post_config>
#   python -B selvefen_post.py run <post_config> [--checkpoint <resume-post.json>] [--resume]
# post_config (written by the plug-in into the job folder):
#   {"job_id", "stitch": {"output_dir", "items": [{"job_index", "name", "slices_dir", "prefix",
#     "padding", "suffix", "extension", "slices_per_frame", "rows", "width", "height", "fps"}]},
#    "encode": {"output_dir"}}   (encode optional; output_dir relative to the config's folder)
# preflight checks the plan, that the output folders can be made, and ffmpeg when it encodes.
# run takes each item's slices from the worker's outputs-NNN.json beside the config, stitches
# every frame into <output_dir>/<prefix><frame><suffix><extension> and prints
# "Stitched N/M: <file>"; with encode, it encodes each item's panoramas to <encode
# output_dir>/<name>.mp4 printing "Encoded N/M: <file>". --checkpoint records the finished
# panoramas after each one; --resume keeps those that still verify. Errors print
# "Selvefen post failed: <reason>" and exit 1.
import argparse
import json
import os
import re
import shutil
import subprocess
import sys
import uuid

sys.dont_write_bytecode = True  # no __pycache__ beside the stand-in
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import selvefen_image as image

ITEM_KEYS = ("job_index", "name", "slices_dir", "prefix", "padding", "suffix", "extension",
             "slices_per_frame", "rows", "width", "height")


class PostError(Exception):
    pass


def load(config_path):
    with open(config_path, encoding="utf-8-sig") as handle:
        config = json.load(handle)
    base = os.path.dirname(os.path.abspath(config_path))
    stitch = config.get("stitch")
    if not isinstance(stitch, dict) or not stitch.get("output_dir") or not stitch.get("items"):
        raise PostError("the post plan has no stitch output_dir or items")
    for item in stitch["items"]:
        missing = [key for key in ITEM_KEYS if item.get(key) is None]
        if missing:
            raise PostError("stitch item lacks " + ", ".join(missing))
        if item["slices_per_frame"] % item["rows"]:
            raise PostError("%s: %d slices do not fill %d rows" % (item["name"], item["slices_per_frame"], item["rows"]))
    for section in ("stitch", "encode"):
        if isinstance(config.get(section), dict) and config[section].get("output_dir"):
            config[section]["output_dir"] = os.path.normpath(os.path.join(base, config[section]["output_dir"]))
    return config, base


def write_json(path, value):
    temp = "%s.%s.tmp" % (path, uuid.uuid4().hex)
    with open(temp, "w", encoding="utf-8") as handle:
        json.dump(value, handle, ensure_ascii=False, indent=2)
    os.replace(temp, path)


def preflight(config_path):
    config, base = load(config_path)
    for section in ("stitch", "encode"):
        if isinstance(config.get(section), dict):
            os.makedirs(config[section]["output_dir"], exist_ok=True)
            if not os.access(config[section]["output_dir"], os.W_OK):
                raise PostError("cannot write to " + config[section]["output_dir"])
    if isinstance(config.get("encode"), dict) and shutil.which("ffmpeg") is None:
        raise PostError("ffmpeg is not on PATH")
    print("Post preflight OK: %d item(s) to stitch into %s%s" % (
        len(config["stitch"]["items"]), config["stitch"]["output_dir"],
        "; encoding into " + config["encode"]["output_dir"] if isinstance(config.get("encode"), dict) else ""), flush=True)


def plan_frames(config, base):
    """[(item, frame, slice paths, panorama path)] in render order."""
    frames = []
    for item in config["stitch"]["items"]:
        record = os.path.join(base, "outputs-%03d.json" % (item["job_index"] + 1))
        if not os.path.exists(record):
            raise PostError("no worker output record " + record)
        with open(record, encoding="utf-8-sig") as handle:
            files = json.load(handle)
        pattern = re.compile(re.escape(item["prefix"]) + r"(-?\d{%d,})_(\d{2})" % item["padding"] + re.escape(item["extension"]) + "$")
        by_frame = {}
        for path in files:
            match = pattern.match(os.path.basename(path))
            if match:
                by_frame.setdefault(int(match.group(1)), {})[int(match.group(2))] = path
        for frame in sorted(by_frame):
            slices = by_frame[frame]
            missing = [k for k in range(item["slices_per_frame"]) if k not in slices or not os.path.isfile(slices[k])]
            if missing:
                raise PostError("%s frame %d is missing slice %d" % (item["name"], frame, missing[0]))
            name = "%s%0*d%s%s" % (item["prefix"], item["padding"], frame, item["suffix"], item["extension"])
            frames.append((item, frame, [slices[k] for k in range(item["slices_per_frame"])],
                           os.path.join(config["stitch"]["output_dir"], name)))
    if not frames:
        raise PostError("the worker recorded no slices to stitch")
    return frames


def encode(config, frames):
    """One MP4 per item from its panoramas, with ffmpeg; prints Encoded lines."""
    out_dir = config["encode"]["output_dir"]
    os.makedirs(out_dir, exist_ok=True)
    items = [item for item in config["stitch"]["items"] if any(entry[0] is item for entry in frames)]
    total = len(frames)
    done = 0
    for item in items:
        paths = [entry[3] for entry in frames if entry[0] is item]
        target = os.path.join(out_dir, item["name"] + ".mp4")
        concat = target + ".ffconcat"
        with open(concat, "w", encoding="utf-8") as handle:
            handle.write("ffconcat version 1.0\n" + "".join("file '%s'\nduration %.6f\n" % (
                path.replace("'", "'\\''"), 1.0 / eval_fps(item.get("fps") or 24)) for path in paths)
                + "file '%s'\n" % paths[-1].replace("'", "'\\''"))
        command = ["ffmpeg", "-hide_banner", "-nostdin", "-loglevel", "error", "-y", "-f", "concat", "-safe", "0",
                   "-i", concat, "-r", str(item.get("fps") or 24), "-pix_fmt", "yuv420p",
                   "-vf", "scale=trunc(iw/2)*2:trunc(ih/2)*2", "-frames:v", str(len(paths)), "-progress", "pipe:1", "-nostats", target]
        process = subprocess.Popen(command, stdin=subprocess.DEVNULL, stdout=subprocess.PIPE, stderr=subprocess.PIPE, text=True)
        for line in process.stdout:
            if line.startswith("frame="):
                count = min(int(line.split("=", 1)[1]), len(paths))
                print("Encoded %d/%d: %s" % (done + count, total, target), flush=True)
        error = process.stderr.read()
        code = process.wait()
        os.remove(concat)
        if code != 0:
            raise PostError("ffmpeg failed for %s: %s" % (target, error.strip()[-500:]))
        done += len(paths)
        print("Encoded %d/%d: %s" % (done, total, target), flush=True)


def eval_fps(text):
    number, _, denominator = str(text).partition("/")
    return float(number) / float(denominator or 1)


def run(config_path, checkpoint, resume):
    config, base = load(config_path)
    frames = plan_frames(config, base)
    os.makedirs(config["stitch"]["output_dir"], exist_ok=True)
    finished = []
    if resume and checkpoint and os.path.exists(checkpoint):
        with open(checkpoint, encoding="utf-8-sig") as handle:
            saved = json.load(handle)
        if saved.get("config") == os.path.abspath(config_path):
            finished = [path for path in saved.get("stitched") or [] if image.image_size(path)]
    kept = set(finished)
    for n, (item, frame, slices, target) in enumerate(frames, 1):
        if target in kept and image.image_size(target) == (item["width"], item["height"]):
            print("Stitched %d/%d: %s (kept)" % (n, len(frames), target), flush=True)
            continue
        image.stitch(slices, item["rows"], item["width"], item["height"], target)
        finished.append(target)
        if checkpoint:
            write_json(checkpoint, {"config": os.path.abspath(config_path), "stitched": finished})
        print("Stitched %d/%d: %s" % (n, len(frames), target), flush=True)
    if isinstance(config.get("encode"), dict):
        encode(config, frames)
    print("Post-processing finished: %d panoramas in %s" % (len(frames), config["stitch"]["output_dir"]), flush=True)


def main():
    parser = argparse.ArgumentParser(prog="selvefen_post.py")
    parser.add_argument("action", choices=("preflight", "run"))
    parser.add_argument("config")
    parser.add_argument("--checkpoint")
    parser.add_argument("--resume", action="store_true")
    args = parser.parse_args()
    try:
        if args.action == "preflight":
            preflight(args.config)
        else:
            run(args.config, args.checkpoint, args.resume)
    except (PostError, OSError, ValueError, KeyError) as failure:
        print("Selvefen post failed: %s" % failure, flush=True)
        return 1
    return 0


if __name__ == "__main__":
    sys.exit(main())
