"""Stand-in for the app's Python side (serve.py), run by runtime/pythonw.exe: only the modes that
Launcher.exe and Settings.exe pass it. It serves nothing; the stage is an empty window."""
import json
import os
import secrets
import subprocess
import sys

here = os.path.dirname(os.path.abspath(__file__))
# Where Settings.cs reads config.json: $UCHINOKO_HOME, else its folder under Mono's local
# application-data folder.
home = os.environ.get("UCHINOKO_HOME") or os.path.join(
    os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share"), "UchinokoMuseWindows")
config = os.path.join(home, "config.json")
mode = sys.argv[1]
if mode == "init":
    os.makedirs(home, exist_ok=True)
    with open(config, "w", encoding="utf-8") as f:
        json.dump({"ports": {"stage": 8765, "voice": 8766, "sensor": 8767, "gpu": 8768},
                   "start_modules": ["voice", "sensor"], "tailscale_ipv4": "", "camera_device": "",
                   "gpu_parallel": False, "voice_priority": True,
                   "token": secrets.token_urlsafe(32)}, f, indent=2)
elif mode in ("launch", "stage"):
    import time
    import tkinter
    # $STAGE_DELAY seconds stand for the app's load time, so that the splash can be seen.
    time.sleep(float(os.environ.get("STAGE_DELAY") or 0))
    stage = tkinter.Tk()
    stage.title("うちのこミューズ")  # the title that StageOpen in Launcher.cs looks for
    stage.geometry("480x320")
    stage.mainloop()
elif mode == "settings":
    subprocess.run(["mono", os.path.join(here, "Settings.exe")])
elif mode in ("voice", "sensor", "gpu"):
    with open(config, encoding="utf-8") as f:
        print(mode, json.load(f)["ports"][mode], flush=True)
else:
    sys.exit("serve.py: unknown mode " + mode)
