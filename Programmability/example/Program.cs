/*
 * Evaluates one rule from the command line and writes the result to the console. It returns 2 when
 * fewer than four arguments are given and 0 otherwise. The rule is only called when the condition
 * passes. Each item of the rule's result tuple may be null, and a null item prints as "none".
 */
using System;
using System.Linq;

namespace RuleScriptExample
{
    /// <summary>
    /// Does the rule engine's part for one packet: fills a Packet and a Context from the command
    /// line (country appProto ipProto in|out), asks the condition, then the rule, and prints the
    /// treatment.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: RuleScriptExample <country> <appProto> <ipProto> <in|out>");
                return 2;
            }
            var packet = new Programmability.Packet
            {
                country = args[0],
                appProto = args[1],
                ipProto = ushort.Parse(args[2]),
                incoming = args[3] == "in",
                outgoing = args[3] == "out",
            };
            var context = new Programmability.Context { ruleName = "example" };
            var script = new Programmability.Program();
            if (!script.RuleScriptCondition(packet, context))
            {
                Console.WriteLine("condition: false");
                return 0;
            }
            var result = script.ProgrammaticRule(packet, context);
            var priority = result.Item1;
            // The treatment lists the names of Priority's public bool fields that are true.
            var flags = priority == null ? new string[0] : typeof(Programmability.Priority).GetFields()
                .Where(f => f.FieldType == typeof(bool) && (bool)f.GetValue(priority)).Select(f => f.Name).ToArray();
            Console.WriteLine("condition: true");
            Console.WriteLine("treatment: {0}", flags.Length == 0 ? "none" : string.Join(",", flags));
            if (priority != null)
            {
                Console.WriteLine("limits: traffic={0} packets={1} delay={2} jitter={3} drop={4}",
                    priority.trafficLimit, priority.packetsLimit, priority.delay, priority.jitter, priority.dropRate);
            }
            Console.WriteLine("dscp: {0}", result.Item2?.ToString() ?? "none");
            Console.WriteLine("rebind: {0}", result.Item3 ?? "none");
            return 0;
        }
    }
}
