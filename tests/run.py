#!/usr/bin/env python3
# The project's tests: builds everything, starts its own Xvfb, runs each test against the built
# exes as a player uses them, ends only what it started, and prints "N passed, N failed" last.
import os, shutil, subprocess, sys, tempfile, time, traceback

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
LAUNCHER = os.path.join(ROOT, "src", "Launcher", "bin", "Debug", "net48")
DISPLAY_TOOL = os.path.join(ROOT, "src", "DisplayTest", "bin", "Debug", "net48")
started, folders = [], []


def start(args, cwd=None, env=None):
    process = subprocess.Popen(args, cwd=cwd, env=env, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    started.append(process)
    return process


def end(process):
    if process.poll() is None:
        process.kill()
        process.wait()


def wait_for(condition, seconds=30, what="condition"):
    limit = time.time() + seconds
    while time.time() < limit:
        if condition():
            return
        time.sleep(0.3)
    raise AssertionError("timed out waiting for " + what)


def xdotool(*args):
    return subprocess.run(["xdotool"] + [str(a) for a in args], capture_output=True, text=True, timeout=60).stdout.split()


def window(title):
    return xdotool("search", "--sync", "--name", title)[0]


def click(title, x, y):
    xdotool("mousemove", "--window", window(title), x, y, "click", "1")


def client_folder(settings=True):
    """A client's main folder holding the updater exe (and its settings file) as a player has it."""
    folder = tempfile.mkdtemp(prefix="valsalor-client-")
    folders.append(folder)
    for name in ("textures", "maps", "animations", "system"):
        os.mkdir(os.path.join(folder, name))
    for name in os.listdir(LAUNCHER):
        if settings or name != "actualizador.json":
            shutil.copy(os.path.join(LAUNCHER, name), folder)
    return folder


def test_updater_self_test():
    folder = client_folder()
    assert subprocess.run(["mono", os.path.join(folder, "Launcher.exe"), "--self-test"], timeout=120).returncode == 0
    assert open(os.path.join(folder, "pruebas.txt")).read().startswith("OK")


def test_updater_window_opens():
    folder = client_folder()
    updater = start(["mono", os.path.join(folder, "Launcher.exe")], cwd=folder)
    window("Actualizador 2.4")
    time.sleep(2)
    assert updater.poll() is None
    end(updater)


def test_display_tool_window_opens():
    tool = start(["mono", os.path.join(DISPLAY_TOOL, "DisplayTest.exe")])
    window("L2 Valsalor | Pantalla")
    time.sleep(2)
    assert tool.poll() is None
    end(tool)


def free_display():
    number = 90
    while os.path.exists("/tmp/.X%d-lock" % number):
        number += 1
    return ":%d" % number


def main():
    subprocess.run([os.path.join(ROOT, "build")], check=True)
    os.environ["DISPLAY"] = free_display()
    start(["Xvfb", os.environ["DISPLAY"], "-screen", "0", "1024x768x24", "-nolisten", "tcp"])
    time.sleep(2)
    tests = [(name, test) for name, test in globals().items() if name.startswith("test_")]
    passed = failed = 0
    try:
        for name, test in tests:
            try:
                test()
                passed += 1
                print("PASS " + name, flush=True)
            except Exception:
                failed += 1
                print("FAIL " + name, flush=True)
                traceback.print_exc()
    finally:
        for process in reversed(started):
            end(process)
        for folder in folders:
            shutil.rmtree(folder, ignore_errors=True)
    print("%d passed, %d failed" % (passed, failed))
    return 1 if failed else 0


if __name__ == "__main__":
    sys.exit(main())
