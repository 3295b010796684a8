# Stand-in for the install's Post\selvefen_repair_plan.py, which works out which panoramas of a
# stopped natively stitched job are missing and how to make them.
#   python -B -X utf8 selvefen_repair_plan.py <source job.json>
# Reads the job (one "selvefen_stitch" item), the frame range it ran with (handoff.json, else
# confirm.json, else the item's range) and the files on disk: each position of the range is
# "kept" when its panorama <output_root>/<prefix><frame><suffix><extension> is a readable image
# of the item's size, "stitch" when instead all its slices are in <output_root>/Slices
# (<prefix><frame>_<NN><extension>), otherwise "render". Prints the plan as UTF-8 JSON, as
# FrameRepairPlan.cs reads it (positions are zero-based; base is the first frame number;
# first/last_write_ns span the kept panoramas' write times). Exits 1 with the reason on stderr
# when the job cannot be repaired or nothing is missing.
import hashlib
import json
import os
import sys

sys.dont_write_bytecode = True  # no __pycache__ beside the stand-in
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import selvefen_image as image


def fail(message):
    sys.stderr.write(message + "\n")
    sys.exit(1)


def read_json(path):
    with open(path, encoding="utf-8-sig") as handle:
        return json.load(handle)


def main(argv):
    if len(argv) != 2:
        fail("usage: selvefen_repair_plan.py <job.json>")
    source = os.path.abspath(argv[1])
    with open(source, "rb") as handle:
        data = handle.read()
    job = json.loads(data.decode("utf-8-sig"))
    folder = os.path.dirname(source)
    if len(job.get("jobs") or []) != 1 or job["jobs"][0].get("mode") != "selvefen_stitch":
        fail("只有单个原生拼接渲染项的任务可以补帧。")
    item = job["jobs"][0]
    options = {}
    for name in ("handoff.json", "confirm.json"):
        if os.path.exists(os.path.join(folder, name)):
            options = read_json(os.path.join(folder, name))
            break
    first = item["frame_start"] if options.get("frame_start") is None else options["frame_start"]
    last = item["frame_end"] if options.get("frame_end") is None else options["frame_end"]
    fmt = item["file_name_format"].replace("{sequence_name}", item["sequence_name"]).replace("{job_name}", item["name"])
    prefix, _, suffix = fmt.partition("{frame_number}")
    padding, extension = item["padding"], item["extension"]
    count = 12 if item.get("stereo") else 6
    output_root = item["output_root"]
    slices_root = os.path.join(output_root, "Slices")
    kept, stitch, render, times = [], [], [], []
    for position in range(last - first + 1):
        number = "%0*d" % (padding, first + position)
        panorama = os.path.join(output_root, prefix + number + suffix + extension)
        if image.image_size(panorama) == (item["width"], item["height"]):
            kept.append(position)
            times.append(os.stat(panorama).st_mtime_ns)
        elif all(image.image_size(os.path.join(slices_root, "%s%s_%02d%s" % (prefix, number, k, extension)))
                 for k in range(count)):
            stitch.append(position)
        else:
            render.append(position)
    if not stitch and not render:
        fail("全部 %d 张全景都已存在，无需补帧。" % len(kept))
    plan = {
        "source": source, "source_sha256": hashlib.sha256(data).hexdigest().upper(), "project": job["project"],
        "output_root": output_root, "slices_root": slices_root, "prefix": prefix, "suffix": suffix,
        "extension": extension, "padding": padding, "width": item["width"], "height": item["height"],
        "total": last - first + 1, "base": first, "slices_per_frame": count,
        "first_write_ns": min(times) if times else 0, "last_write_ns": max(times) if times else 0,
        "kept": kept, "stitch": stitch, "render": render,
    }
    sys.stdout.buffer.write(json.dumps(plan, ensure_ascii=False).encode("utf-8"))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
