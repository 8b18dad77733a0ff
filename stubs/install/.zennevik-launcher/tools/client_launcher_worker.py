"""Stand-in for the game update worker (client_launcher_worker), written from the launcher's side.

Engine starts it with the client's .zennevik-launcher folder as its working folder and writes one
request line {action, channel (base64), read_only, attempt_id}. It takes the release from the
channel and the manifest Engine verified and cached, hashes each listed game file under the client
folder and, unless read_only, downloads each one that differs from <base_url>/payload/<path>,
checks its size and SHA-256 and replaces it atomically. For play it then starts the game. Every
message is one JSON line on stdout; a failure is an "error" line and a non-zero exit.
"""
import base64
import hashlib
import json
import os
import subprocess
import sys
import time
import urllib.parse
import urllib.request

# Windows FILETIME counts 100 ns ticks from 1601-01-01; this is 1970-01-01 on that scale.
EPOCH_AS_FILETIME = 116444736000000000


def send(message_type, **fields):
    print(json.dumps({"type": message_type, **fields}), flush=True)


def sha256(path):
    digest = hashlib.sha256()
    with open(path, "rb") as stream:
        for block in iter(lambda: stream.read(1 << 20), b""):
            digest.update(block)
    return digest.hexdigest()


def replace(path, data, mode=None):
    # A temporary file beside the target, then one rename: a reader sees the old or the new file.
    os.makedirs(os.path.dirname(path), exist_ok=True)
    temporary = path + ".download"
    with open(temporary, "wb") as stream:
        stream.write(data)
        stream.flush()
        os.fsync(stream.fileno())
    if mode is not None:
        os.chmod(temporary, mode)
    os.replace(temporary, path)


def main():
    request = json.loads(sys.stdin.readline())
    root = os.getcwd()
    client = os.path.dirname(root)
    channel = json.loads(base64.b64decode(request["channel"]))
    release = channel["release"]
    with open(os.path.join(root, "cache", "manifests", release["manifest_sha256"] + ".json"), "rb") as stream:
        manifest = json.load(stream)
    with open(os.path.join(root, "patcher-plan.json"), "rb") as stream:
        plan = json.load(stream)
    read_only = bool(request["read_only"])
    downloaded = hashed = 0
    for index, row in enumerate(manifest["files"], 1):
        path = os.path.join(client, *row["path"].split("/"))
        current = None
        if os.path.isfile(path):
            current = sha256(path)
            hashed += os.path.getsize(path)
        if current != row["sha256"]:
            if read_only:
                raise RuntimeError("Close all matching game EXE processes: second launch requires an unchanged verified installation")
            url = release["base_url"] + "/payload/" + urllib.parse.quote(row["path"])
            with urllib.request.urlopen(url, timeout=60) as response:
                data = response.read(row["size"] + 1)
            if len(data) != row["size"] or hashlib.sha256(data).hexdigest() != row["sha256"]:
                raise ValueError("Downloaded checksum mismatch: " + row["path"])
            # Windows runs any .exe; here the game needs its run bits.
            replace(path, data, 0o755 if path.endswith(".exe") else None)
            downloaded += 1
        send("progress", files=index, bytes=row["size"], file_bytes=row["size"])
    if not read_only:
        update = os.path.join(client, ".zennevik-update")
        replace(os.path.join(update, "current.json"), json.dumps(
            {"version": release["version"], "manifest_sha256": release["manifest_sha256"]}).encode())
        replace(os.path.join(update, "player-channel.json"), json.dumps(
            {"channel_url": plan["channel_url"], "sequence": channel["sequence"], "release": release}).encode())
    result = {"status": "committed" if downloaded else "up_to_date", "version": release["version"],
              "downloaded_files": downloaded, "fast_path": False, "game_hashed_bytes": hashed}
    if request["action"] == "play":
        send("phase", phase="launch")
        try:
            game = subprocess.Popen([os.path.join(client, "ELREFEN RO.exe")], cwd=client, stdin=subprocess.DEVNULL,
                                    stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL, start_new_session=True)
        except OSError as error:
            error.launch_step = "process_start"
            raise
        created = time.time_ns() // 100 + EPOCH_AS_FILETIME
        send("launch171", identity={"attempt_id": request["attempt_id"], "pid": game.pid, "creation_filetime": created})
        result["process_id"] = game.pid
    send("result", result=result)


try:
    main()
except Exception as error:
    os_error = None
    if isinstance(error, OSError):
        os_error = {"errno": error.errno, "winerror": getattr(error, "winerror", None),
                    "launch_step": getattr(error, "launch_step", None)}
    send("error", message=str(error), kind=type(error).__name__, os_error=os_error)
    sys.exit(1)
