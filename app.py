#!/usr/bin/env python3
"""ScreenZoom's kernel, run by the window as: app.py DATADIR ADB ARGS...

  -open                             writes the page ui.html (shipped beside this file) into DATADIR
  -wm set ID SIZE DENSITY BATCHSEC  applies wm size and wm density to device ID through ADB, waits
                                    BATCHSEC seconds, then prints what the device reports
  -launch                           prints {"response":{"cmd":[...]}}: the scrcpy arguments for the
                                    target that launch_scaled saved in DATADIR/last-scale.json
"""
import json
import os
import shutil
import subprocess
import sys
import time


def fail(text):
    print(text)
    return 1


def wm_set(adb, dev, size, density, batchsec):
    def shell(*args):
        return subprocess.run([adb, "-s", dev, "shell", *args], capture_output=True, text=True, encoding="utf-8")

    for what, value in (("size", size), ("density", density)):
        if value:
            r = shell("wm", what, value)
            if r.returncode != 0:
                return fail("wm %s %s 失败：%s" % (what, value, (r.stdout + r.stderr).strip()))
    time.sleep(float(batchsec or 0))
    print(json.dumps({"ok": True, "size": shell("wm", "size").stdout.strip(), "density": shell("wm", "density").stdout.strip()}, ensure_ascii=False))
    return 0


def launch(data):
    try:
        with open(os.path.join(data, "last-scale.json"), encoding="utf-8-sig") as f:
            target = (json.load(f).get("target") or "").strip()
    except (OSError, ValueError):
        target = ""
    if not target:
        return fail("还没有保存过投放目标：先用 launch_scaled 存一个")
    print(json.dumps({"response": {"cmd": ["--new-display=" + target, "--keyboard=uhid"]}}))
    return 0


def main(argv):
    sys.stdout.reconfigure(encoding="utf-8")
    data, adb, args = argv[0], argv[1], argv[2:]
    if args[:1] == ["-open"]:
        os.makedirs(data, exist_ok=True)
        shutil.copyfile(os.path.join(os.path.dirname(os.path.abspath(__file__)), "ui.html"), os.path.join(data, "ui.html"))
        print(json.dumps({"ok": True}))
        return 0
    if args[:2] == ["-wm", "set"] and len(args) >= 3:
        return wm_set(adb, *(args[2:] + [""] * 4)[:4])
    if args[:1] == ["-launch"]:
        return launch(data)
    return fail("用法：app.py DATADIR ADB (-open | -wm set ID SIZE DENSITY BATCHSEC | -launch)")


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
