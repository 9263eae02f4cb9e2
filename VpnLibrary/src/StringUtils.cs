/// <summary>
/// Holds one check: true for strings that are null, empty or only white space.
/// </summary>
public static class StringUtils
{
    public static bool IsEmpty(string value)
    {
        return string.IsNullOrWhiteSpace(value);
    }
}
