using System;

/// <summary>
/// String helpers that .NET Framework 4.8 lacks.
/// </summary>
public static class StringExtensions
{
    public static string RemoveAll(this string text, string value)
    {
        return text.Replace(value, "");
    }

    public static bool Contains(this string text, string value, StringComparison comparison)
    {
        return text.IndexOf(value, comparison) >= 0;
    }
}
