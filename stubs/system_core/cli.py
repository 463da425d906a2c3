#!/usr/bin/env python3
# Stand-in for the BradaLin worker. The real worker (a Python program that installs WinGet packages,
# builds Windows images and fetches drivers) is another program and is not part of this tree.
# This stand-in answers the window's door commands (describe, gate, options, pin, packages, link, run)
# from its page pack window.json beside it, its state under ROOT/state and its input; standard library only.
import argparse
import json
import os
import platform
import shutil
import signal
import subprocess
import sys
import threading
import time

HERE = os.path.dirname(os.path.abspath(__file__))
ROOT = os.path.dirname(HERE)
STATE = os.path.join(ROOT, "state")
STEP_SECONDS = 0.25


def pack():
    with open(os.path.join(HERE, "window.json"), encoding="utf-8") as f:
        return json.load(f)


def nodes(p):
    """Every node of the pack with its page (None outside pages)."""
    for section in p["layout"]["sections"]:
        for page in section["pages"]:
            for node in page.get("operations", []):
                yield node, page
    for key in ("service", "folders"):
        for node in p["layout"].get(key, []):
            yield node, None
    for node in p.get("card_operations", []):
        yield node, None


def fail(message, code=1):
    print(message, file=sys.stderr)
    sys.exit(code)


def find(p, node_id):
    for node, page in nodes(p):
        if node["id"] == node_id:
            return node, page
    fail("unknown operation: " + node_id)


def field_of(node, field_id):
    for field in node.get("fields", []):
        if field["id"] == field_id:
            return field
    fail("operation %s has no field %s" % (node["id"], field_id))


def values_of(path, node, page):
    """The values file the window wrote, with the page's fixed values and the field defaults under it."""
    values = {}
    if page:
        values.update(page.get("fixed", {}))
    for field in node.get("fields", []):
        if "default" in field:
            values[field["id"]] = field["default"]
    if path:
        try:
            with open(path, encoding="utf-8") as f:
                values.update(json.loads(f.read() or "{}"))
        except (OSError, ValueError) as error:
            fail("values not read: %s" % error)
    return values


def text(value):
    if isinstance(value, bool):
        return "true" if value else "false"
    if isinstance(value, list):
        return "\n".join(text(item) for item in value)
    return "" if value is None else str(value)


def items(value):
    return [line for line in text(value).split("\n") if line.strip()]


def read_state(name, seed):
    path = os.path.join(STATE, name)
    if not os.path.exists(path):
        write_state(name, seed)
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def write_state(name, data):
    os.makedirs(STATE, exist_ok=True)
    path = os.path.join(STATE, name)
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(data, f, ensure_ascii=False, indent=1)
    os.replace(path + ".tmp", path)


def packages_state(p):
    seed = [{"id": one["id"], "version": one.get("version", ""), "newest": one.get("newest", "")}
            for one in p["data"]["packages"]]
    return read_state("packages.json", seed)


def folder_files(folder):
    return sorted(name for name in os.listdir(folder) if os.path.isfile(os.path.join(folder, name)))


def refusal(node, source):
    rule = node.get("parameters", {}).get("gate")
    if not rule:
        return ""
    if rule == "source_has_files":
        if not source or not os.path.isdir(source):
            return "Папки-источника нет / The source folder is missing: " + (source or "—")
        if not folder_files(source):
            return "В папке-источнике нет файлов / The source folder has no files: " + source
        return ""
    return "Неизвестное правило проверки / Unknown gate rule: " + rule


# ---- answers ----

def describe(p, args):
    paths = {}
    for key in ("input", "output"):
        paths[key] = os.path.join(ROOT, key)
        os.makedirs(paths[key], exist_ok=True)
    print(json.dumps({"paths": paths, "layout": p["layout"], "card_operations": p["card_operations"]},
                     ensure_ascii=False))


def gate(p, args):
    node, _ = find(p, args.id)
    said = refusal(node, args.source)
    if said:
        print(said)


