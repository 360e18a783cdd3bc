/// <summary>
/// One manifest entry: relative path, expected SHA-256 hex, byte length, preserve flag.
/// </summary>
public class PatchFile
{
    public string path;
    public string sha256;
    public long size;
    public bool preserve;
}
