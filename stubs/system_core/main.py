# STAND-IN for the counting engine (system_core/main.py of the delivered program).
# The real engine detects vehicles with a YOLO model on PyTorch; neither can be had here. This plain
# Python 3 script (standard library only) speaks the same protocol: one JSON object a line on stdout,
# flushed, each with "event"; integers are JSON integers.
#
#   doctor                  what the installer stand-ins put in place (install/installed/<part>.json
#                           records and the weight files in models/)
#   count --video V --camera L --out O --model M --device D --workers N --priority low|normal
#         [--end S --snapshot-every N] [--classes C]
#                           counts moving objects that differ from the background: frames come from
#                           ffmpeg at most 320 px wide (rgb24, for crops and snapshots) and are looked
#                           at in grey at half that; a background (the median of frames across the
#                           recording, then a running one with selective update), a
#                           threshold and connected components give blobs, nearest-centroid tracking
#                           gives tracks, and a track counts once per line when its step crosses it.
#   classify --run R        recomputes class/disputed of events.csv and by_class/classes of summary.json
#   harvest --run R --out T copies the crops of a run into a training folder by class, labels.csv
#   teach --data T --out F  builds a classes model (mean box area per class) from labels.csv
#
# Class from the box size in full-frame pixels, as a share a = w*h / (W*H) of the frame:
#   a < 0.006 motorcycle, a < 0.03 car, a < 0.06 truck, else bus.
# A blob smaller than 0.001 of the frame is noise.
import argparse
import csv
import datetime
import json
import os
import shutil
import struct
import subprocess
import sys
import time
import zlib

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
CLASS_LIMITS = [(0.006, "motorcycle"), (0.03, "car"), (0.06, "truck")]
BIGGEST = "bus"
NOISE = 0.001
THRESHOLD = 30          # grey levels a pixel must differ from the background by
MISSES = 8              # frames a track may go unseen before it ends
AUTO_ORDER = ["tensorrt", "cuda", "directml", "openvino-gpu", "openvino-cpu", "cpu"]
EVENT_COLUMNS = ["event", "time", "frame", "track", "line", "zone", "maneuver", "detector",
                 "verified", "class", "disputed", "w", "h", "crop"]


def emit(event, **fields):
    fields = {"event": event, **fields}
    sys.stdout.write(json.dumps(fields, ensure_ascii=False) + "\n")
    sys.stdout.flush()


class Refused(Exception):
    """A refusal: an "error" event with this text and exit code 2."""


class Parser(argparse.ArgumentParser):
    def error(self, message):
        raise Refused("неверные аргументы: " + message)


# ---------------------------------------------------------------- doctor

def installed_records():
    """The records the installer stand-ins leave: {"part", "fields": {doctor fields}, "backends": [...]}."""
    folder = os.path.join(ROOT, "install", "installed")
    records = []
    if os.path.isdir(folder):
        for name in sorted(os.listdir(folder)):
            if name.endswith(".json"):
                try:
                    with open(os.path.join(folder, name), encoding="utf-8") as f:
                        records.append(json.load(f))
                except (OSError, ValueError):
                    pass
    return records


def backends():
    found = {"cpu"}
    for record in installed_records():
        found.update(b for b in record.get("backends", []) if isinstance(b, str))
    return [b for b in AUTO_ORDER if b in found] + sorted(found - set(AUTO_ORDER))


def doctor(_args):
    import platform
    answer = {"python": platform.python_version()}
    for record in installed_records():
        answer.update(record.get("fields", {}))
    have = backends()
    answer["backends"] = have
    answer["backend"] = have[0]
    models = os.path.join(ROOT, "models")
    answer["models"] = sorted(n for n in os.listdir(models)
                              if os.path.isfile(os.path.join(models, n))) if os.path.isdir(models) else []
    emit("doctor", **answer)
    return 0


# ---------------------------------------------------------------- lines file and placement rules

def num(value, default=0.0):
    return float(value) if isinstance(value, (int, float)) and not isinstance(value, bool) else default


def text(value):
    return value if isinstance(value, str) else ""


