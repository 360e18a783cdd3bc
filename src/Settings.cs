/// <summary>
/// Holds one update address string used as the program's settings.
/// </summary>
public class Settings
{
    public string updateUrl;
}
