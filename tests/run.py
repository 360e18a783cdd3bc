#!/usr/bin/env python3
# The project's tests: builds everything, starts its own Xvfb, runs each test against the built
# exes as a player uses them, ends only what it started, and prints "N passed, N failed" last.
import hashlib, os, shutil, socket, subprocess, sys, tempfile, time, traceback

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
LAUNCHER = os.path.join(ROOT, "src", "Launcher", "bin", "Debug", "net48")
DISPLAY_TOOL = os.path.join(ROOT, "src", "DisplayTest", "bin", "Debug", "net48")
SETTINGS = ["system/Option.ini", "system/user.ini", "system/WindowsInfo.ini", "system/C4Chat.ini", "system/s_info.ini", "system/chatfilter.ini"]
started, folders = [], []
published = None


def start(args, cwd=None, env=None):
    process = subprocess.Popen(args, cwd=cwd, env=env, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    started.append(process)
    return process


def end(process):
    if process.poll() is None:
        process.terminate()
        try:
            process.wait(10)
        except subprocess.TimeoutExpired:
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
    return xdotool("search", "--sync", "--maxdepth", "1", "--name", title)[0]


def click(title, x, y):
    xdotool("mousemove", "--window", window(title), x, y, "click", "1")


def answer(caption):
    """Presses Return on a message box: Yes or OK, its default button."""
    box = window(caption)
    xdotool("windowfocus", box)
    xdotool("key", "--window", box, "Return")


def read(folder, path):
    return open(os.path.join(folder, path), "rb").read()


def server():
    """Starts the update-server stand-in once (main does, before the tests), on a copy of the published
    files that tests may change; returns that copy."""
    global published
    if published is None:
        if socket.socket().connect_ex(("127.0.0.1", 443)) == 0:
            raise AssertionError("port 443 is taken: stop the update-server stand-in first")
        published = tempfile.mkdtemp(prefix="valsalor-published-")
        folders.append(published)
        shutil.copytree(os.path.join(ROOT, "run", "published"), published, dirs_exist_ok=True)
        start(["python3", os.path.join(ROOT, "stubs", "update_server.py"), published])
        wait_for(lambda: socket.socket().connect_ex(("127.0.0.1", 443)) == 0, 60, "the update server")
    return published


def published_files():
    return [os.path.relpath(os.path.join(d, n), server()).replace(os.sep, "/") for d, _, names in os.walk(server()) for n in names]


def installed(folder, paths):
    return all(os.path.exists(os.path.join(folder, p)) and read(folder, p) == read(server(), p) for p in paths)


def updater():
    folder = client_folder()
    start(["mono", os.path.join(folder, "Launcher.exe")], cwd=folder)
    window("Actualizador 2.4")
    return folder


def installed_updater():
    """An updater window whose ACTUALIZAR has installed every published file into an empty client."""
    folder = updater()
    click("Actualizador 2.4", 153, 532)
    wait_for(lambda: installed(folder, published_files()), 60, "the installation")
    time.sleep(2)
    return folder


def without(lines, *keys):
    """The ini lines whose key is none of keys."""
    return [l for l in lines if l.split("=")[0] not in keys]


def client_processes(folder):
    found = []
    for pid in filter(str.isdigit, os.listdir("/proc")):
        try:
            if os.path.join(folder, "system", "L2.exe").encode() in open("/proc/%s/cmdline" % pid, "rb").read():
                found.append(int(pid))
        except OSError:
            pass
    return found


def end_client(folder):
    """Waits for the client stand-in started from this folder, then ends it by its id."""
    wait_for(lambda: client_processes(folder), 30, "the client")
    for pid in client_processes(folder):
        os.kill(pid, 9)


def client_folder():
    """A client's main folder holding the updater exe and its settings file, as a player has it."""
    folder = tempfile.mkdtemp(prefix="valsalor-client-")
    folders.append(folder)
    for name in ("textures", "maps", "animations", "system"):
        os.mkdir(os.path.join(folder, name))
    for name in os.listdir(LAUNCHER):
        shutil.copy(os.path.join(LAUNCHER, name), folder)
    return folder


def test_updater_self_test():
    folder = client_folder()
    assert subprocess.run(["mono", os.path.join(folder, "Launcher.exe"), "--self-test"], timeout=120).returncode == 0
    assert open(os.path.join(folder, "pruebas.txt")).read().startswith("OK")


def test_updater_window_opens():
    updater()
    time.sleep(2)
    assert started[-1].poll() is None


def test_display_tool_window_opens():
    tool = start(["mono", os.path.join(DISPLAY_TOOL, "DisplayTest.exe")])
    window("L2 Valsalor | Pantalla")
    time.sleep(2)
    assert tool.poll() is None


def test_actualizar_installs_then_replaces_outdated_but_keeps_preferences():
    folder = installed_updater()
    with open(os.path.join(folder, "system", "Engine.dll"), "w") as f:
        f.write("old engine")
    with open(os.path.join(folder, "system", "Option.ini"), "w") as f:
        f.write("[Video]\nGamma=2.0\n")
    click("Actualizador 2.4", 153, 532)
    wait_for(lambda: installed(folder, ["system/Engine.dll"]), 60, "Engine.dll to be replaced")
    time.sleep(2)
    assert read(folder, "system/Option.ini") == b"[Video]\nGamma=2.0\n"


def test_reparar_installs_what_a_bad_download_left_pending():
    published = server()
    good = read(published, "system/Fire.dll")
    with open(os.path.join(published, "system", "Fire.dll"), "wb") as f:
        f.write(good.upper())
    try:
        folder = updater()
        click("Actualizador 2.4", 153, 532)
        answer("No se completo la reparacion")
        time.sleep(2)
        assert not os.path.exists(os.path.join(folder, "system", "Fire.dll"))
    finally:
        with open(os.path.join(published, "system", "Fire.dll"), "wb") as f:
            f.write(good)
    click("Actualizador 2.4", 404, 532)
    answer("Reparar cliente")
    wait_for(lambda: installed(folder, published_files()), 60, "Fire.dll and the files after it to be repaired")


def test_jugar_sets_windowed_mode_and_starts_the_client():
    folder = installed_updater()
    click("Actualizador 2.4", 655, 532)
    end_client(folder)
    lines = read(folder, "system/Option.ini").decode().splitlines()
    assert "StartupFullScreen=False" in lines and "StartupFullScreen=True" not in lines
    assert without(lines, "StartupFullScreen") == without(read(server(), "system/Option.ini").decode().splitlines(), "StartupFullScreen")


def test_diagnostico_reports_hashes_missing_files_and_ports():
    folder = installed_updater()
    os.remove(os.path.join(folder, "system", "Fire.dll"))
    click("Actualizador 2.4", 562, 145)
    report = os.path.join(folder, "diagnostico-valsalor.txt")
    wait_for(lambda: os.path.exists(report), 60, "the report")
    lines = open(report, encoding="utf-8-sig").read().splitlines()
    assert "Engine.dll: " + hashlib.sha256(read(folder, "system/Engine.dll")).hexdigest() in lines
    assert "Option.ini: " + hashlib.sha256(read(folder, "system/Option.ini")).hexdigest() in lines
    assert "Fire.dll: AUSENTE" in lines and "TCP 2106: RESPONDE" in lines and "TCP 7777: RESPONDE" in lines


def test_restaurar_ajustes_restores_settings_with_backups():
    folder = installed_updater()
    for path in SETTINGS:
        with open(os.path.join(folder, path), "w") as f:
            f.write("mine " + path)
    click("Actualizador 2.4", 712, 145)
    answer("Restaurar ajustes")
    wait_for(lambda: installed(folder, SETTINGS), 60, "the settings")
    system = os.listdir(os.path.join(folder, "system"))
    for path in SETTINGS:
        backups = [n for n in system if n.startswith(os.path.basename(path) + ".") and n.endswith(".bak")]
        assert len(backups) == 1 and read(folder, "system/" + backups[0]) == ("mine " + path).encode()


def test_online_and_install_modes():
    folder = client_folder()
    for mode, result in (("--test-online", "pruebas-online.txt"), ("--test-install", "pruebas-instalacion.txt")):
        assert subprocess.run(["mono", os.path.join(folder, "Launcher.exe"), mode], timeout=300).returncode == 0
        assert open(os.path.join(folder, result)).read().startswith("OK")


def test_http_origin_installs_nothing():
    folder = client_folder()
    with open(os.path.join(folder, "actualizador.json"), "w") as f:
        f.write('{ "updateUrl": "http://updates.server.example/updates/" }')
    start(["mono", os.path.join(folder, "Launcher.exe")], cwd=folder)
    click("Actualizador 2.4", 153, 532)
    time.sleep(5)
    assert os.listdir(os.path.join(folder, "system")) == []


def display_tool(option_ini=True):
    """The display tool in a client folder whose system/ holds the client stand-in, with the Windows API stand-in loaded."""
    folder = client_folder()
    shutil.copy(os.path.join(ROOT, "run", "published", "system", "L2.exe"), os.path.join(folder, "system"))
    if option_ini:
        shutil.copy(os.path.join(ROOT, "run", "published", "system", "Option.ini"), os.path.join(folder, "system"))
    shutil.copy(os.path.join(DISPLAY_TOOL, "DisplayTest.exe"), folder)
    env = dict(os.environ, LD_LIBRARY_PATH=os.path.join(ROOT, "run"), LD_PRELOAD=os.path.join(ROOT, "run", "libuser32.dll.so"))
    return folder, env


def test_display_self_test():
    folder, env = display_tool()
    assert subprocess.run(["mono", os.path.join(folder, "DisplayTest.exe"), "--self-test"], env=env, timeout=120).returncode == 0
    assert open(os.path.join(folder, "pruebas-pantalla.txt")).read().startswith("OK")


def test_iniciar_juego_configures_and_starts_the_client_in_each_mode():
    for down, size in ((0, (1024, 768)), (1, (984, 688))):
        folder, env = display_tool()
        tool = start(["mono", os.path.join(folder, "DisplayTest.exe")], env=env)
        for _ in range(down):
            xdotool("key", "--window", window("L2 Valsalor | Pantalla"), "Down")
        click("L2 Valsalor | Pantalla", 255, 150)
        end_client(folder)
        end(tool)
        original = read(ROOT, "run/published/system/Option.ini").decode().splitlines()
        lines = read(folder, "system/Option.ini").decode().splitlines()
        assert ["GamePlayViewportX=%d" % size[0], "GamePlayViewportY=%d" % size[1], "StartupFullScreen=False"] == sorted(set(lines) - set(original))
        video = ("GamePlayViewportX", "GamePlayViewportY", "StartupFullScreen")
        assert without(original, *video) == without(lines, *video)
        assert read(folder, "system/Option.ini.antes-pantalla-valsalor").decode().splitlines() == original


def test_iniciar_juego_without_option_ini_starts_no_client():
    folder, env = display_tool(option_ini=False)
    start(["mono", os.path.join(folder, "DisplayTest.exe")], env=env)
    click("L2 Valsalor | Pantalla", 255, 150)
    time.sleep(5)
    assert client_processes(folder) == []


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
        server()
        for name, test in tests:
            before = len(started)
            try:
                test()
                passed += 1
                print("PASS " + name, flush=True)
            except Exception:
                failed += 1
                print("FAIL " + name, flush=True)
                traceback.print_exc()
            for process in started[before:]:
                end(process)
            del started[before:]
    finally:
        for process in reversed(started):
            end(process)
        for folder in folders:
            shutil.rmtree(folder, ignore_errors=True)
    print("%d passed, %d failed" % (passed, failed))
    return 1 if failed else 0


if __name__ == "__main__":
    sys.exit(main())