def folded(value):
    """Property names as Camera.Load reads them: without regard to case (the PascalCase spelling kept)."""
    if isinstance(value, dict):
        return {NAMES.get(k.lower(), k): folded(v) for k, v in value.items()}
    if isinstance(value, list):
        return [folded(v) for v in value]
    return value


NAMES = {n.lower(): n for n in ["Name", "Width", "Height", "Lines", "Zones", "Id", "X1", "Y1", "X2", "Y2", "Pos",
                                "Neg", "Zone", "Gate", "Branch", "PosIsEntry", "Check", "Scale", "Model"]}


def load_camera(path):
    """The lines file as Camera serialises it, with C#'s defaults for what is missing."""
    try:
        with open(path, encoding="utf-8-sig") as f:
            doc = json.load(f)
    except (OSError, ValueError) as ex:
        raise Refused(f"файл линий не читается: {path} ({ex})")
    if not isinstance(doc, dict):
        raise Refused(f"файл линий не читается: {path}")
    doc = folded(doc)
    lines = []
    for l in doc.get("Lines") or []:
        if isinstance(l, dict):
            lines.append({"Id": text(l.get("Id")), "X1": num(l.get("X1")), "Y1": num(l.get("Y1")),
                          "X2": num(l.get("X2")), "Y2": num(l.get("Y2")), "Pos": text(l.get("Pos")),
                          "Neg": text(l.get("Neg")), "Zone": text(l.get("Zone")), "Gate": l.get("Gate") is True,
                          "Branch": text(l.get("Branch")), "PosIsEntry": l.get("PosIsEntry") is not False,
                          "Check": l.get("Check") is True})
    zones = []
    for z in doc.get("Zones") or []:
        if isinstance(z, dict):
            zones.append({"Id": text(z.get("Id")), "X1": int(num(z.get("X1"))), "Y1": int(num(z.get("Y1"))),
                          "X2": int(num(z.get("X2"))), "Y2": int(num(z.get("Y2"))),
                          "Scale": int(num(z.get("Scale"), 1)), "Model": text(z.get("Model"))})
    return {"Name": text(doc.get("Name")), "Width": int(num(doc.get("Width"))),
            "Height": int(num(doc.get("Height"))), "Lines": lines, "Zones": zones}


def gate_name(name):
    return name.endswith(":in") or name.endswith(":out")


def placement_problem(camera):
    """(name, Russian message) of the first placement problem, or None: the rules and names of
    Camera.Broken() in the C# program (Core/Camera.cs), in the same order."""
    if not camera["Zones"]:
        return "no_zone", "Одна зона должна остаться."
    ids = {z["Id"] for z in camera["Zones"]}
    for l in camera["Lines"]:
        if l["Zone"] not in ids:
            return "unknown_zone", f"Линия «{l['Id']}» в зоне «{l['Zone']}», а такой зоны нет."
        if l["Gate"]:
            if not l["Branch"]:
                return "no_branch", f"У ворот «{l['Id']}» нет имени ветки."
        elif not l["Pos"]:
            return "no_maneuver", f"У линии «{l['Id']}» нет имени манёвра."
        elif gate_name(l["Pos"]) or gate_name(l["Neg"]):
            return "gate_maneuver", f"Линия «{l['Id']}» не ворота: имена манёвров вида «ветка:in» ей не подходят."
    return None


def placement_names():
    """Problem names that tests/placement_cases.json names; only those are refused."""
    try:
        with open(os.path.join(ROOT, "tests", "placement_cases.json"), encoding="utf-8-sig") as f:
            return {c.get("problem") for c in json.load(f).get("cases", []) if isinstance(c, dict)} - {None}
    except (OSError, ValueError, AttributeError):
        return set()


# ---------------------------------------------------------------- video

def tool(name):
    """As Ffmpeg.Find: <root>/Tools/ffmpeg/bin/<name>.exe first, then the PATH."""
    own = os.path.join(ROOT, "Tools", "ffmpeg", "bin", name + ".exe")
    if os.path.isfile(own):
        return own
    found = shutil.which(name)
    if not found:
        raise Refused(f"не найден {name}: откройте раздел УСТАНОВКА")
    return found