def source_files(p, node, field, values, source):
    if not source or not os.path.isdir(source):
        fail("source folder missing: %s" % (source or "(none given)"))
    files = folder_files(source)
    if not files:
        return [{"value": "__empty", "label": "The source folder has no files.",
                 "label_ru": "В папке-источнике нет файлов."}]
    return [{"value": name, "label": name,
             "tooltip": "%d bytes" % os.path.getsize(os.path.join(source, name)),
             "tooltip_ru": "размер: %d Б" % os.path.getsize(os.path.join(source, name))} for name in files]


def vendor_versions(p, node, field, values, source):
    depends = field.get("depends_on", [])
    vendor = text(values.get(depends[0])) if depends else ""
    channel = text(values.get(depends[1])) if len(depends) > 1 else "stable"
    data = p["data"]["vendors"].get(vendor)
    if data is None:
        fail("unknown vendor: %s" % (vendor or "(none picked)"))
    shown = [one for one in data["versions"] if channel == "beta" or not one.get("beta")]
    newest = next((one["version"] for one in shown if not one.get("beta")), "")
    running = data.get("running", "")
    options = [{"value": "__standing", "header": True, "note": True,
                "label": "%s drivers, newest first." % data["name"],
                "label_ru": "Драйверы %s, новые сверху." % data["name"],
                "running": running, "newest": newest, "behind": bool(running) and running != newest}]
    for one in shown:
        key = "%s-%s" % (vendor, one["version"])
        beta = bool(one.get("beta"))
        options.append({
            "value": key, "label": one["version"] + (" beta" if beta else ""),
            "tooltip": "%s %s" % (data["name"], one["version"]) + (" (running now)" if one["version"] == running else ""),
            "tone": "latest" if one["version"] == newest else "beta" if beta else "",
            "beta": beta, "latest": one["version"] == newest, "default": one["version"] == newest,
            "installer_id": key + "-setup" if one.get("installer") else "",
            "portable_id": key + "-portable" if one.get("portable") else ""})
    return options


SOURCES = {"source_files": source_files, "vendor_versions": vendor_versions}


def options(p, args):
    node, page = find(p, args.node)
    field = field_of(node, args.field)
    source = field.get("options_source", "")
    if source not in SOURCES:
        fail("unknown options source: %s" % (source or "(field has none)"))
    listed = SOURCES[source](p, node, field, values_of(args.values, node, page), args.source)
    pinned = read_state("pins.json", {}).get(node["id"] + "/" + field["id"], [])
    for option in listed:
        option["pinned"] = text(option["value"]) in pinned
    print(json.dumps({"options": listed}, ensure_ascii=False))


def pin(p, args):
    node, _ = find(p, args.node)
    field = field_of(node, args.field)
    if not field.get("pins"):
        fail("field %s keeps no pins" % field["id"])
    if args.key.startswith("__") or not args.key:
        fail("not a pinnable entry: %s" % args.key)
    pins = read_state("pins.json", {})
    kept = pins.setdefault(node["id"] + "/" + field["id"], [])
    if args.on and args.key not in kept:
        kept.append(args.key)
    if not args.on and args.key in kept:
        kept.remove(args.key)
    write_state("pins.json", pins)


def packages(p, args):
    print(json.dumps(packages_state(p), ensure_ascii=False))


def package_of(p, key):
    """The page pack's entry for a package id, any case; None when it knows none."""
    return {one["id"].lower(): one for one in p["data"]["packages"]}.get(key.lower())


def link(p, args):
    one = package_of(p, args.package)
    if one is None or not one.get("homepage"):
        fail("no download page known for package: %s" % args.package)
    print(json.dumps({"url": one["homepage"]}))


# ---- run ----

def event(**fields):
    print("@@event " + json.dumps(fields, ensure_ascii=False), flush=True)


def finish(outcome, message="", code=0):
    """The window shows a failed or refused run's message itself."""
    event(kind="finished", outcome=outcome, message=message)
    sys.exit(code)


def stop_asked():
    session = os.environ.get("BRADALIN_SESSION", "")
    return bool(session) and os.path.exists(os.path.join(session, "stop"))


def stopped(where):
    print("stop file found %s: stopping" % where)
    finish("stopped", "stopped by the stop file", 130)


