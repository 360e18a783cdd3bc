/*
 * Shows a small dialog for choosing borderless full screen or a window, then passes the chosen
 * client folder and mode to GameDisplay.Launch and reports the outcome in a status label. When
 * started with --self-test, it skips the dialog and runs GameDisplay.Test instead. It writes the
 * result or the exception to pruebas-pantalla.txt beside the executable and exits with 0 on
 * success or 1 on failure.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

public class DisplayTest : Form {
  readonly ComboBox mode = new ComboBox();
  readonly Button launch = new Button();
  readonly Label status = new Label();

  public DisplayTest() {
    Text = "L2 Valsalor | Pantalla"; ClientSize = new Size(510, 260); StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; BackColor = Color.FromArgb(18,23,29);
    ForeColor = Color.Wheat; Font = new Font("Segoe UI", 11);
    Controls.Add(new Label { Text="Elegí cómo querés jugar", AutoSize=true, Location=new Point(25,25), Font=new Font("Segoe UI",18) });
    mode.SetBounds(25,82,460,30); mode.DropDownStyle=ComboBoxStyle.DropDownList;
    mode.Items.AddRange(new object[]{"Pantalla completa sin bordes", "Ventana (hasta 1024 x 768)"}); mode.SelectedIndex=0; Controls.Add(mode);
    launch.Text="Iniciar juego"; launch.SetBounds(25,130,460,40); Controls.Add(launch);
    status.SetBounds(25,185,460,60); status.Text="Cerrá el cliente actual antes de iniciar esta prueba."; Controls.Add(status);
    // The button and list stay disabled while the launch is awaited, so a second launch cannot
    // start meanwhile. The finally block re-enables them whether the client started or threw, and
    // any exception message replaces the status text.
    launch.Click += async (s,e) => {
      launch.Enabled=false; mode.Enabled=false;
      try {
        string root=AppDomain.CurrentDomain.BaseDirectory;
        // A system-online folder next to the executable takes precedence; otherwise the plain
        // system folder is used unchecked, and a missing Option.ini there surfaces later as
        // Configure's exception.
        string folder=Directory.Exists(Path.Combine(root,"system-online")) ? Path.Combine(root,"system-online") : Path.Combine(root,"system");
        // List index 0 is the borderless entry, so it maps to true.
        status.Text="Iniciando cliente..."; await GameDisplay.Launch(folder, mode.SelectedIndex==0);
        status.Text="Modo aplicado. Comprobá la pantalla y Alt+Tab.";
      } catch(Exception ex){ status.Text=ex.Message; }
      finally { launch.Enabled=true; mode.Enabled=true; }
    };
  }
  [STAThread] public static int Main(string[] args) {
    if (args.Length>0 && args[0]=="--self-test") {
      try { GameDisplay.Test(); File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"pruebas-pantalla.txt"),"OK: preferencias conservadas, respaldo creado, modo ventana 1024x768 y sin bordes con monitor de coordenadas negativas."); return 0; }
      catch(Exception ex){ File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"pruebas-pantalla.txt"),ex.ToString()); return 1; }
    }
    Application.EnableVisualStyles(); Application.Run(new DisplayTest()); return 0;
  }
}