def rate(value):
    try:
        a, _, b = str(value).partition("/")
        r = float(a) / float(b or 1)
        return r if r > 0 else 0.0
    except (ValueError, ZeroDivisionError):
        return 0.0


def probe(video):
    try:
        out = subprocess.run([tool("ffprobe"), "-v", "error", "-select_streams", "v:0", "-show_entries",
                              "stream=width,height,avg_frame_rate,r_frame_rate,nb_frames,duration:format=duration",
                              "-of", "json", video], capture_output=True, timeout=60)
        info = json.loads(out.stdout.decode("utf-8", "replace") or "{}")
        stream = info["streams"][0]
    except (OSError, ValueError, KeyError, IndexError, subprocess.TimeoutExpired):
        raise Refused(f"запись не читается: {video}")
    fps = rate(stream.get("avg_frame_rate")) or rate(stream.get("r_frame_rate")) or 25.0
    try:
        seconds = float(stream.get("duration") or info.get("format", {}).get("duration") or 0)
    except ValueError:
        seconds = 0.0
    try:
        frames = int(stream.get("nb_frames") or 0)
    except ValueError:
        frames = 0
    if frames <= 0:
        frames = int(round(seconds * fps))
    return int(stream["width"]), int(stream["height"]), fps, frames, seconds


# ---------------------------------------------------------------- pictures

def write_png(path, w, h, rgb):
    raw = b"".join(b"\x00" + bytes(rgb[y * w * 3:(y + 1) * w * 3]) for y in range(h))

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xffffffff)

    with open(path, "wb") as f:
        f.write(b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0))
                + chunk(b"IDAT", zlib.compress(raw, 6)) + chunk(b"IEND", b""))


def crop(rgb, w, h, box):
    x0, y0, x1, y1 = (max(0, min(w, box[0])), max(0, min(h, box[1])), max(0, min(w, box[2])), max(0, min(h, box[3])))
    x1, y1 = max(x1, x0 + 1), max(y1, y0 + 1)
    x1, y1 = min(x1, w), min(y1, h)
    x0, y0 = min(x0, x1 - 1), min(y0, y1 - 1)
    return x1 - x0, y1 - y0, b"".join(bytes(rgb[(y * w + x0) * 3:(y * w + x1) * 3]) for y in range(y0, y1))


def put(img, w, h, x, y, color):
    if 0 <= x < w and 0 <= y < h:
        img[(y * w + x) * 3:(y * w + x) * 3 + 3] = color


def draw_line(img, w, h, x0, y0, x1, y1, color):
    steps = int(max(abs(x1 - x0), abs(y1 - y0))) + 1
    for i in range(steps + 1):
        t = i / steps
        put(img, w, h, int(round(x0 + (x1 - x0) * t)), int(round(y0 + (y1 - y0) * t)), color)


def draw_box(img, w, h, box, color):
    x0, y0, x1, y1 = box
    for a, b, c, d in ((x0, y0, x1, y0), (x0, y1, x1, y1), (x0, y0, x0, y1), (x1, y0, x1, y1)):
        draw_line(img, w, h, a, b, c, d, color)


# ---------------------------------------------------------------- classes

def size_class(w, h, frame_area):
    share = w * h / frame_area if frame_area > 0 else 0
    for limit, name in CLASS_LIMITS:
        if share < limit:
            return name
    return BIGGEST


def load_classes_model(path):
    """{class: mean box area} of a classes model file, or None when there is none or it is unreadable."""
    if not path or not os.path.isfile(path):
        return None
    try:
        with open(path, encoding="utf-8") as f:
            doc = json.load(f)
        classes = {k: float(v) for k, v in doc.get("classes", {}).items()}
        return classes or None
    except (OSError, ValueError, AttributeError, TypeError):
        sys.stderr.write(f"classes model {path} is not a mean-size model; ignored\n")
        return None


def verify(model, w, h):
    if not model:
        return ""
    return min(model, key=lambda c: abs(model[c] - w * h))


