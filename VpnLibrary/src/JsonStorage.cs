using Newtonsoft.Json;

/// <summary>
/// JSON text for the values the service keeps in the settings store.
/// </summary>
public static class JsonStorage
{
    public static string Serialize(object value, bool indented)
    {
        return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
    }

    public static T Deserialize<T>(string json)
    {
        return JsonConvert.DeserializeObject<T>(json);
    }
}