def terminal(values):
    shell, command = text(values.get("shell")), text(values.get("command"))
    print("[CMD] " + command, flush=True)
    if shell == "cmd":
        argv = ["/bin/sh", "-c", command]
    elif shell == "pwsh":
        host = os.path.join(ROOT, "runtime", "ps", "BradaLinPs")
        dll = host + ".dll"
        if os.access(host, os.X_OK):
            argv = [host, "-NoProfile", "-Command", command]
        elif os.path.exists(dll):
            argv = ["dotnet", dll, "-NoProfile", "-Command", command]
        else:
            finish("failed", "PowerShell host not found: " + dll, 1)
    else:
        finish("failed", "unknown shell: " + shell, 1)
    if stop_asked():
        stopped("before the command")
    try:
        proc = subprocess.Popen(argv, stdout=subprocess.PIPE, stderr=subprocess.STDOUT, stdin=subprocess.DEVNULL,
                                encoding="utf-8", errors="replace", start_new_session=True)
    except OSError as error:
        finish("failed", "command not started: %s" % error, 1)
    halted = []

    def watch():
        while proc.poll() is None:
            if stop_asked():
                halted.append(True)
                os.killpg(proc.pid, signal.SIGTERM)
                return
            time.sleep(0.2)
    threading.Thread(target=watch, daemon=True).start()
    for line in proc.stdout:
        print(line.rstrip("\r\n"), flush=True)
    code = proc.wait()
    print("[EXIT] %d" % code, flush=True)
    if halted:
        stopped("during the command")
    if code == 0:
        finish("done")
    finish("failed", "exit code %d" % code, 1)


def set_newest(p, ids):
    state = packages_state(p)
    known = {one["id"].lower(): one for one in state}
    unknown = [one for one in ids if one.lower() not in known]
    if unknown:
        finish("failed", "unknown package: " + ", ".join(unknown), 1)
    for one in ids:
        entry = known[one.lower()]
        entry["version"] = entry["newest"]
        print("%s: %s" % (entry["id"], entry["version"]))
    write_state("packages.json", state)


def fetch(target, name, address):
    """Stands in for a download: the file NAME in the downloads folder holds the address it came from."""
    path = os.path.join(target, name)
    with open(path, "w", encoding="utf-8") as f:
        f.write(address + "\n")
    print("downloaded: " + path)


def vendor_entry(p, key, kind="link"):
    """(vendor data, version entry, kind) for keys like nvidia-572.16, nvidia-572.16-setup, nvidia-572.16-portable;
    a key without a file kind takes the one given."""
    for end in ("-setup", "-portable"):
        if key.endswith(end):
            key, kind = key[:-len(end)], end[1:]
    vendor, _, version = key.partition("-")
    data = p["data"]["vendors"].get(vendor, {})
    for one in data.get("versions", []):
        if one["version"] == version and (kind == "link" or one.get("installer" if kind == "setup" else kind)):
            return data, one, kind
    finish("failed", "no such driver file: " + key + ("" if kind == "link" else "-" + kind), 1)


def work(p, node, action, values, target):
    """What the operation does after its steps; prints what it did."""
    if action == "install_packages":
        set_newest(p, items(values.get("apps")))
    elif action == "package":
        key = text(values.get("download_package_id"))
        one = package_of(p, key)
        if one is None:
            finish("failed", "unknown package: " + key, 1)
        kind = "archive" if node["id"] == "package_archive" else "installer"
        print("%s of %s" % (kind, one["id"]))
        fetch(target, "%s-%s-%s" % (one["id"], one["newest"], kind), one.get("homepage", ""))
    elif action == "vendor_download":
        for key in items(values.get("driver_versions")):
            # A ticked version without a named file downloads its installer.
            data, one, kind = vendor_entry(p, key, "setup")
            address = "%s/%s/%s" % (data["downloads"], one["version"], kind)
            print("%s %s %s: %s" % (data["name"], one["version"], kind, address))
            fetch(target, "%s-%s-%s" % (data["name"], one["version"], kind), address)
    elif action == "vendor_link":
        links = ["%s/%s" % (data["downloads"], one["version"])
                 for data, one, _ in (vendor_entry(p, key) for key in items(values.get("driver_versions")))]
        print("\n".join(links))
        report = os.path.join(target, "report", "links.txt")
        os.makedirs(os.path.dirname(report), exist_ok=True)
        with open(report, "a", encoding="utf-8") as f:
            f.write("".join(link + "\n" for link in links))
        print("links: " + report)
    elif action == "check_proxy":
        host = text(values.get("proxy_host")).strip()
        if ":" not in host:
            finish("failed", "proxy needs host:port, got '%s'" % host, 1)
        print("proxy %s is well formed" % host)
    elif action == "self_check":
        print("root: " + ROOT)
        print("python: " + platform.python_version())
        for key in ("input", "output"):
            folder = os.path.join(ROOT, key)
            print("%s: %d files" % (key, len(folder_files(folder)) if os.path.isdir(folder) else 0))
        print("packages known: %d" % len(packages_state(p)))
    elif action == "clear_output":
        folder = os.path.join(ROOT, "output")
        os.makedirs(folder, exist_ok=True)
        for name in sorted(os.listdir(folder)):
            path = os.path.join(folder, name)
            shutil.rmtree(path) if os.path.isdir(path) and not os.path.islink(path) else os.remove(path)
            print("removed " + name)
    elif action != "write":
        finish("failed", "unknown action: " + action, 1)


