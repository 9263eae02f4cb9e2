/// <summary>
/// Text in the program's language. No translation file ships, so the source text comes back,
/// formatted with any arguments.
/// </summary>
public static class Localizer
{
    public static string Translate(string text, int id = 0, params object[] args)
    {
        return args != null && args.Length > 0 ? string.Format(text, args) : text;
    }
}
