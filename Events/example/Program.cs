/*
 * Saves one settings object as XML and a two-entry server array as JSON into a folder, then reads
 * both files back and prints their fields. The folder is the first argument, or else the temp
 * path. Only the SettingsInfo inside the event is serialized, and a new event is wrapped around
 * what is read back. The JSON settings are shared by writing and reading, so the derived server
 * type survives the round trip.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Events;
using Newtonsoft.Json;

namespace EventsExample
{
    /// <summary>
    /// Writes a settings snapshot (XML) and a server list (JSON) to a folder and reads them back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var dir = args.Length > 0 ? args[0] : Path.GetTempPath();
            // CreateDirectory does nothing if the folder already exists, so a rerun overwrites
            // both files.
            Directory.CreateDirectory(dir);
            var settingsEvent = new SettingsEvent { Settings = new SettingsInfo { LevelSeverity = 70, TelemetryEnabled = false } };
            var servers = new VpnServer[]
            {
                new VpnServer { Name = "US East", IP = "127.0.0.2", Country = "United States", CountryCode = "US" },
                new CustomVpnServer { Name = "My server", IP = "127.0.0.1", Username = "me", OpenVPNConfig = "client" },
            };
            servers[0].Properties.Add(Tuple.Create("P2P", "Allowed"));

            var settingsPath = Path.Combine(dir, "settings.xml");
            var serversPath = Path.Combine(dir, "servers.json");
            var xml = new XmlSerializer(typeof(SettingsInfo));
            using (var stream = File.Create(settingsPath))
            {
                xml.Serialize(stream, settingsEvent.Settings);
            }
            // Auto makes Json.NET write a $type entry only where the runtime type differs from the
            // declared one, which here is the CustomVpnServer element.
            var json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            File.WriteAllText(serversPath, JsonConvert.SerializeObject(servers, json));

            SettingsInfo settings;
            using (var stream = File.OpenRead(settingsPath))
            {
                settings = (SettingsInfo)xml.Deserialize(stream);
            }
            var readBack = new SettingsEvent { Settings = settings };
            Console.WriteLine("settings: {0}", settingsPath);
            Console.WriteLine("  LevelSeverity={0} TelemetryEnabled={1} DefaultPriority.DownloadLimit={2} RulesFile={3}",
                readBack.Settings.LevelSeverity, readBack.Settings.TelemetryEnabled,
                readBack.Settings.DefaultPriority.DownloadLimit, readBack.Settings.RulesFile);
            Console.WriteLine("servers: {0}", serversPath);
            // Reading with the same settings uses $type, so the second element comes back as
            // CustomVpnServer, as GetType().Name shows.
            foreach (var server in JsonConvert.DeserializeObject<VpnServer[]>(File.ReadAllText(serversPath), json))
            {
                Console.WriteLine("  {0} {1} {2} {3} P2P={4} Visible={5}", server.GetType().Name, server.Name, server.IP,
                    server.CountryCode, server.P2P, server.Visible);
            }
            return 0;
        }
    }
}
