using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// The settings that the service, the client and the setup helper share: one JSON file in the
/// machine's common application data folder, read on every get and replaced on every set, so a
/// value one program sets is the value the others read.
/// </summary>
public static class SettingsStore
{
    private static readonly object Sync = new object();
    private static JObject cached = new JObject();
    private static DateTime cachedWriteTime;
    private static long cachedLength = -1;

    public static string FilePath
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "vpn-suite", "settings.json");
        }
    }

    /// <summary>
    /// Returns the stored value, or defaultValue when the name is not set or does not convert.
    /// </summary>
    public static T GetAbsValue<T>(string name, T defaultValue, bool machineWide)
    {
        lock (Sync)
        {
            JToken token;
            if (!Load().TryGetValue(name, out token) || token.Type == JTokenType.Null && default(T) != null)
            {
                return defaultValue;
            }
            try
            {
                return token.ToObject<T>();
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }

    public static void SetAbsValue<T>(string name, T value)
    {
        lock (Sync)
        {
            var values = (JObject)Load().DeepClone();
            values[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, values.ToString(Formatting.Indented));
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(temp, path);
        }
    }

    /// <summary>
    /// The stored values; the file is parsed again only when it changed since the last read, as
    /// every write replaces it.
    /// </summary>
    private static JObject Load()
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var file = new FileInfo(FilePath);
                if (!file.Exists)
                {
                    cachedLength = -1;
                    return cached = new JObject();
                }
                if (file.LastWriteTimeUtc != cachedWriteTime || file.Length != cachedLength)
                {
                    cached = JObject.Parse(File.ReadAllText(file.FullName));
                    cachedWriteTime = file.LastWriteTimeUtc;
                    cachedLength = file.Length;
                }
                return cached;
            }
            catch (Exception) when (attempt < 5)
            {
                // Another program is replacing the file.
                System.Threading.Thread.Sleep(20);
            }
            catch (Exception)
            {
                return new JObject();
            }
        }
    }
}
