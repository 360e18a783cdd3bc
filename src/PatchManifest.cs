/// <summary>
/// A patch's version number, release text and the list of files it updates.
/// </summary>
public class PatchManifest
{
    public int version;
    public string release;
    public PatchFile[] files;
}
