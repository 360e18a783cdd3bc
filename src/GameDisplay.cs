/*
 * Writes a chosen resolution into the game client's Option.ini, starts the client, waits for its
 * main window and reshapes that window with Win32 calls. The window either covers a whole monitor
 * without a frame or becomes a centred framed window. Launch drives the order: it sizes the
 * window, calls Configure before starting the client, polls for the window, then hands it to
 * Apply. Test exercises Configure on a temporary ini and Apply on a throwaway form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

public static class GameDisplay {
  [DllImport("user32.dll", EntryPoint="GetWindowLongW")] static extern int GetStyle(IntPtr h, int index);
  [DllImport("user32.dll", EntryPoint="SetWindowLongW", SetLastError=true)] static extern int SetStyle(IntPtr h, int index, int value);
  [DllImport("user32.dll", SetLastError=true)] static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int height, uint flags);
  [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out Rect r);
  [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h, out Rect r);
  [DllImport("user32.dll")] static extern bool AdjustWindowRectEx(ref Rect r, int style, bool menu, int ex);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
  static extern bool WritePrivateProfileString(string section, string key, string value, string path);

  public struct Rect { public int Left, Top, Right, Bottom; }

  /// <summary>
  /// Changes only three keys in the Video section through WritePrivateProfileString, which leaves
  /// other keys and sections in place. A missing Option.ini or any failed write raises an
  /// IOException.
  /// </summary>
  public static void Configure(string folder, int width, int height) {
    var ini = Path.Combine(folder, "Option.ini");
    if (!File.Exists(ini)) throw new IOException("No se encuentra Option.ini.");
    // The backup is made only when none exists, so repeated runs never overwrite the first saved
    // copy.
    if (!File.Exists(ini + ".antes-pantalla-valsalor")) File.Copy(ini, ini + ".antes-pantalla-valsalor");
    string[][] changed = {
      new[] { "StartupFullScreen", "False" },
      new[] { "GamePlayViewportX", width.ToString() },
      new[] { "GamePlayViewportY", height.ToString() }
    };
    foreach (var x in changed)
      if (!WritePrivateProfileString("Video", x[0], x[1], ini))
        throw new IOException("No se pudo guardar la configuracion de pantalla.");
  }

  public static bool Apply(IntPtr h, int processId, Rectangle monitor, bool borderless, int width, int height) {
    uint pid; GetWindowThreadProcessId(h, out pid);
    if ((int)pid != processId) throw new InvalidOperationException("La ventana no pertenece al cliente iniciado.");
    int style = GetStyle(h, -16), ex = GetStyle(h, -20);
    Rect r;
    if (borderless) {
      // Borderless clears the frame bits from both style words and targets the full monitor
      // rectangle, which may start at negative coordinates.
      style &= ~13565952; ex &= ~131841;
      r = new Rect { Left=monitor.Left, Top=monitor.Top, Right=monitor.Right, Bottom=monitor.Bottom };
    } else {
      style |= 13565952;
      r = new Rect { Right=width, Bottom=height };
      // The client-size rectangle is grown to the outer frame size for the new style; only the
      // differences wf and hf are kept, since left and top may now be negative.
      if (!AdjustWindowRectEx(ref r, style, false, ex)) throw new IOException("No se pudo calcular el marco de la ventana.");
      int wf = r.Right-r.Left, hf = r.Bottom-r.Top;
      // The frame is centred in the working area, and Math.Max pins it to the top-left edge when
      // it is larger than the area. For example, a 1040-pixel frame on a 1000-pixel area gives
      // Left = monitor.Left.
      r.Left = monitor.Left + Math.Max(0,(monitor.Width-wf)/2); r.Top = monitor.Top + Math.Max(0,(monitor.Height-hf)/2);
      r.Right = r.Left+wf; r.Bottom = r.Top+hf;
    }
    SetStyle(h, -16, style); SetStyle(h, -20, ex);
    return SetWindowPos(h, IntPtr.Zero, r.Left, r.Top, r.Right-r.Left, r.Bottom-r.Top, 52);
  }

  public static async Task Launch(string folder, bool borderless) {
    if (Process.GetProcessesByName("L2").Length > 0)
      throw new InvalidOperationException("Cerra el cliente abierto antes de cambiar el modo de pantalla.");
    var screen = Screen.FromPoint(Cursor.Position);
    var monitor = borderless ? screen.Bounds : screen.WorkingArea;
    // The windowed size is the working area minus a margin, clamped to 640..1024 by 480..768. A
    // 1920 x 1040 area gives 1024 x 768, and an 800 x 560 area gives 760 x 480.
    int width = borderless ? monitor.Width : Math.Min(1024, Math.Max(640, monitor.Width-40));
    int height = borderless ? monitor.Height : Math.Min(768, Math.Max(480, monitor.Height-80));
    Configure(folder, width, height);
    var info = new ProcessStartInfo(Path.Combine(folder, "L2.exe")) { WorkingDirectory = folder, UseShellExecute = true };
    var process = Process.Start(info) ?? throw new IOException("No se pudo iniciar el cliente.");
    IntPtr window = IntPtr.Zero;
    Rect client;
    // Polls up to 120 times at 500 ms, about 60 seconds, and stops early once the main window has
    // a client area of at least 320 x 200. A client that exits first is reported with its exit
    // code.
    for (int i = 0; i < 120; i++) {
      if (process.HasExited) throw new IOException("El cliente se cerro antes de mostrar la ventana. Codigo: " + process.ExitCode);
      process.Refresh();
      window = process.MainWindowHandle;
      if (window != IntPtr.Zero && GetClientRect(window, out client) && client.Right >= 320 && client.Bottom >= 200) break;
      await Task.Delay(500);
    }
    if (window == IntPtr.Zero) throw new IOException("El cliente no mostro una ventana en 60 segundos.");
    if (!Apply(window, process.Id, monitor, borderless, width, height))
      throw new IOException("El cliente inicio, pero no se pudo aplicar el marco de pantalla.");
  }

  /// <summary>
  /// Checks that Configure set the target keys while keeping Gamma and Volume. It then checks that
  /// borderless placement lands exactly on a monitor at x = -1920 and that windowed placement
  /// yields a 1024 x 768 client area. The finally block removes the temporary files and folder even
  /// after a failure.
  /// </summary>
  public static void Test() {
    var folder = Path.Combine(Path.GetTempPath(), "valsalor-display-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    try {
      File.WriteAllText(Path.Combine(folder, "Option.ini"), "[Video]\r\nGamePlayViewportX=800\r\nGamePlayViewportY=600\r\nStartupFullScreen=True\r\nGamma=1.2\r\n[Audio]\r\nVolume=0.7\r\n");
      Configure(folder, 1280, 720);
      var saved = File.ReadAllText(Path.Combine(folder, "Option.ini"));
      if (!saved.Contains("StartupFullScreen=False") || !saved.Contains("GamePlayViewportX=1280") || !saved.Contains("Gamma=1.2") || !saved.Contains("Volume=0.7"))
        throw new Exception("No se conservaron las preferencias.");
      using (var form = new Form()) {
        var h = form.Handle; int pid = Process.GetCurrentProcess().Id; Rect r;
        if (!Apply(h, pid, new Rectangle(-1920,0,1920,1080), true, 1920, 1080) || !GetWindowRect(h, out r) ||
            r.Left != -1920 || r.Right != 0 || r.Bottom != 1080 || (GetStyle(h,-16) & 13565952) != 0)
          throw new Exception("Fallo el ajuste sin bordes.");
        if (!Apply(h, pid, new Rectangle(0,0,1920,1080), false, 1024, 768) || !GetClientRect(h, out r) ||
            r.Right != 1024 || r.Bottom != 768 || (GetStyle(h,-16) & 12582912) == 0)
          throw new Exception("Fallo el ajuste con ventana.");
      }
    } finally {
      File.Delete(Path.Combine(folder, "Option.ini")); File.Delete(Path.Combine(folder, "Option.ini.antes-pantalla-valsalor")); Directory.Delete(folder);
    }
  }
}
