# Stand-in for Post/detect_cuda.py, the installer's CUDA check that HardwareProbe.CheckCuda runs as
# `python.exe -B -X utf8 detect_cuda.py <gpu index>`. It loads the machine's CUDA driver and NVRTC
# libraries, if any, and prints one JSON object: {ok, runtime, nvrtc, devices, error}.
import ctypes
import json
import sys


def load(names):
    for name in names:
        try:
            return ctypes.CDLL(name)
        except OSError:
            pass
    return None


def version(number):
    return "%d.%d" % (number // 1000, number % 1000 // 10)


def main(argv):
    index = int(argv[1]) if len(argv) > 1 else 0
    result = {"ok": False, "runtime": None, "nvrtc": None, "devices": 0, "error": None}
    cuda = load(["libcuda.so.1", "libcuda.so"])
    nvrtc = load(["libnvrtc.so"] + ["libnvrtc.so.%d" % major for major in range(13, 10, -1)])
    if cuda is None:
        result["error"] = "未找到 NVIDIA CUDA 驱动"
    elif cuda.cuInit(0) != 0:
        result["error"] = "CUDA 驱动无法初始化"
    else:
        count, driver = ctypes.c_int(), ctypes.c_int()
        cuda.cuDeviceGetCount(ctypes.byref(count))
        cuda.cuDriverGetVersion(ctypes.byref(driver))
        result["devices"] = count.value
        result["runtime"] = version(driver.value)
        if nvrtc is None:
            result["error"] = "未找到 NVRTC"
        elif index >= count.value:
            result["error"] = "GPU %d 不存在" % index
        else:
            major, minor = ctypes.c_int(), ctypes.c_int()
            nvrtc.nvrtcVersion(ctypes.byref(major), ctypes.byref(minor))
            result["nvrtc"] = "%d.%d" % (major.value, minor.value)
            result["ok"] = True
    print(json.dumps(result, ensure_ascii=False))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
