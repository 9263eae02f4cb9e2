/// <summary>
/// The account the built-in servers take: the one the client logged in with, which it keeps in the
/// settings store (the e-mail and the password hash the login made).
/// </summary>
public static class VpnDefaults
{
    public static string GetUsername()
    {
        return SettingsStore.GetAbsValue<string>("VpnUsername", "", true);
    }

    public static string GetPassword()
    {
        return SettingsStore.GetAbsValue<string>("VpnPassword", "", true);
    }
}