def in_total(maneuver, check):
    """Total counts each vehicle once: gate exits and from→to paths are not added, nor check lines."""
    return maneuver not in check and not maneuver.endswith(":out") and " → " not in maneuver


def tally(events, check):
    by_class, classes = {}, {}
    for e in events:
        m, c = e["maneuver"], e["class"]
        by_class.setdefault(m, {})
        by_class[m][c] = by_class[m].get(c, 0) + 1
        if in_total(m, check):
            classes[c] = classes.get(c, 0) + 1
    return by_class, classes


def write_atomic(path, data):
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8", newline="") as f:
        f.write(data)
    os.replace(tmp, path)


def write_events(path, events):
    import io
    out = io.StringIO()
    writer = csv.DictWriter(out, fieldnames=EVENT_COLUMNS, lineterminator="\n")
    writer.writeheader()
    for e in events:
        writer.writerow({k: e.get(k, "") for k in EVENT_COLUMNS})
    write_atomic(path, out.getvalue())


def read_events(path):
    with open(path, encoding="utf-8", newline="") as f:
        return list(csv.DictReader(f))


# ---------------------------------------------------------------- count

def cross(ax, ay, bx, by):
    return ax * by - ay * bx


def crossing(p1, p2, line):
    """The point where the step p1→p2 crosses the line's segment, or None (half-open: a touch counts once)."""
    ax, ay, bx, by = line["X1"], line["Y1"], line["X2"], line["Y2"]
    s1 = cross(bx - ax, by - ay, p1[0] - ax, p1[1] - ay)
    s2 = cross(bx - ax, by - ay, p2[0] - ax, p2[1] - ay)
    if (s1 < 0) == (s2 < 0):
        return None
    t1 = cross(p2[0] - p1[0], p2[1] - p1[1], ax - p1[0], ay - p1[1])
    t2 = cross(p2[0] - p1[0], p2[1] - p1[1], bx - p1[0], by - p1[1])
    if t1 * t2 > 0:
        return None
    k = s1 / (s1 - s2)
    return p1[0] + (p2[0] - p1[0]) * k, p1[1] + (p2[1] - p1[1]) * k


def grey_of(rgb, pw, gh):
    """The green of every other pixel of every other row: the small grey picture blobs are found in."""
    row = pw * 3
    return b"".join(rgb[2 * y * row + 1:2 * y * row + row:6] for y in range(gh))


