# Part of the stand-in for the install's Post folder (the stitching and encoding tools that can't
# be had here): reads and writes the slice and panorama images (8-bit RGB/RGBA PNG, 24-bit BMP)
# and stitches one frame's slices into a panorama, for selvefen_post.py and
# selvefen_repair_plan.py, and for the UE stand-in (stubs/ue), which imports it from here.
# Python standard library only.
import os
import struct
import zlib


def _chunk(kind, data):
    return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF)


def encode_image(path, width, height, rows):
    """rows: height byte strings of width RGB pixels. PNG or 24-bit BMP by the file extension."""
    if path.lower().endswith(".bmp"):
        pad = b"\0" * (-width * 3 % 4)
        body = b"".join(bytes(row[i:i + 3][::-1] for i in range(0, len(row), 3)) + pad for row in reversed(rows))
        header = b"BM" + struct.pack("<IHHI", 54 + len(body), 0, 0, 54)
        info = struct.pack("<IiiHHIIiiII", 40, width, height, 1, 24, 0, len(body), 2835, 2835, 0, 0)
        return header + info + body
    raw = b"".join(b"\0" + row for row in rows)
    return (b"\x89PNG\r\n\x1a\n" + _chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + _chunk(b"IDAT", zlib.compress(raw, 6)) + _chunk(b"IEND", b""))


def write_image(path, width, height, rows):
    data = encode_image(path, width, height, rows)
    temp = path + ".part"
    with open(temp, "wb") as handle:
        handle.write(data)
    os.replace(temp, path)
    return len(data)


def read_image(path):
    """(width, height, rows of RGB bytes) of an 8-bit RGB/RGBA PNG or a 24-bit BMP."""
    with open(path, "rb") as handle:
        data = handle.read()
    if data[:2] == b"BM":
        offset, = struct.unpack_from("<I", data, 10)
        width, height = struct.unpack_from("<ii", data, 18)
        stride = (width * 3 + 3) & ~3
        rows = []
        for y in range(abs(height)):
            row = data[offset + y * stride: offset + y * stride + width * 3]
            rows.append(bytes(b for i in range(0, len(row), 3) for b in row[i:i + 3][::-1]))
        return width, abs(height), rows[::-1] if height > 0 else rows
    if data[:8] != b"\x89PNG\r\n\x1a\n":
        raise ValueError("not a PNG or BMP image: " + path)
    pos, idat = 8, b""
    while pos < len(data):
        length, = struct.unpack_from(">I", data, pos)
        kind = data[pos + 4:pos + 8]
        body = data[pos + 8:pos + 8 + length]
        if kind == b"IHDR":
            width, height, depth, color = struct.unpack(">IIBB", body[:10])
            if depth != 8 or color not in (2, 6):
                raise ValueError("unsupported PNG (only 8-bit RGB/RGBA): " + path)
        elif kind == b"IDAT":
            idat += body
        pos += 12 + length
    channels = 3 if color == 2 else 4
    raw = zlib.decompress(idat)
    stride = width * channels
    previous = bytearray(stride)
    rows = []
    for y in range(height):
        kind = raw[y * (stride + 1)]
        line = bytearray(raw[y * (stride + 1) + 1:(y + 1) * (stride + 1)])
        for i in range(stride):
            a = line[i - channels] if i >= channels else 0
            b = previous[i]
            c = previous[i - channels] if i >= channels else 0
            if kind == 1:
                line[i] = (line[i] + a) & 255
            elif kind == 2:
                line[i] = (line[i] + b) & 255
            elif kind == 3:
                line[i] = (line[i] + (a + b) // 2) & 255
            elif kind == 4:
                p = a + b - c
                pa, pb, pc = abs(p - a), abs(p - b), abs(p - c)
                line[i] = (line[i] + (a if pa <= pb and pa <= pc else b if pb <= pc else c)) & 255
        previous = line
        rows.append(bytes(line) if channels == 3 else bytes(v for i in range(0, stride, 4) for v in line[i:i + 3]))
    return width, height, rows


def image_size(path):
    """(width, height) from the header, or None when the file is no readable PNG/BMP."""
    try:
        with open(path, "rb") as handle:
            head = handle.read(26)
        if head[:8] == b"\x89PNG\r\n\x1a\n" and head[12:16] == b"IHDR":
            return struct.unpack(">II", head[16:24])
        if head[:2] == b"BM":
            width, height = struct.unpack("<ii", head[18:26])
            return width, abs(height)
    except OSError:
        pass
    return None


def stitch(slice_paths, rows, width, height, out_path):
    """Places each frame's slices on a grid of `rows` rows (each eye a row for top-bottom
    stereo), scaled to fill width x height, and writes the panorama."""
    columns = len(slice_paths) // rows
    images = [read_image(path) for path in slice_paths]
    out = []
    for y in range(height):
        r = y * rows // height
        y0, y1 = r * height // rows, (r + 1) * height // rows
        parts = []
        for c in range(columns):
            w, h, src = images[r * columns + c]
            x0, x1 = c * width // columns, (c + 1) * width // columns
            line = src[(y - y0) * h // (y1 - y0)]
            parts.append(b"".join(line[3 * ((x - x0) * w // (x1 - x0)):3 * ((x - x0) * w // (x1 - x0)) + 3] for x in range(x0, x1)))
        out.append(b"".join(parts))
    return write_image(out_path, width, height, out)
