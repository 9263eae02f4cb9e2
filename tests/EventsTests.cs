/*
 * Checks the Events model types: an example program that writes them and reads them back, value
 * equality on PriorityInfo, XML round trips of SettingsInfo, and the defaults and property-driven
 * flags of VpnServer and SyncSettingsInfo.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Events;
using Xunit;

public class EventsTests
{
    [Fact]
    public void ExampleRoundTripPrintsWhatCameBack()
    {
        // The example writes into a new temporary folder given as its only argument. Its console
        // output is checked and the folder removed afterwards.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var output = TestRun.CaptureConsole(() => Assert.Equal(0, EventsExample.Program.Main(new[] { dir })));
        Assert.Contains("LevelSeverity=70 TelemetryEnabled=True DefaultPriority.DownloadLimit=30000", output);
        Assert.Contains("VpnServer US East 127.0.0.2 US P2P=True Visible=True", output);
        Assert.Contains("CustomVpnServer My server 127.0.0.1", output);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void PriorityInfoEqualsByValueAndExactType()
    {
        var a = new PriorityInfo { DownloadLimit = 5, UploadDropRate = 0.5m };
        var b = new PriorityInfo { DownloadLimit = 5, UploadDropRate = 0.5m };
        // Equal field values give equal objects and equal hash codes, and one differing flag
        // breaks equality.
        Assert.Equal(a, b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        Assert.NotEqual(a, new PriorityInfo { DownloadLimit = 5, UploadDropRate = 0.5m, PerConnectionLimits = true });
        // A subclass with the same values is unequal in both directions, so the type must match
        // exactly. Comparing with null is false.
        var sub = new AppPriorityInfo { DownloadLimit = 5, UploadDropRate = 0.5m };
        Assert.False(a.Equals(sub));
        Assert.False(sub.Equals(a));
        Assert.False(a.Equals(null));
    }

    [Fact]
    public void SettingsInfoXmlKeepsSerializedMembersAndDefaultsIgnoredOnes()
    {
        // After an XML round trip, DbFlushInterval and TelemetryEnabled come back at their
        // defaults, 15 * 60 and true, so the serializer skips them. RulesFile and PreferredLatency
        // survive the trip.
        var settings = new SettingsInfo { RulesFile = "r.xml", PreferredLatency = 7, DbFlushInterval = 1, TelemetryEnabled = false };
        var xml = new XmlSerializer(typeof(SettingsInfo));
        var text = new StringWriter();
        xml.Serialize(text, settings);
        var back = (SettingsInfo)xml.Deserialize(new StringReader(text.ToString()));
        Assert.Equal("r.xml", back.RulesFile);
        Assert.Equal((ushort)7, back.PreferredLatency);
        Assert.Equal(settings.DefaultPriority, back.DefaultPriority);
        Assert.Equal(15 * 60, back.DbFlushInterval);
        Assert.True(back.TelemetryEnabled);
    }

    [Fact]
    public void VpnServerPropertiesDecideP2PAndVisible()
    {
        // Without properties, P2P is false and Visible is true.
        var server = new VpnServer();
        Assert.False(server.P2P);
        Assert.True(server.Visible);
        // A P2P value of allowed still leaves P2P false, and Visible False hides the server.
        // Setting Properties to null brings back the defaults rather than throwing.
        server.Properties.Add(Tuple.Create("P2P", "allowed"));
        server.Properties.Add(Tuple.Create("Visible", "False"));
        Assert.False(server.P2P);
        Assert.False(server.Visible);
        server.Properties = null;
        Assert.False(server.P2P);
        Assert.True(server.Visible);
    }

    [Fact]
    public void SyncSettingsInfoDefaults()
    {
        var info = new SyncSettingsInfo();
        Assert.False(info.Enabled);
        Assert.False(info.ReportUrls);
        Assert.False(info.ReportLoopbackConnections);
        Assert.True(info.ReportIcons);
        Assert.Equal(1000000, info.MaxEvents);
        Assert.Null(info.AppServers);
    }
}
