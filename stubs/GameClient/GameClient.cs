// Stand-in for the game client (system/L2.exe, published by the update-server stand-in): a tiny
// managed Windows Forms program that opens one window and nothing else.
using System;
using System.Drawing;
using System.Windows.Forms;

public static class GameClient
{
    [STAThread]
    public static void Main() { Application.Run(new Form { Text = "Lineage II", ClientSize = new Size(800, 600) }); }
}
