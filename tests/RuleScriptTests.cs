/*
 * Tests the example rule script in two ways. End to end, it runs Main with packet fields on the
 * command line and checks the printed result. Piece by piece, it calls members of a Program
 * instance directly. Private helpers are invoked through reflection with exact argument types.
 */
using System;
using System.Reflection;
using Programmability;
using Xunit;

public class RuleScriptTests
{
    private static string Run(params string[] args)
    {
        // Main must return 0. The text it writes to the console is returned for the checks.
        return TestRun.CaptureConsole(() => Assert.Equal(0, RuleScriptExample.Program.Main(args)));
    }

    private static object Call(Program script, string name, params object[] args)
    {
        // The overload is chosen by the runtime types of the arguments. For example, 1.0f with 0.1
        // picks an eq taking a float and a double rather than two floats.
        var method = typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null,
            Array.ConvertAll(args, a => a.GetType()), null);
        return method.Invoke(script, args);
    }

    [Fact]
    public void ExampleRunsConditionThenRule()
    {
        // Arguments are country, application protocol, IP protocol number and direction. US
        // BitTorrent gets high priority incoming and a traffic limit of 100000 outgoing. A DE
        // packet passes the condition only as protocol 1 (ICMP), then gets no treatment.
        Assert.Contains("treatment: isHigh", Run("US", "BitTorrent", "6", "in"));
        var outgoing = Run("US", "BitTorrent", "6", "out");
        Assert.Contains("treatment: isLimited", outgoing);
        Assert.Contains("limits: traffic=100000 packets=0", outgoing);
        Assert.Contains("treatment: none", Run("DE", "HTTP", "1", "in"));
        Assert.Contains("condition: false", Run("DE", "BitTorrent", "6", "in"));
    }

    [Fact]
    public void ConditionAdmitsIcmpFromAnywhereAndUsBitTorrentOnly()
    {
        var script = new Program();
        Assert.True(script.RuleScriptCondition(new Packet { country = "FR", appProto = "DNS", ipProto = 1 }, new Context()));
        Assert.True(script.RuleScriptCondition(new Packet { country = "US", appProto = "BitTorrent", ipProto = 17 }, new Context()));
        Assert.False(script.RuleScriptCondition(new Packet { country = "US", appProto = "HTTP", ipProto = 6 }, new Context()));
    }

    [Fact]
    public void RuleResetsBetweenPacketsAndTreatsOtherCountriesAsPass()
    {
        var script = new Program();
        // A dscp value set before the first packet does not carry into its result: the second item
        // comes back null.
        Call(script, "dscp", 5, true, false, false);
        var us = script.ProgrammaticRule(new Packet { country = "US", incoming = true }, new Context());
        Assert.True(us.Item1.isHigh);
        Assert.Null(us.Item2);
        // Outside the US, the rule returns no priority and a null third item.
        var other = script.ProgrammaticRule(new Packet { country = "CA", ipProto = 1 }, new Context());
        Assert.Null(other.Item1);
        Assert.Null(other.Item3);
    }

    [Fact]
    public void DscpBuildsTypeOfServiceByteShiftedIntoPlace()
    {
        var script = new Program();
        Call(script, "dscp", 5, true, false, false);
        // Worked numbers: 5 in the top three bits is 160, and 16 for the first flag gives 176.
        // With value 0 and all three flags, 16 + 8 + 4 gives 28.
        Assert.Equal((byte?)176, typeof(Program).GetField("dscpVal", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(script));
        Call(script, "dscp", 0, true, true, true);
        Assert.Equal((byte?)28, typeof(Program).GetField("dscpVal", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(script));
    }

    [Fact]
    public void PerConnectionSurvivesOnlyWhenSetAfterTheTreatment()
    {
        var script = new Program();
        var field = typeof(Program).GetField("priority", BindingFlags.NonPublic | BindingFlags.Instance);
        Call(script, "perconnection", true);
        Assert.True(((Priority)field.GetValue(script)).perConnection);
        // Setting a treatment replaces the priority, which drops an earlier perconnection. Set
        // afterwards, here by its short name percon, the flag stays.
        Call(script, "high");
        Assert.False(((Priority)field.GetValue(script)).perConnection);
        Call(script, "percon", true);
        var priority = (Priority)field.GetValue(script);
        Assert.True(priority.perConnection && priority.isHigh);
    }

    [Fact]
    public void EqToleranceIsStrict()
    {
        var script = new Program();
        // With 3 digits, a gap of 0.0004 passes and 0.01 fails; with 1 digit, 0.05 passes. 0.1f
        // widened to double differs from 0.1 by about 1.5e-9, which is beyond 9 digits.
        Assert.True((bool)Call(script, "eq", 1.0f, 1.0004f, 3));
        Assert.False((bool)Call(script, "eq", 1.0f, 1.01f, 3));
        Assert.True((bool)Call(script, "eq", 1.0f, 1.05f, 1));
        Assert.False((bool)Call(script, "eq", 0.1f, 0.1, 9));
    }
}
