/// <summary>
/// Returns true for null, empty or whitespace-only text; MainWindow uses it to treat stored
/// credentials as missing.
/// </summary>
public static class Filters
{
    public static bool IsBlank(string text)
    {
        return string.IsNullOrWhiteSpace(text);
    }
}
