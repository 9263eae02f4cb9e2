/// <summary>
/// Where the vendor's web services are: the addresses the code names, unless the setting
/// "WebServicesUrl" points them at another server (the stand-in in stubs/).
/// </summary>
public static class WebServices
{
    public static string Resolve(string url)
    {
        var baseUrl = SettingsStore.GetAbsValue<string>("WebServicesUrl", null, true);
        if (Filters.IsBlank(baseUrl))
        {
            return url;
        }
        return System.Text.RegularExpressions.Regex.Replace(url, "^[a-z]+://[^/]+", baseUrl.TrimEnd('/'));
    }
}
