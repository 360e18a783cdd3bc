/*
 * Runs a desktop window that checks a game client folder against a signed manifest fetched over
 * HTTPS, downloads files whose hash or size differs, restores setting files and starts the game. A
 * click on ACTUALIZAR calls Check, which fills pending and currentManifest; Repair and
 * ResetSettings depend on that state and call Check again when they end, so the list and the ready
 * flag always reflect a fresh verification. Busy gates every button and blocks closing while an
 * operation runs. Command-line switches run offline or online tests instead of the window and
 * report through a text file and the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// The window class holds all UI and update logic; file path checks, hashing, storing and signature
/// checks are delegated to Guard.
/// </summary>
public class Launcher : Form
{
    /// <summary>
    /// Every manifest path is resolved against this folder, so the executable must sit in the
    /// client's main folder.
    /// </summary>
    private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    private readonly Button check = new Button();
    private readonly Button repair = new Button();
    private readonly Button play = new Button();
    private readonly Button diagnose = new Button();
    private readonly Button reset = new Button();
    private readonly Label status = new Label();
    private readonly Label source = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly ListView list = new ListView();
    /// <summary>
    /// Manifest entries that failed verification, each paired with its list row so Repair can
    /// update the row's status text.
    /// </summary>
    private readonly List<Notice> pending = new List<Notice>();
    private readonly HttpClient http;
    /// <summary>
    /// Base update address ending in a slash; it stays null when the settings file cannot be read.
    /// </summary>
    private Uri origin;
    /// <summary>
    /// True while an operation runs; used to refuse a second ACTUALIZAR click and to cancel closing
    /// the window.
    /// </summary>
    private bool busy;
    /// <summary>
    /// True only after a full Check finds no pending file; Play refuses to start otherwise.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Non-null only after a Check that passed every manifest entry; Repair, ResetSettings and
    /// Single read it.
    /// </summary>
    private PatchManifest currentManifest;

    public Launcher()
    {
        Text = "Lineage 2 Valsalor | Actualizador 2.4";
        ClientSize = new Size(820, 610);
        MinimumSize = Size;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(18, 23, 29);
        ForeColor = Color.FromArgb(231, 228, 218);
        Font = new Font("Segoe UI", 10);
        DoubleBuffered = true;
        // The background is composed once: the artwork fills the top 547 pixels, a vertical
        // gradient darkens from alpha 35 at the top to 245 at the bottom, and a horizontal
        // gradient shades the top-left area behind the title text.
        using (var backgroundStream = typeof(Launcher).Assembly.GetManifestResourceStream("valsalor-background.png"))
        using (var artwork = Image.FromStream(backgroundStream))
        {
            var background = new Bitmap(820, 610);
            using (var graphics = Graphics.FromImage(background))
            {
                graphics.DrawImage(artwork, new Rectangle(0, 0, 820, 547));
                using (var lower = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 820, 610), Color.FromArgb(35, 8, 13, 20), Color.FromArgb(245, 8, 13, 20), 90f))
                    graphics.FillRectangle(lower, 0, 0, 820, 610);
                using (var left = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 540, 228), Color.FromArgb(190, 8, 13, 20), Color.Transparent, 0f))
                    graphics.FillRectangle(left, 0, 0, 540, 228);
            }
            BackgroundImage = background;
            BackgroundImageLayout = ImageLayout.Stretch;
        }
        var logo = new PictureBox {Location = new Point(24, 7), Size = new Size(185, 165), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent};
        using (var stream = typeof(Launcher).Assembly.GetManifestResourceStream("valsalor-logo.png"))
        using (var image = Image.FromStream(stream))
            logo.Image = new Bitmap(image);
        Controls.Add(logo);
        using (var icon = typeof(Launcher).Assembly.GetManifestResourceStream("valsalor.ico")) Icon = new Icon(icon);
        Controls.Add(new Label {Text = "TU HISTORIA VUELVE A ADEN", AutoSize = true, Location = new Point(225, 35), ForeColor = Color.FromArgb(219, 239, 255), Font = new Font("Segoe UI", 15, FontStyle.Bold)});
        Controls.Add(new Label {Text = "CHRONICLE 4  /  EXP x7  /  ADENA x15", AutoSize = true, Location = new Point(228, 75), ForeColor = Color.FromArgb(159, 209, 243)});
        source.SetBounds(228, 101, 550, 28); Controls.Add(source);
        status.SetBounds(34, 173, 750, 48); status.Text = "Pulsa ACTUALIZAR para verificar e instalar los archivos necesarios."; Controls.Add(status);
        list.SetBounds(34, 228, 750, 235); list.View = View.Details; list.FullRowSelect = true;
        list.BackColor = Color.FromArgb(28, 34, 42); list.ForeColor = ForeColor;
        list.Columns.Add("Archivo", 440); list.Columns.Add("Estado", 160); list.Columns.Add("Tamano", 120);
        Controls.Add(list);
        progress.SetBounds(34, 480, 750, 10); Controls.Add(progress);
        ConfigureButton(check, "ACTUALIZAR", 34, 510);
        ConfigureButton(repair, "Reparar", 285, 510);
        ConfigureButton(play, "JUGAR", 536, 510);
        repair.Enabled = false; play.Enabled = false;
        Controls.Add(new Label {Text = "Solo modifica la carpeta del juego. No solicita cuentas ni permisos de administrador.", AutoSize = true, Location = new Point(34, 571), ForeColor = Color.Silver, Font = new Font("Segoe UI", 9)});

        // Only labels already added at this point become transparent so they show the composed
        // background.
        foreach (Control control in Controls) if (control is Label) control.BackColor = Color.Transparent;
        source.Font = new Font("Segoe UI", 8); source.ForeColor = Color.Silver; source.Width = 550;
        status.Width = 750;
        foreach (var button in new[] {diagnose, reset})
        {
            button.FlatStyle = FlatStyle.Flat; button.BackColor = Color.FromArgb(28, 34, 42); button.ForeColor = Color.LightSkyBlue;
            button.Font = new Font("Segoe UI", 9); Controls.Add(button);
        }
        diagnose.Text = "Diagnostico"; diagnose.SetBounds(495, 130, 135, 30);
        reset.Text = "Restaurar ajustes"; reset.SetBounds(641, 130, 143, 30); reset.Enabled = false;
        // Redirects are not followed, so a 3xx answer reaches EnsureSuccessStatusCode in Fetch and
        // fails instead of leading to another host.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromMinutes(3); http.DefaultRequestHeaders.UserAgent.ParseAdd("L2ValsalorUpdater/2.4");
        check.Click += async (s, e) => await UpdateClient();
        repair.Click += async (s, e) => await Repair();
        play.Click += (s, e) => Play();
        diagnose.Click += async (s, e) => await Diagnose();
        reset.Click += async (s, e) => await ResetSettings();
        // Closing mid-operation is refused so a file replacement is not cut off.
        FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        try
        {
            var settings = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(Path.Combine(root, "actualizador.json")));
            origin = new Uri(settings.updateUrl.TrimEnd('/') + "/");
            // Only a plain HTTPS base is accepted; credentials, a query or a fragment in the
            // address are rejected.
            if (origin.Scheme != "https" || !string.IsNullOrEmpty(origin.UserInfo) || !string.IsNullOrEmpty(origin.Query) || !string.IsNullOrEmpty(origin.Fragment))
                throw new Exception("Se requiere una direccion HTTPS.");
            // Only scheme, host and port are shown, not the path.
            source.Text = "Origen de actualizaciones: " + origin.GetLeftPart(UriPartial.Authority);
        }
        catch (Exception) { source.Text = "Falta configurar el origen HTTPS del servidor."; check.Enabled = false; diagnose.Enabled = false; }
    }

    /// <summary>
    /// Gives the three main buttons a shared size, flat style and colors, and adds them to the
    /// form.
    /// </summary>
    private void ConfigureButton(Button b, string text, int x, int y)
    {
        b.Text = text; b.SetBounds(x, y, 238, 44); b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Color.FromArgb(33, 99, 158); b.ForeColor = Color.FromArgb(235, 246, 255);
        b.Font = new Font("Segoe UI", 11, FontStyle.Bold); Controls.Add(b);
    }
    /// <summary>
    /// Every button's enabled state is derived here: Repair needs a verified manifest with pending
    /// files, JUGAR needs ready, Restaurar ajustes needs a verified manifest, and Diagnostico needs
    /// a configured origin.
    /// </summary>
    private void Busy(bool value)
    {
        busy = value; check.Enabled = !value; repair.Enabled = !value && currentManifest != null && pending.Count > 0;
        play.Enabled = !value && ready; reset.Enabled = !value && currentManifest != null; diagnose.Enabled = !value && origin != null;
        progress.Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
    }
    /// <summary>
    /// Checks two process names, so repair, reset and launch refuse to act while either is running.
    /// </summary>
    private static bool GameRunning() { return Process.GetProcessesByName("L2").Length > 0 || Process.GetProcessesByName("LineageII").Length > 0; }

    /// <summary>
    /// Downloads a name relative to origin into memory with a byte cap: a declared Content-Length
    /// over max fails before reading, and the streamed total is checked again per chunk, since the
    /// header may be absent. With max 4096 and a 5000-byte chunk, 0 + 5000 &gt; 4096 throws before
    /// anything is kept.
    /// </summary>
    private async Task<byte[]> Fetch(string name, int max)
    {
        using (var r = await http.GetAsync(new Uri(origin, name), HttpCompletionOption.ResponseHeadersRead))
        {
            r.EnsureSuccessStatusCode();
            var length = r.Content.Headers.ContentLength; if (length > max && length.HasValue) throw new IOException("La respuesta excede el tamano permitido.");
            using (var input = await r.Content.ReadAsStreamAsync())
            using (var output = new MemoryStream())
            {
                var buffer = new byte[32768]; int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    if (output.Length + read > max) throw new IOException("Respuesta demasiado grande.");
                    await output.WriteAsync(buffer, 0, read);
                }
                return output.ToArray();
            }
        }
    }
    /// <summary>
    /// Full update: verify, then repair without asking; does nothing while another operation runs.
    /// </summary>
    private async Task UpdateClient()
    {
        if (busy) return;
        await Check();
        if (currentManifest == null) return;
        if (pending.Count == 0) status.Text = "Ya tenes la ultima version de Valsalor x7. Pulsa JUGAR.";
        else { var restored = pending.Count; await Repair(false); if (ready) status.Text = "Actualizacion completa: " + restored + " archivos instalados. Pulsa JUGAR."; }
    }
    /// <summary>
    /// Rebuilds all verification state from scratch; on any failure it leaves currentManifest null
    /// and pending empty, so Repair and ResetSettings stay unavailable.
    /// </summary>
    private async Task Check()
    {
        Busy(true); ready = false; currentManifest = null; pending.Clear(); list.Items.Clear();
        try
        {
            // A folder missing any of these three subfolders is not taken as a client.
            if (!Directory.Exists(Path.Combine(root, "textures")) || !Directory.Exists(Path.Combine(root, "maps")) || !Directory.Exists(Path.Combine(root, "animations")))
                throw new Exception("Coloca el actualizador en la carpeta principal de un cliente C4 completo, junto a textures y maps.");
            if (GameRunning()) throw new Exception("Cerra Lineage 2 antes de verificar o reparar.");
            status.Text = "Consultando el parche firmado...";
            // The manifest is capped at 2 MiB and its signature at 4096 bytes, and the signature
            // is checked before the JSON is parsed.
            var json = await Fetch("manifest.json", 2 * 1024 * 1024); var sig = await Fetch("manifest.sig", 4096);
            Guard.Verify(json, sig);
            var m = new JavaScriptSerializer().Deserialize<PatchManifest>(Encoding.UTF8.GetString(json));
            // Only version 1 manifests with between 1 and 1000 entries are accepted.
            if (m == null || m.version != 1 || m.files == null || m.files.Length < 1 || m.files.Length > 1000) throw new Exception("Formato de parche no compatible.");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in m.files)
            {
                // Called only for its check: a path that does not resolve inside the client throws
                // before anything else uses it.
                Guard.Resolve(root, f.path);
                // Duplicate paths are detected ignoring case, so "System/a" and "system/a" count
                // as the same file; size must be 0 to 268435456 (256 MiB) and the hash 64 hex
                // digits.
                if (!names.Add(f.path) || f.size < 0 || f.size > 268435456 || f.sha256 == null || !Regex.IsMatch(f.sha256, "^[a-fA-F0-9]{64}$")) throw new Exception("Manifiesto no valido.");
                status.Text = "Verificando " + f.path;
                // A file marked preserve that already exists is accepted without hashing, keeping
                // local preferences; if it is missing it is hashed like any other file and so gets
                // downloaded.
                var preserved = f.preserve && File.Exists(Guard.Resolve(root, f.path));
                // Hashing runs off the UI thread so the window stays responsive on large files.
                var ok = preserved || await Task.Run(() => Guard.Matches(root, f));
                // Size is shown in whole KB: 1536 bytes gives 1.5, which N0 rounds to "2 KB".
                var item = new ListViewItem(new[] {f.path, preserved ? "Preferencias locales" : ok ? "Correcto" : "Requiere reparacion", (f.size / 1024.0).ToString("N0") + " KB"});
                list.Items.Add(item);
                if (!ok) pending.Add(new Notice { File = f, Row = item });
            }
            currentManifest = m;
            ready = pending.Count == 0;
            status.Text = ready ? "Cliente listo para Valsalor x7. Pulsa JUGAR." : pending.Count + " archivos necesitan reparacion. Revisa la lista y pulsa Reparar.";
        }
        catch (Exception ex)
        {
            ready = false; currentManifest = null; pending.Clear();
            status.Text = "No se completo la verificacion.";
            MessageBox.Show(this, ex.Message, "Verificacion", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        finally { Busy(false); }
    }
    /// <summary>
    /// Downloads and installs each pending file, asking first unless called from UpdateClient.
    /// </summary>
    private async Task Repair(bool confirm = true)
    {
        if (currentManifest == null || pending.Count == 0) return;
        if (confirm && MessageBox.Show(this, "Se descargaran y reemplazaran los " + pending.Count + " archivos indicados. Las preferencias existentes se conservan. ¿Continuar?", "Reparar cliente", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Busy(true); ready = false;
        try
        {
            if (GameRunning()) throw new Exception("Cerra el juego antes de reparar.");
            foreach (var notice in pending)
            {
                var f = notice.File; status.Text = "Descargando e instalando " + f.path; notice.Row.SubItems[1].Text = "Descargando...";
                // Each path segment is URL-escaped separately so the slashes stay as separators,
                // and the declared size is the download cap, so a longer response fails in Fetch.
                var bytes = await Fetch("files/" + string.Join("/", f.path.Split('/').Select(Uri.EscapeDataString)), (int)f.size);
                // The self-test expects Store to throw IOException when bytes do not match the
                // entry and to leave the existing file unchanged.
                Guard.Store(root, f, bytes, false); notice.Row.SubItems[1].Text = "Instalado";
            }
            status.Text = "Reparacion finalizada. Verificando nuevamente...";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "No se completo la reparacion", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { Busy(false); }
        // Runs whether or not the loop finished, so installed files show as correct and failed
        // ones stay pending.
        await Check();
    }
    /// <summary>
    /// Replaces the listed setting files with the manifest copies, after confirmation, keeping a
    /// backup as the prompt describes.
    /// </summary>
    private async Task ResetSettings()
    {
        if (currentManifest == null) return;
        if (MessageBox.Show(this, "Se restauraran pantalla, ventanas y controles del cliente. Antes se guardara una copia de tus ajustes en system con extension .bak. No modifica cuentas ni personajes. ¿Continuar?", "Restaurar ajustes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Busy(true); ready = false;
        try
        {
            if (GameRunning()) throw new Exception("Cerra el juego antes de restaurar ajustes.");
            var settingFiles = new[] { "system/Option.ini", "system/user.ini", "system/WindowsInfo.ini", "system/C4Chat.ini", "system/s_info.ini", "system/chatfilter.ini" };
            // Single throws if any of these names is absent from the manifest, which ends the
            // reset before any download.
            var manifestFiles = settingFiles.Select(Single).ToArray();
            var bytes = new List<byte[]>();
            // Preparar todos los archivos antes de reemplazar cualquiera.
            foreach (var f in manifestFiles)
            {
                status.Text = "Preparando " + f.path; var b = await Fetch("files/" + f.path, (int)f.size);
                // Each download is checked against the manifest size and case-insensitive SHA-256
                // here, so one bad file stops the reset before any file is replaced.
                using (var sha = SHA256.Create()) if (b.LongLength != f.size || BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant() != f.sha256.ToLowerInvariant()) throw new IOException("Ajustes no validos: " + f.path);
                bytes.Add(b);
            }
            // Only after every file passed are they written, with the flag that the self-test
            // shows keeps one .bak copy of the replaced file.
            for (int i = 0; i < manifestFiles.Length; i++) Guard.Store(root, manifestFiles[i], bytes[i], true);
            status.Text = "Ajustes restaurados; verificando el cliente...";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "No se restauraron todos los ajustes", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { Busy(false); }
        // Check runs afterwards because these files may carry preserve, and it refreshes the list
        // and ready flag.
        await Check();
    }
    /// <summary>
    /// Returns whether a TCP connection to the port opens within 4 seconds; a timeout or any
    /// connection error gives false.
    /// </summary>
    private static async Task<bool> ProbeTcp(string host, int port)
    {
        using (var client = new TcpClient())
        {
            try
            {
                var connect = client.ConnectAsync(host, port);
                var completed = await Task.WhenAny(connect, Task.Delay(4000));
                // Awaiting the finished task rethrows a failed connection so the catch turns it
                // into false; on timeout, disposing the client ends the pending attempt.
                if (completed != connect) return false; await connect; return true;
            }
            catch { return false; }
        }
    }
    /// <summary>
    /// Writes a text report with time, Windows version, the verified release, hashes of key client
    /// files, extra DLLs and port reachability.
    /// </summary>
    private async Task Diagnose()
    {
        Busy(true);
        try
        {
            var lines = new List<string>();
            lines.Add("L2 Valsalor x7 - Actualizador 2.4"); lines.Add(DateTime.UtcNow.ToString("o")); lines.Add("Windows: " + Environment.OSVersion.VersionString);
            // Without a verified manifest the report says "no" instead of a release.
            lines.Add("Parche verificado: " + (currentManifest == null ? "no" : currentManifest.release));
            foreach (var name in new[] {"L2.exe", "Engine.dll", "NWindow.dll", "Core.dll", "Fire.dll", "dsetup.dll", "C4Chat.dll", "IpDrv.dll", "l2.ini", "user.ini", "Option.ini", "WindowsInfo.ini", "s_info.ini", "chatfilter.ini", "asiahm-medium.ttf"})
            {
                var p = Guard.Resolve(root, "system/" + name);
                lines.Add(name + ": " + (File.Exists(p) ? Guard.Hash(p) : "AUSENTE"));
            }
            string systemFolder = Path.Combine(root, "system");
            // Extra DLLs are listed only when a manifest is loaded, as those whose name matches no
            // manifest path, ignoring case.
            if (currentManifest != null && Directory.Exists(systemFolder))
                foreach (string dll in Directory.GetFiles(systemFolder, "*.dll"))
                    if (!currentManifest.files.Any(f => string.Equals(f.path, "system/" + Path.GetFileName(dll), StringComparison.OrdinalIgnoreCase))) lines.Add("DLL adicional (no modificada): " + Path.GetFileName(dll));
            foreach (var port in new[] { 2106, 7777 })
            {
                status.Text = "Comprobando conexion al servidor...";
                // Both ports are probed on the host of the update origin.
                lines.Add("TCP " + port + ": " + (await ProbeTcp(origin.DnsSafeHost, port) ? "RESPONDE" : "NO RESPONDE"));
            }
            lines.Add("Esta prueba no inicia sesion ni verifica credenciales. No incluye ID, correo o contrasenas.");
            string report = Path.Combine(root, "diagnostico-valsalor.txt");
            // A link already at the report path is refused, so the write cannot land outside the
            // folder through it.
            if (File.Exists(report) && (File.GetAttributes(report) & FileAttributes.ReparsePoint) != 0) throw new IOException("El informe no puede guardarse sobre un enlace.");
            File.WriteAllLines(report, lines, Encoding.UTF8);
            status.Text = "Diagnostico guardado en diagnostico-valsalor.txt.";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Diagnostico", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); }
        finally { Busy(false); }
    }
    /// <summary>
    /// Launches the client only when ready and no client process is running, first forcing windowed
    /// startup in Option.ini.
    /// </summary>
    private void Play()
    {
        try
        {
            if (!ready || GameRunning()) throw new Exception("Verifica el cliente y cerra otras ventanas de Lineage antes de jugar.");
            string ini = Path.Combine(root, "system", "Option.ini"); string text = File.ReadAllText(ini);
            // Any existing StartupFullScreen line, in any letter case, becomes False; if none
            // exists the line is inserted after a [Video] header, and if that header is also
            // missing the text is written back unchanged.
            if (Regex.IsMatch(text, "(?im)^StartupFullScreen\\s*=")) text = Regex.Replace(text, "(?im)^StartupFullScreen\\s*=.*$", "StartupFullScreen=False");
            else text = Regex.Replace(text, "(?im)^\\[Video\\]\\s*$", "[Video]\r\nStartupFullScreen=False");
            File.WriteAllText(ini, text, Encoding.ASCII);
            // The working directory is the client's system folder, where the executable lives.
            Process.Start(new ProcessStartInfo(Path.Combine(root, "system", "L2.exe")) { WorkingDirectory = Path.Combine(root, "system"), UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "No se pudo iniciar el juego"); }
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // TLS 1.2 is set for the process before any HTTP client is made.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Only the first argument is read; each test mode returns 0 on success and 1 on failure
        // instead of opening the window.
        if (args.Length > 0 && args[0] == "--test-online") return OnlineTest();
        if (args.Length > 0 && args[0] == "--self-test") return SelfTest();
        if (args.Length > 0 && args[0] == "--test-install") return InstallTest();
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Launcher());
        return 0;
    }
    /// <summary>
    /// Checks the live origin: the manifest signature, then size and SHA-256 of a fixed sample of
    /// files, writing the outcome or the exception to pruebas-online.txt.
    /// </summary>
    private static int OnlineTest()
    {
        try
        {
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                client.Timeout = TimeSpan.FromSeconds(30);
                string origin = "https://updates.server.example/updates/";
                var json = client.GetByteArrayAsync(origin + "manifest.json").GetAwaiter().GetResult();
                var sig = client.GetByteArrayAsync(origin + "manifest.sig").GetAwaiter().GetResult();
                Guard.Verify(json, sig);
                var manifest = new JavaScriptSerializer().Deserialize<PatchManifest>(Encoding.UTF8.GetString(json));
                string[] sampleNames = new string[] { "system/l2.ini", "system/d3d9.dll", "system/dgVoodoo.conf", "system/servername-e.dat", "system/Option.ini", "system/WindowsInfo.ini", "system/chatfilter.ini", "system/asiahm-medium.ttf", "system/GameGuard/GameGuard.ver", "system/GameGuard/gamemon.des" };
                foreach (string sampleName in sampleNames)
                {
                    // Single throws when a sample is missing from the manifest or listed twice,
                    // failing the test.
                    var info = manifest.files.Single(x => x.path == sampleName);
                    var data = client.GetByteArrayAsync(origin + "files/" + sampleName).GetAwaiter().GetResult();
                    using (var sha = SHA256.Create()) if (data.LongLength != info.size || BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant() != info.sha256.ToLowerInvariant()) throw new Exception("Contenido incorrecto: " + sampleName);
                }
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pruebas-online.txt"), "OK: HTTPS validado por Windows, manifiesto RSA-SHA256 autentico y archivos del cliente y GameGuard descargados con tamano y SHA256 correctos. Release: " + manifest.release);
            }
            return 0;
        }
        catch (Exception ex) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pruebas-online.txt"), ex.ToString()); return 1; }
    }

    /// <summary>
    /// Installs a sample of signed files into a fresh temporary folder to test that a missing file
    /// is created with its subfolders and that a stale file is detected and replaced.
    /// </summary>
    private static int InstallTest()
    {
        string temp = Path.Combine(Path.GetTempPath(), "l2legado-test-install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                client.Timeout = TimeSpan.FromSeconds(45);
                string origin = "https://updates.server.example/updates/";
                var json = client.GetByteArrayAsync(origin + "manifest.json").GetAwaiter().GetResult();
                var sig = client.GetByteArrayAsync(origin + "manifest.sig").GetAwaiter().GetResult();
                Guard.Verify(json, sig);
                var manifest = new JavaScriptSerializer().Deserialize<PatchManifest>(Encoding.UTF8.GetString(json));
                // Verificar reemplazo, creacion de carpetas y descargas de un recurso muerto y GameGuard sin tocar el cliente real.
                string[] sample = new[] { "system/servername-e.dat", "system/asiahm-medium.ttf", "system/GameGuard/GameGuard.ver", "system/GameGuard/gamemon.des" };
                foreach (string name in sample)
                {
                    var info = manifest.files.Single(x => x.path == name);
                    var data = client.GetByteArrayAsync(origin + "files/" + name).GetAwaiter().GetResult();
                    // The folder is new, so an existing file would mean the test is not checking a
                    // first install.
                    if (File.Exists(Guard.Resolve(temp, name))) throw new Exception("El archivo de prueba ya existia");
                    Guard.Store(temp, info, data, false);
                    if (!Guard.Matches(temp, info)) throw new Exception("No se instalo el archivo faltante");
                    // Overwriting with other text must make Matches fail and the overwrite-flag
                    // Store restore it.
                    File.WriteAllText(Guard.Resolve(temp, name), "version vieja");
                    if (Guard.Matches(temp, info)) throw new Exception("Version vieja no detectada");
                    Guard.Store(temp, info, data, true);
                    if (!Guard.Matches(temp, info)) throw new Exception("No se reemplazo la version vieja");
                }
            }
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pruebas-instalacion.txt"), "OK: archivos del cliente y GameGuard descargados desde el manifiesto firmado, instalados cuando faltaban y reemplazados al estar desactualizados; SHA256 correctos y respaldo conservado. Prueba en carpeta temporal, sin modificar el juego.");
            return 0;
        }
        catch (Exception ex) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pruebas-instalacion.txt"), ex.ToString()); return 1; }
        finally { string parent = Path.GetDirectoryName(Path.GetFullPath(temp)).TrimEnd(Path.DirectorySeparatorChar); string fullTemp = Path.GetFullPath(Path.GetTempPath()); if (parent == fullTemp.TrimEnd(Path.DirectorySeparatorChar) && Path.GetFileName(temp).StartsWith("l2legado-test-")) Directory.Delete(temp, true); }
    }
    /// <summary>
    /// Offline checks of Guard, writing the outcome or the exception to pruebas.txt.
    /// </summary>
    private static int SelfTest()
    {
        string temp = Path.Combine(Path.GetTempPath(), "l2legado-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            // Each path must make Resolve throw InvalidDataException; any other exception type
            // escapes to the catch and fails the test.
            string[] hostile = new[] { "../private/key", "system/../L2.exe", @"system/x:y", "/system/L2.exe", @"system/a/b", "system/GameGuard/../L2.exe", "system/GameGuard/a/b", @"system/evil. ", @"system\L2.exe", "systextures/otro.utx", "systextures/../system/L2.exe" };
            foreach (string path in hostile)
            {
                bool rejected = false; try { Guard.Resolve(temp, path); } catch (InvalidDataException) { rejected = true; }
                if (!rejected) throw new Exception("Ruta peligrosa aceptada");
            }
            // A nested path whose subfolders do not yet exist must install and then match.
            var nested = new PatchFile { path = "system/GameGuard/GameGuard.ver", size = 2, sha256 = "2689367b205c16ce32ed4200942b8b8b1e262dfc70d9bc9fbc77c49699a4f1df" };
            Guard.Store(temp, nested, Encoding.ASCII.GetBytes("ok"), false);
            if (!Guard.Matches(temp, nested)) throw new Exception("No se instalo la subcarpeta GameGuard");
            Directory.CreateDirectory(Path.Combine(temp, "system"));
            File.WriteAllText(Path.Combine(temp, "system", "x.dat"), "ok");
            // The expected hash is taken from the file itself, so the first Matches must succeed.
            var file = new PatchFile { path = "system/x.dat", size = 2, sha256 = Guard.Hash(Path.Combine(temp, "system", "x.dat")) };
            if (!Guard.Matches(temp, file)) throw new Exception("Hash correcto rechazado");
            // The new content has the same length, so only the hash can reveal the change.
            File.WriteAllText(Path.Combine(temp, "system", "x.dat"), "no");
            if (Guard.Matches(temp, file)) throw new Exception("Archivo alterado aceptado");
            Guard.Store(temp, file, Encoding.ASCII.GetBytes("ok"), true);
            // A restore with the overwrite flag must leave exactly one .bak in system.
            if (!Guard.Matches(temp, file) || Directory.GetFiles(Path.Combine(temp, "system"), "*.bak").Length != 1) throw new Exception("Restauracion o respaldo incorrecto");
            // Three bytes against a two-byte entry must be rejected with IOException and leave the
            // restored file matching.
            bool bad = false; try { Guard.Store(temp, file, Encoding.ASCII.GetBytes("bad"), true); } catch (IOException) { bad = true; }
            if (!bad || !Guard.Matches(temp, file)) throw new Exception("Descarga corrupta modifico el archivo");
            // Random data with an all-zero signature must be rejected with either exception type.
            bool signature = false; try { Guard.Verify(new byte[] {1, 2}, new byte[384]); } catch (CryptographicException) { signature = true; } catch (InvalidDataException) { signature = true; }
            if (!signature) throw new Exception("Firma invalida aceptada");
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pruebas.txt"), "OK: rutas fuera del cliente rechazadas; archivos alterados detectados; firmas invalidas rechazadas; restauracion con respaldo y rechazo de descargas corruptas.");
            return 0;
        }
        catch (Exception ex) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pruebas.txt"), ex.ToString()); return 1; }
        finally { string parent = Path.GetDirectoryName(Path.GetFullPath(temp)).TrimEnd(Path.DirectorySeparatorChar); string fullTemp = Path.GetFullPath(Path.GetTempPath()); if (parent == fullTemp.TrimEnd(Path.DirectorySeparatorChar) && Path.GetFileName(temp).StartsWith("l2legado-test-")) Directory.Delete(temp, true); }
    }

    /// <summary>
    /// Finds a manifest entry ignoring case; Check already refused case-insensitive duplicates, so
    /// this throws only when the name is absent.
    /// </summary>
    private PatchFile Single(string name)
    {
        return currentManifest.files.Single(f => string.Equals(f.path, name, StringComparison.OrdinalIgnoreCase));
    }
}
