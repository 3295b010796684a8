# Stand-in for the SelvefenCamera360Render UE plug-in's shared code (no Unreal Engine here):
# the plug-in check and the "[Selvefen] ... ready" log marker, the MRQ queue asset (a .utxt
# JSON dump of the package, as MrqManifest.cs reads it), the job-folder receipts written the way
# JobFiles.cs reads them, and the file names of slices and panoramas. Used by UnrealEditor.exe
# (editor and job submission), UnrealEditor-Cmd.exe (the offscreen worker) and make-demo-project.
# Python standard library only.
import datetime
import hashlib
import json
import os
import sys
import time
import uuid

PLUGIN = "SelvefenCamera360Render"
CAMERA_CLASS = "Camera360v3_PASS_MRQ"
ENGINE_ROOT = os.path.abspath(os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "..", ".."))
BINARIES = os.path.join(ENGINE_ROOT, "Engine", "Binaries", "Win64")


# ---- time, hashes and receipts -------------------------------------------------------------

def utc():
    """UTC ISO-8601 with 7 fraction digits, as .NET writes DateTime.UtcNow.ToString("o")."""
    now = datetime.datetime.now(datetime.timezone.utc)
    return now.strftime("%Y-%m-%dT%H:%M:%S.") + "%07dZ" % (now.microsecond * 10)


def sha256(data):
    """Uppercase hex SHA-256, as JobFiles.Sha256."""
    return hashlib.sha256(data).hexdigest().upper()


def read_json(path):
    with open(path, "r", encoding="utf-8-sig") as handle:
        return json.load(handle)


def find_json(path):
    return read_json(path) if os.path.exists(path) else None


def write_json(path, value, only_new=False):
    """Atomic write through a temp file in the same folder, UTF-8 without BOM, as JobFiles.Write.
    only_new refuses to replace an existing file."""
    temp = "%s.%s.tmp" % (path, uuid.uuid4().hex)
    try:
        with open(temp, "w", encoding="utf-8") as handle:
            json.dump(value, handle, ensure_ascii=False, indent=2)
        if only_new:
            os.link(temp, path)  # fails with FileExistsError when the target exists
        else:
            os.replace(temp, path)
    finally:
        if os.path.exists(temp):
            os.remove(temp)


def filetime_of_process(pid):
    """The process start as a UTC FILETIME (100 ns since 1601), from /proc the way Mono's
    Process.StartTime derives it: boot clock minus uptime plus the start ticks."""
    with open("/proc/%d/stat" % pid) as handle:
        fields = handle.read().rsplit(")", 1)[1].split()
    start_ticks = int(fields[19])  # field 22 of stat; fields[0] is field 3
    with open("/proc/uptime") as handle:
        uptime = float(handle.read().split()[0])
    started = time.time() - uptime + start_ticks / os.sysconf("SC_CLK_TCK")
    return int(round((started + 11644473600) * 10000000))


def process_alive(pid):
    """True while the PID names a running process (a zombie counts as gone)."""
    try:
        with open("/proc/%d/stat" % pid) as handle:
            return handle.read().rsplit(")", 1)[1].split()[0] != "Z"
    except (OSError, IndexError, ValueError):
        return False


# ---- UE log -------------------------------------------------------------------------------