def still_background(video, seconds, pw, ph, gh):
    """The per-pixel median of nine frames spread over the recording (×16): what stays put is the
    road, so a vehicle in the first frame leaves no ghost behind."""
    samples = []
    for k in range(9):
        out = subprocess.run([tool("ffmpeg"), "-v", "error", "-nostdin", "-ss", f"{seconds * (k + 0.5) / 9:.2f}",
                              "-i", video, "-frames:v", "1", "-vf", f"scale={pw}:{ph}", "-pix_fmt", "rgb24",
                              "-f", "rawvideo", "-"], stdout=subprocess.PIPE, stderr=subprocess.DEVNULL).stdout
        if len(out) == pw * ph * 3:
            samples.append(grey_of(out, pw, gh))
    return [sorted(p)[len(p) // 2] * 16 for p in zip(*samples)] if samples else None


def blobs(fg, gw, gh):
    """Connected groups of foreground pixels (neighbours up to 2 px apart): [(x0, y0, x1, y1, n)]."""
    mask = bytearray(gw * gh)
    for i in fg:
        mask[i] = 1
    found = []
    for start in fg:
        if not mask[start]:
            continue
        mask[start] = 0
        stack = [start]
        x0 = x1 = start % gw
        y0 = y1 = start // gw
        n = 0
        while stack:
            i = stack.pop()
            n += 1
            x, y = i % gw, i // gw
            x0, x1, y0, y1 = min(x0, x), max(x1, x), min(y0, y), max(y1, y)
            for dy in (-2, -1, 0, 1, 2):
                yy = y + dy
                if 0 <= yy < gh:
                    row = yy * gw
                    for dx in (-2, -1, 0, 1, 2):
                        xx = x + dx
                        if 0 <= xx < gw and mask[row + xx]:
                            mask[row + xx] = 0
                            stack.append(row + xx)
        found.append((x0, y0, x1 + 1, y1 + 1, n))
    return found


def maneuvers_of(camera):
    """Every maneuver the lines can give at the start (from→to paths appear as they happen), and the check ones."""
    names, check = [], []
    for l in camera["Lines"]:
        own = [l["Branch"] + ":in", l["Branch"] + ":out"] if l["Gate"] else [l["Pos"]] + ([l["Neg"]] if l["Neg"] else [])
        for m in own:
            if m and m not in names:
                names.append(m)
            if l["Check"] and m and m not in check:
                check.append(m)
    return names, check


def count(a):
    started = datetime.datetime.now()
    camera = load_camera(a.camera)
    problem = placement_problem(camera)
    if problem and problem[0] in placement_names():
        raise Refused(problem[1])
    W, H, fps, total_frames, seconds = probe(a.video)
    if (camera["Width"], camera["Height"]) != (W, H):
        raise Refused(f"Линии проведены для кадра {camera['Width']}×{camera['Height']}, а у записи {W}×{H}")
    if a.priority == "low":
        try:
            os.nice(10)
        except OSError:
            pass

    trial = a.end is not None
    os.makedirs(a.out, exist_ok=True)
    if trial:
        for name in os.listdir(a.out):
            path = os.path.join(a.out, name)
            shutil.rmtree(path) if os.path.isdir(path) else os.remove(path)
    shutil.copyfile(a.camera, os.path.join(a.out, "camera.json"))
    crops = os.path.join(a.out, "crops")
    os.makedirs(crops, exist_ok=True)

    backend = a.device if a.device != "auto" else backends()[0]
    workers = a.workers if a.workers > 0 else 1
    emit("start", backend=backend, workers=workers)

    planned = total_frames
    if trial:
        planned = min(total_frames, int(round(a.end * fps))) if total_frames > 0 else int(round(a.end * fps))
    classes_model = load_classes_model(a.classes)

    # Picture sizes: pw×ph rgb for crops and snapshots, gw×gh grey (every other pixel) for finding.
    pw = min(320, W) // 2 * 2
    ph = max(2, int(round(H * pw / W)) // 2 * 2)
    gw, gh = pw // 2, ph // 2
    sx, sy = W / gw, H / gh          # grey px → frame px
    px, py = pw / W, ph / H          # frame px → rgb px
    frame_area = W * H
    gate = 0.12 * (W * W + H * H) ** 0.5
    zones = {z["Id"]: z for z in camera["Zones"]}

    names, check = maneuvers_of(camera)
    counts = {m: 0 for m in names}
    events, tracks, next_track = [], [], 1
    t16 = THRESHOLD * 16
    bg = still_background(a.video, min(seconds, a.end) if trial else seconds, pw, ph, gh)
    snap_every = a.snapshot_every if trial and a.snapshot_every and a.snapshot_every > 0 else 0
    next_snap = snap_every / 2 if snap_every else None

    def total():
        return sum(n for m, n in counts.items() if in_total(m, check))

    def add_event(track, line, zone, maneuver, frame_no, rgb):
        box = track["box"]
        w, h = int(round(box[2] - box[0])), int(round(box[3] - box[1]))
        detector = size_class(w, h, frame_area)
        verified = verify(classes_model, w, h)
        n = len(events) + 1
        cw, ch, pixels = crop(rgb, pw, ph, (int(box[0] * px), int(box[1] * py),
                                             int(round(box[2] * px)), int(round(box[3] * py))))
        write_png(os.path.join(crops, f"{n:06d}.png"), cw, ch, pixels)
        events.append({"event": n, "time": f"{frame_no / fps:.2f}", "frame": frame_no, "track": track["id"],
                       "line": line["Id"], "zone": zone, "maneuver": maneuver, "detector": detector,
                       "verified": verified, "class": verified or detector,
                       "disputed": 1 if verified and verified != detector else 0,
                       "w": w, "h": h, "crop": f"crops/{n:06d}.png"})
        counts[maneuver] = counts.get(maneuver, 0) + 1

    cmd = [tool("ffmpeg"), "-v", "error", "-nostdin", "-i", a.video]
    if trial:
        cmd += ["-t", str(a.end)]
    cmd += ["-an", "-sn", "-vf", f"scale={pw}:{ph}", "-pix_fmt", "rgb24", "-f", "rawvideo", "-"]
    reader = subprocess.Popen(cmd, stdout=subprocess.PIPE, stderr=sys.stderr)
    size = pw * ph * 3
    frame_no = 0
    clock = time.monotonic()
    last_said = clock
    try:
        while True:
            rgb = reader.stdout.read(size)
            if len(rgb) < size:
                break
            grey = grey_of(rgb, pw, gh)
            if bg is None:
                bg = [v * 16 for v in grey]
            diff = [v * 16 - b for v, b in zip(grey, bg)]
            fg = [i for i, d in enumerate(diff) if d > t16 or d < -t16]
            # The background follows the picture where nothing moves, and only slowly under a blob.
            bg = [b + (d >> 4 if -t16 <= d <= t16 else d >> 8) for b, d in zip(bg, diff)]

            found = []
            for x0, y0, x1, y1, n in blobs(fg, gw, gh):
                box = (x0 * sx, y0 * sy, x1 * sx, y1 * sy)
                if (box[2] - box[0]) * (box[3] - box[1]) >= NOISE * frame_area:
                    found.append({"box": box, "c": ((box[0] + box[2]) / 2, (box[1] + box[3]) / 2)})

            # Nearest centroid first: every pair under the gate distance, shortest taken first.
            pairs = sorted((((t["c"][0] - b["c"][0]) ** 2 + (t["c"][1] - b["c"][1]) ** 2) ** 0.5, ti, bi)
                           for ti, t in enumerate(tracks) for bi, b in enumerate(found))
            used_t, used_b = set(), set()
            for dist, ti, bi in pairs:
                if dist > gate or ti in used_t or bi in used_b:
                    continue
                used_t.add(ti)
                used_b.add(bi)
                t, b = tracks[ti], found[bi]
                p1, p2 = t["c"], b["c"]
                t.update(box=b["box"], c=p2, misses=0)
                for line in camera["Lines"]:
                    if line["Id"] in t["lines"]:
                        continue
                    at = crossing(p1, p2, line)
                    if at is None:
                        continue
                    zone = zones.get(line["Zone"])
                    if zone and not (zone["X1"] <= at[0] <= zone["X2"] and zone["Y1"] <= at[1] <= zone["Y2"]):
                        continue
                    zone_id = line["Zone"] or "frame"
                    along = (p2[0] - p1[0]) * -(line["Y2"] - line["Y1"]) + (p2[1] - p1[1]) * (line["X2"] - line["X1"]) > 0
                    if line["Gate"]:
                        t["lines"].add(line["Id"])
                        if along == line["PosIsEntry"]:
                            add_event(t, line, zone_id, line["Branch"] + ":in", frame_no, rgb)
                            t["entry"] = line["Branch"]
                        else:
                            add_event(t, line, zone_id, line["Branch"] + ":out", frame_no, rgb)
                            if t["entry"] is not None:
                                add_event(t, line, zone_id, f"{t['entry']} → {line['Branch']}", frame_no, rgb)
                                t["entry"] = None
                    else:
                        maneuver = line["Pos"] if along else line["Neg"]
                        if maneuver:
                            t["lines"].add(line["Id"])
                            add_event(t, line, zone_id, maneuver, frame_no, rgb)
            for ti, t in enumerate(tracks):
                if ti not in used_t:
                    t["misses"] += 1
            tracks = [t for t in tracks if t["misses"] <= MISSES]
            for bi, b in enumerate(found):
                if bi not in used_b:
                    tracks.append({"id": next_track, "box": b["box"], "c": b["c"], "misses": 0,
                                   "lines": set(), "entry": None})
                    next_track += 1

            if next_snap is not None and frame_no / fps >= next_snap:
                picture = bytearray(rgb)
                for line in camera["Lines"]:
                    color = (255, 0, 255) if line["Gate"] else (128, 128, 128) if line["Check"] else (255, 220, 0)
                    draw_line(picture, pw, ph, line["X1"] * px, line["Y1"] * py, line["X2"] * px, line["Y2"] * py, color)
                    mx, my = (line["X1"] + line["X2"]) / 2 * px, (line["Y1"] + line["Y2"]) / 2 * py
                    nx, ny = -(line["Y2"] - line["Y1"]), line["X2"] - line["X1"]
                    length = (nx * nx + ny * ny) ** 0.5 or 1
                    draw_line(picture, pw, ph, mx, my, mx + nx / length * 12, my + ny / length * 12, color)
                for t in tracks:
                    if t["misses"] == 0:
                        b = t["box"]
                        draw_box(picture, pw, ph, (b[0] * px, b[1] * py, b[2] * px - 1, b[3] * py - 1), (0, 255, 0))
                write_png(os.path.join(a.out, f"snapshot_{int(round(next_snap)):04d}.png"), pw, ph, picture)
                next_snap += snap_every

            frame_no += 1
            now = time.monotonic()
            if now - last_said >= 1.0:
                last_said = now
                emit("progress", frame=frame_no, frames=planned, rate=round(frame_no / max(now - clock, 1e-6), 1),
                     counts=counts, total=total())
    finally:
        reader.stdout.close()
        reader.wait()

    now = time.monotonic()
    emit("progress", frame=frame_no, frames=planned, rate=round(frame_no / max(now - clock, 1e-6), 1),
         counts=counts, total=total())
    write_events(os.path.join(a.out, "events.csv"), events)
    by_class, classes = tally(events, check)
    summary = {"when": started.strftime("%Y-%m-%dT%H:%M:%S"), "model": a.model,
               "classes_model": a.classes or "", "device": a.device, "backend": backend, "workers": workers,
               "video": os.path.abspath(a.video), "camera": os.path.abspath(a.camera), "frames": frame_no,
               "fps": fps, "seconds": round(frame_no / fps, 2), "counts": counts, "by_class": by_class,
               "classes": classes, "total": total(), "check": check}
    short = None
    if planned > 0 and frame_no < planned - max(3, planned // 50):
        short = {"read": frame_no, "expected": planned}
        summary["short"] = short
    write_atomic(os.path.join(a.out, "summary.json"), json.dumps(summary, ensure_ascii=False, indent=1))
    if short:
        emit("done", short=short)
    else:
        emit("done")
    return 0


# ---------------------------------------------------------------- classify, harvest, teach

def classify(a):
    summary_file = os.path.join(a.run, "summary.json")
    events_file = os.path.join(a.run, "events.csv")
    try:
        with open(summary_file, encoding="utf-8") as f:
            summary = json.load(f)
        events = read_events(events_file)
    except (OSError, ValueError) as ex:
        raise Refused(f"прогон не читается: {a.run} ({ex})")
    model = load_classes_model(summary.get("classes_model") or "")
    marks = {}
    review = os.path.join(a.run, "review.csv")
    if os.path.isfile(review):
        with open(review, encoding="utf-8-sig", newline="") as f:
            for row in csv.DictReader(f):
                if (row.get("event") or "").strip() and (row.get("class") or "").strip():
                    marks[row["event"].strip()] = row["class"].strip()
    for e in events:
        try:
            w, h = int(float(e.get("w") or 0)), int(float(e.get("h") or 0))
        except ValueError:
            w = h = 0
        verified = verify(model, w, h)
        e["verified"] = verified
        e["class"] = marks.get(str(e["event"]).strip()) or verified or e["detector"]
        e["disputed"] = 1 if verified and verified != e["detector"] else 0
    write_events(events_file, events)
    summary["by_class"], summary["classes"] = tally(events, summary.get("check") or [])
    write_atomic(summary_file, json.dumps(summary, ensure_ascii=False, indent=1))
    emit("done", events=len(events), marked=len(marks))
    return 0


def harvest(a):
    run = os.path.abspath(a.run)
    try:
        events = read_events(os.path.join(run, "events.csv"))
    except OSError as ex:
        raise Refused(f"прогон не читается: {run} ({ex})")
    os.makedirs(a.out, exist_ok=True)
    labels = os.path.join(a.out, "labels.csv")
    known = set()
    if os.path.isfile(labels):
        with open(labels, encoding="utf-8", newline="") as f:
            known = {row.get("file") for row in csv.DictReader(f)}
    run_id = os.path.basename(run.rstrip(os.sep))
    added = 0
    new = not os.path.isfile(labels)
    with open(labels, "a", encoding="utf-8", newline="") as f:
        writer = csv.writer(f, lineterminator="\n")
        if new:
            writer.writerow(["file", "class", "w", "h"])
        for i, e in enumerate(events):
            source = os.path.join(run, e.get("crop") or "")
            if not e.get("crop") or not os.path.isfile(source):
                continue
            cls = e.get("class") or e.get("detector") or "car"
            name = f"crops/{cls}/{run_id}_{int(e['event']):06d}.png"
            os.makedirs(os.path.join(a.out, "crops", cls), exist_ok=True)
            shutil.copyfile(source, os.path.join(a.out, name))
            if name not in known:
                writer.writerow([name, cls, e.get("w", ""), e.get("h", "")])
                known.add(name)
                added += 1
            if i % 50 == 0:
                emit("progress", step=i + 1, steps=len(events))
    emit("done", crops=added, folder=os.path.abspath(a.out))
    return 0


def teach(a):
    labels = os.path.join(a.data, "labels.csv")
    sums = {}
    try:
        with open(labels, encoding="utf-8", newline="") as f:
            for row in csv.DictReader(f):
                try:
                    area = float(row["w"]) * float(row["h"])
                except (KeyError, TypeError, ValueError):
                    continue
                s = sums.setdefault(row.get("class") or "car", [0.0, 0])
                s[0] += area
                s[1] += 1
    except OSError:
        raise Refused(f"нет меток для обучения: {labels}")
    if not sums:
        raise Refused(f"нет меток для обучения: {labels}")
    emit("progress", step=1, steps=1, classes=len(sums), samples=sum(n for _, n in sums.values()))
    model = {"kind": "mean-size", "classes": {c: round(s / n, 1) for c, (s, n) in sorted(sums.items())}}
    folder = os.path.dirname(os.path.abspath(a.out))
    os.makedirs(folder, exist_ok=True)
    write_atomic(a.out, json.dumps(model, ensure_ascii=False, indent=1))
    emit("done", model=os.path.abspath(a.out), classes=model["classes"])
    return 0


# ---------------------------------------------------------------- entry

def main(argv):
    try:
        sys.stdout.reconfigure(encoding="utf-8")
    except AttributeError:
        pass
    parser = Parser(prog="main.py", add_help=False)
    commands = parser.add_subparsers(dest="command", parser_class=Parser)
    commands.add_parser("doctor", add_help=False)
    p = commands.add_parser("count", add_help=False)
    p.add_argument("--video", required=True)
    p.add_argument("--camera", required=True)
    p.add_argument("--out", required=True)
    p.add_argument("--model", default="yolo26s.pt")
    p.add_argument("--device", default="auto")
    p.add_argument("--workers", type=int, default=0)
    p.add_argument("--priority", choices=["low", "normal"], default="normal")
    p.add_argument("--end", type=float)
    p.add_argument("--snapshot-every", type=float, default=10.0)
    p.add_argument("--classes", default="")
    p = commands.add_parser("classify", add_help=False)
    p.add_argument("--run", required=True)
    p = commands.add_parser("harvest", add_help=False)
    p.add_argument("--run", required=True)
    p.add_argument("--out", required=True)
    p = commands.add_parser("teach", add_help=False)
    p.add_argument("--data", required=True)
    p.add_argument("--out", required=True)
    try:
        a = parser.parse_args(argv)
        if not a.command:
            raise Refused("не указана команда: doctor, count, classify, harvest, teach")
        return {"doctor": doctor, "count": count, "classify": classify, "harvest": harvest, "teach": teach}[a.command](a)
    except Refused as ex:
        emit("error", text=str(ex))
        return 2


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
