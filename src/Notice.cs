/*
 * Links a file's status text to its row in a list view.
 */
using System.Windows.Forms;

public class Notice
{
    public string State;
    public PatchFile File;
    public ListViewItem Row;
}