def run(p, args):
    node, page = find(p, args.id)
    values = values_of(args.values, node, page)
    params = node.get("parameters", {})
    action = params.get("action", "write")
    if action == "terminal":
        terminal(values)
    print("operation: %s (%s)" % (node["id"], node.get("title", "")))
    print("source: %s" % (args.source or "—"))
    print("target: %s" % (args.target or "—"))
    for key in sorted(values):
        value = values[key]
        print("  %s = %s" % (key, ", ".join(items(value)) if isinstance(value, list) else text(value).replace("\n", "\\n")))
    if args.prompt:
        secret = os.environ.get("BRADALIN_SECRET", "")
        if not secret:
            finish("refused", "no secret arrived for " + args.prompt, 2)
        print("  %s = (secret arrived, %d characters)" % (args.prompt, len(secret)))
    said = refusal(node, args.source)
    if said:
        finish("refused", said, 2)
    writes = action not in ("clear_output",)
    if writes and not args.target:
        finish("failed", "no target folder given", 1)
    if writes:
        os.makedirs(args.target, exist_ok=True)
    steps = max(1, int(params.get("steps", 3)))
    for step in range(steps):
        if stop_asked():
            stopped("before step %d of %d" % (step + 1, steps))
        event(kind="activity", activity="%s: step %d of %d" % (node.get("title", node["id"]), step + 1, steps))
        print("step %d of %d" % (step + 1, steps), flush=True)
        time.sleep(STEP_SECONDS)
        event(kind="progress", progress=(step + 1) / steps)
    if stop_asked():
        stopped("after the last step")
    work(p, node, action, values, args.target)
    if writes:
        result = os.path.join(args.target, node["id"] + ".json")
        with open(result, "w", encoding="utf-8") as f:
            json.dump({"operation": node["id"], "source": args.source, "values": values}, f, ensure_ascii=False, indent=1)
        print("result: " + result)
    finish("done")


def main():
    sys.stdout.reconfigure(encoding="utf-8", line_buffering=True)
    parser = argparse.ArgumentParser(description="BradaLin worker stand-in")
    commands = parser.add_subparsers(dest="command", required=True)
    commands.add_parser("describe")
    commands.add_parser("packages")
    one = commands.add_parser("link")
    one.add_argument("--package", required=True)
    one = commands.add_parser("pin")
    for name in ("node", "field", "key"):
        one.add_argument(name)
    switch = one.add_mutually_exclusive_group(required=True)
    switch.add_argument("--on", dest="on", action="store_true")
    switch.add_argument("--off", dest="on", action="store_false")
    for name, positional in (("gate", ["id"]), ("options", ["node", "field"]), ("run", ["id"])):
        one = commands.add_parser(name)
        for each in positional:
            one.add_argument(each)
        for flag in ("--values", "--source", "--target"):
            one.add_argument(flag, default="")
        if name == "run":
            one.add_argument("--prompt", default="")
    args = parser.parse_args()
    {"describe": describe, "gate": gate, "options": options, "pin": pin, "packages": packages,
     "link": link, "run": run}[args.command](pack(), args)


if __name__ == "__main__":
    main()