class Log:
    """A UE log file: "[2024.05.01-10.00.00:000][  0]Category: Verbosity: text" lines, echoed to
    stdout as -stdout does. As UE does, a log left by an earlier session is kept as
    <name>-backup-<time>.log and a new one started."""

    def __init__(self, path, echo):
        self.path, self.echo, self.frame = path, echo, 0
        os.makedirs(os.path.dirname(path), exist_ok=True)
        if os.path.exists(path):
            stem, extension = os.path.splitext(path)
            stamp = datetime.datetime.fromtimestamp(os.path.getmtime(path)).strftime("%Y.%m.%d-%H.%M.%S")
            os.replace(path, "%s-backup-%s%s" % (stem, stamp, extension))
        self.handle = open(path, "w", encoding="utf-8")

    def line(self, text):
        now = datetime.datetime.now()
        stamp = now.strftime("[%Y.%m.%d-%H.%M.%S:") + "%03d][%3d]" % (now.microsecond // 1000, self.frame % 1000)
        self.handle.write(stamp + text + "\n")
        self.handle.flush()
        if self.echo:
            print(text, flush=True)


def engine_version():
    build = read_json(os.path.join(ENGINE_ROOT, "Engine", "Build", "Build.version"))
    return build["MajorVersion"], build["MinorVersion"], build["PatchVersion"], build.get("BranchName", "")


def engine_build_id():
    return read_json(os.path.join(BINARIES, "UnrealEditor.modules"))["BuildId"]


# ---- the plug-in as the engine loads it -----------------------------------------------------

def find_plugin(project):
    """The plug-in descriptor the engine would load for this project: the project's Plugins folder
    (flat or in a same-named subfolder, at any depth), then the engine's."""
    for root in (os.path.join(os.path.dirname(project), "Plugins"), os.path.join(ENGINE_ROOT, "Engine", "Plugins")):
        for folder, dirs, files in os.walk(root):
            if PLUGIN + ".uplugin" in files:
                return os.path.join(folder, PLUGIN + ".uplugin")
    return None


def check_plugin(project):
    """Returns (descriptor path, None) when the plug-in loads in this engine for this project,
    or (path or None, reason) when it does not."""
    descriptor = read_json(project)
    for reference in descriptor.get("Plugins") or []:
        if reference.get("Name") == PLUGIN and reference.get("Enabled") is False:
            return None, "plug-in disabled in " + os.path.basename(project)
    path = find_plugin(project)
    if path is None:
        return None, "plug-in not found"
    plugin = read_json(path)
    major, minor = engine_version()[:2]
    wanted = (plugin.get("EngineVersion") or "").split(".")
    if len(wanted) >= 2 and (wanted[0], wanted[1]) != (str(major), str(minor)):
        return path, "plug-in built for UE %s, engine is %d.%d" % (plugin.get("EngineVersion"), major, minor)
    binaries = os.path.join(os.path.dirname(path), "Binaries", "Win64")
    manifest = find_json(os.path.join(binaries, "UnrealEditor.modules"))
    if manifest is None or manifest.get("BuildId") != engine_build_id():
        return path, "module build ID %s does not match the engine's %s" % (
            None if manifest is None else manifest.get("BuildId"), engine_build_id())
    for module in plugin.get("Modules") or []:
        dll = os.path.join(binaries, "UnrealEditor-%s.dll" % module.get("Name"))
        if not os.path.isfile(dll):
            return path, "missing module " + dll
    return path, None


def start_log(log, argv, project, role):
    """Writes the engine start lines and the plug-in's load marker; returns the failure reason or
    None."""
    major, minor, patch, branch = engine_version()
    log.line("LogInit: Display: Running engine for game: " + os.path.splitext(os.path.basename(project))[0])
    log.line("LogInit: Build: %s-CL-%s" % (branch, read_json(os.path.join(ENGINE_ROOT, "Engine", "Build", "Build.version"))["Changelist"]))
    log.line("LogInit: Engine Version: %d.%d.%d" % (major, minor, patch))
    log.line("LogInit: Command Line: " + " ".join(argv[1:]))
    log.line("LogInit: Base Directory: " + BINARIES + "/")
    path, reason = check_plugin(project)
    if reason is None:
        log.line("LogPluginManager: Mounting Project plugin " + PLUGIN)
        log.line("[Selvefen] %s ready (%s, plug-in %s)" % (PLUGIN, role, read_json(path).get("VersionName")))
    elif path is None:
        log.line("LogPluginManager: Warning: " + PLUGIN + ": " + reason)
    else:
        log.line("LogPluginManager: Error: Unable to load plugin '%s': %s" % (PLUGIN, reason))
        log.line("[Selvefen] 插件初始化失败：" + reason)
    return reason


# ---- the MRQ queue asset (.utxt) ------------------------------------------------------------

class Queue:
    """An MRQ queue package dump: Exports keyed by object path, ExportTable and ImportTable rows,
    object references as one-based indexes (positive: exports, negative: imports)."""

    def __init__(self, data):
        self.exports, self.table, self.imports = data["Exports"], data["ExportTable"], data["ImportTable"]
        queue = next(name for name in self.exports if name.startswith("MoviePipelineQueue") and ":" not in name and "." not in name)
        self.jobs = [self.props(ref) for ref in self.field(self.exports[queue]["Properties"]["__Value"], "Jobs")]

    @staticmethod
    def field(props, name):
        value = (props or {}).get(name)
        return value.get("__Value") if isinstance(value, dict) else None

    def key(self, ref):
        names = []
        while 0 < ref <= len(self.table):
            names.append(self.table[ref - 1]["ObjectName"])
            ref = self.table[ref - 1]["OuterIndex"]
        names.reverse()
        return names[0] + (":" + ".".join(names[1:]) if len(names) > 1 else "")

    def props(self, ref):
        return self.exports[self.key(ref)]["Properties"]["__Value"]

    def class_path(self, ref):
        index = -self.table[ref - 1]["ClassIndex"]
        names = []
        while 0 < index <= len(self.imports):
            names.append(self.imports[index - 1]["ObjectName"])
            index = abs(self.imports[index - 1]["OuterIndex"])
        return ".".join(reversed(names))

    def settings(self, job):
        """[(class path, properties)] of a job's configuration."""
        config = self.props(self.field(job, "Configuration"))
        return [(self.class_path(ref), self.props(ref)) for ref in self.field(config, "Settings")]


def resolve_tokens(text, values):
    for name, value in values.items():
        text = text.replace("{" + name + "}", value)
    return text


def queue_items(queue, project):
    """The render items of a job manifest, computed from the queue's jobs as the plug-in does."""
    items = []
    for job in queue.jobs:
        settings = queue.settings(job)
        by_class = {path.rsplit(".", 1)[-1]: props for path, props in settings}
        output = by_class["MoviePipelineOutputSetting"]
        camera = by_class.get(CAMERA_CLASS)
        if camera is None:
            raise ValueError("MRQ job %s has no %s setting" % (queue.field(job, "JobName"), CAMERA_CLASS))
        sequence = queue.field(job, "Sequence").split(".")[0]
        name = queue.field(job, "JobName")
        tokens = {"project_dir": os.path.dirname(project), "job_name": name,
                  "sequence_name": sequence.rsplit("/", 1)[-1]}
        root = os.path.normpath(resolve_tokens(queue.field(output, "OutputDirectory")["Path"], tokens))
        resolution = queue.field(output, "OutputResolution")
        capture = queue.field(camera, "SliceResolution")
        rate = queue.field(output, "OutputFrameRate")
        stereo = bool(queue.field(camera, "Stereo"))
        layout = queue.field(camera, "StitchingType").split("::")[-1].lower()
        extension = next(("." + path.rsplit("_", 1)[-1].lower() for path, _ in settings
                          if path.rsplit(".", 1)[-1].startswith("MoviePipelineImageSequenceOutput_")), None)
        if extension not in (".png", ".bmp"):
            raise ValueError("MRQ job %s needs a PNG or BMP image sequence output" % name)
        items.append({
            "name": name, "map": queue.field(job, "Map").split(".")[0],
            "mode": "selvefen_stitch" if queue.field(camera, "SelvefenStitch") else "camera360",
            "sequence": sequence, "sequence_name": tokens["sequence_name"], "output_root": root,
            "fps": "%d/%d" % (rate["Numerator"], rate["Denominator"]) if rate["Denominator"] != 1 else str(rate["Numerator"]),
            "width": resolution["X"], "height": resolution["Y"],
            "capture_width": capture["X"], "capture_height": capture["Y"],
            "settings": [path for path, _ in settings], "renderer": "camera360",
            "projection": queue.field(camera, "ProjectionType").split("::")[-1].lower(),
            "stereo": stereo, "stereo_layout": layout if stereo else None,
            # MRQ's custom end frame is exclusive; the manifest's range is inclusive.
            "frame_start": queue.field(output, "CustomStartFrame"),
            "frame_end": queue.field(output, "CustomEndFrame") - 1,
            # Output naming: "{sequence_name}.{frame_number}" with zero padding.
            "file_name_format": queue.field(output, "FileNameFormat"),
            "padding": queue.field(output, "ZeroPadFrameNumbers"), "extension": extension,
        })
    return items


# ---- output names (shared with Post/selvefen_post.py and selvefen_repair_plan.py) -----------

def naming(item):
    """prefix, padding, suffix, extension of an item's panoramas: FileNameFormat around
    {frame_number}."""
    fmt = resolve_tokens(item["file_name_format"], {"sequence_name": item["sequence_name"], "job_name": item["name"]})
    prefix, _, suffix = fmt.partition("{frame_number}")
    return prefix, item["padding"], suffix, item["extension"]


def slices_per_frame(item):
    """Six cube faces per eye."""
    return 12 if item.get("stereo") else 6


def grid_rows(item):
    """Slices are stitched as one row of faces; a top-bottom stereo frame puts each eye in a
    row."""
    return 2 if item.get("stereo") and item.get("stereo_layout") == "topbottom" else 1


def slices_root(item):
    """Where the native stitch keeps the captured slices of each frame."""
    return os.path.join(item["output_root"], "Slices")


def panorama_name(item, frame):
    prefix, padding, suffix, extension = naming(item)
    return "%s%0*d%s%s" % (prefix, padding, frame, suffix, extension)


def slice_name(item, frame, index):
    prefix, padding, suffix, extension = naming(item)
    return "%s%0*d_%02d%s" % (prefix, padding, frame, index, extension)


# ---- images -------------------------------------------------------------------------------
# Reading, writing and stitching the images is the Post stand-in's code
# (stubs/post/selvefen_image.py, beside this engine folder); the worker stitches with
# plugin.stitch.
sys.path.insert(0, os.path.join(ENGINE_ROOT, "..", "post"))
from selvefen_image import stitch, write_image  # noqa: E402


def slice_color(frame, index, count):
    """A blank slice is one flat colour: the face's hue, brightening along the timeline."""
    hue = index / count
    level = 96 + (frame * 7) % 160
    sector, rest = divmod(hue * 6, 1)
    up, down = int(level * rest), int(level * (1 - rest))
    return [(level, up, 0), (down, level, 0), (0, level, up), (0, down, level), (up, 0, level), (level, 0, down)][int(sector) % 6]


def blank_slice(path, width, height, frame, index, count):
    row = bytes(slice_color(frame, index, count)) * width
    return write_image(path, width, height, [row] * height)
