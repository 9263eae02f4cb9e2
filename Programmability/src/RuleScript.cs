/*
 * Decides which connections a traffic rule applies to and what each of their packets gets.
 * RuleScriptCondition picks the connections, and ProgrammaticRule then runs per packet, choosing a
 * priority, a DSCP byte and a rebind address. ProgrammaticRule clears three shared fields, calls
 * helper verbs such as high, limit or pass, and returns the fields as a tuple. Each verb
 * overwrites the shared priority field, so order matters: the last verb wins, and a perconnection
 * call made before it is discarded. Packet, Context, VpnStatus and Priority are plain field
 * holders.
 */
using System;
using System.Security.Permissions;

namespace Programmability {
[IsolatedStorageFilePermission(SecurityAction.PermitOnly, UsageAllowed = IsolatedStorageContainment.None)]
public class Program {

    /// <summary>
    /// EtherType codes, the same ushort width as Packet.ethProto, so they can be compared with it
    /// directly.
    /// </summary>
    const UInt16 None = 0x0000;
    const UInt16 IpV4 = 0x0800;
    const UInt16 Arp = 0x0806;
    const UInt16 ReverseArp = 0x8035;
    const UInt16 WakeOnLan = 0x0842;
    const UInt16 AppleTalk = 0x809B;
    const UInt16 AppleTalkArp = 0x80f3;
    const UInt16 VLanTaggedFrame = 0x8100;
    const UInt16 NovellInternetworkPacketExchange = 0x8137;
    const UInt16 Novell = 0x8138;
    const UInt16 IpV6 = 0x86dd;
    const UInt16 MacControl = 0x8808;
    const UInt16 CobraNet = 0x8819;
    const UInt16 MultiprotocolLabelSwitchingUnicast = 0x8847;
    const UInt16 MultiprotocolLabelSwitchingMulticast = 0x8848;
    const UInt16 PointToPointProtocolOverEthernetDiscoveryStage = 0x8863;
    const UInt16 PointToPointProtocolOverEthernetSessionStage = 0x8864;
    const UInt16 ExtensibleAuthenticationProtocolOverLan = 0x888E;
    const UInt16 HyperScsi = 0x889A;
    const UInt16 AtaOverEthernet = 0x88A2;
    const UInt16 EtherCatProtocol = 0x88A4;
    const UInt16 ProviderBridging = 0x88A8;
    const UInt16 AvbTransportProtocol = 0x88B5;
    const UInt16 LLDP = 0x88CC;
    const UInt16 SerialRealTimeCommunicationSystemIii = 0x88CD;
    const UInt16 CircuitEmulationServicesOverEthernet = 0x88d8;
    const UInt16 HomePlug = 0x88e1;
    const UInt16 MacSecurity = 0x88e5;
    const UInt16 PrecisionTimeProtocol = 0x88f7;
    const UInt16 ConnectivityFaultManagementOrOperationsAdministrationManagement = 0x8902;
    const UInt16 FibreChannelOverEthernet = 0x8906;
    const UInt16 FibreChannelOverEthernetInitializationProtocol = 0x8914;
    const UInt16 QInQ = 0x9100;
    const UInt16 VeritasLowLatencyTransport = 0xCAFE;

    const UInt16 Loop = 0x0060;

    const UInt16 Echo = 0x0020;

    /// <summary>
    /// IP protocol numbers to compare with Packet.ipProto; IP and HOPOPTS are both 0, so a test
    /// against one also matches the other.
    /// </summary>
    const UInt16 IP = 0; /* dummy for sockaddr */
    const UInt16 HOPOPTS = 0; /* IPv6 hop-by-hop options */
    const UInt16 ICMP = 1; /* control message protocol */
    const UInt16 IGMP = 2; /* group management protocol */
    const UInt16 IPIP = 4; /* for compatibility */
    const UInt16 TCP = 6; /* tcp */
    const UInt16 EGP = 8; /* exterior gateway protocol */
    const UInt16 PUP = 12; /* pup */
    const UInt16 UDP = 17; /* user datagram protocol */
    const UInt16 IDP = 22; /* xns idp */
    const UInt16 TP = 29; /* tp-4 w/ class negotiation */
    const UInt16 IPV6 = 41; /* IPv6 header */
    const UInt16 ROUTING = 43; /* IPv6 routing header */
    const UInt16 FRAGMENT = 44; /* IPv6 fragmentation header */
    const UInt16 RSVP = 46; /* resource reservation */
    const UInt16 GRE = 47; /* General Routing Encap. */
    const UInt16 ESP = 50; /* IPSec Encap. Sec. Payload */
    const UInt16 AH = 51; /* IPSec Auth. Header */
    const UInt16 ICMPV6 = 58; /* ICMPv6 */
    const UInt16 NONE = 59; /* IPv6 no next header */
    const UInt16 DSTOPTS = 60; /* IPv6 destination options */
    const UInt16 MTP = 92; /* Multicast Transport Protocol */
    const UInt16 ENCAP = 98; /* encapsulation header */
    const UInt16 PIM = 103; /* Protocol Indep. Multicast */
    const UInt16 COMP = 108; /* IP Payload Comp. Protocol */
    const UInt16 RAW = 255; /* raw IP packet */
    const UInt16 MASK = 0xF;

    /// <summary>
    /// Unit codes 0 through 4, typed int like the unit parameter of traffic.
    /// </summary>
    const int seconds = 0;
    const int minutes = 1;
    const int hours = 2;
    const int days = 3;
    const int months = 4;

    /// <summary>
    /// Shared per-instance state: the helpers write these fields and ProgrammaticRule packs them
    /// into its result.
    /// </summary>
    Priority priority;
    byte? dscpVal;
    string rebindTo;
    bool incoming = true;
    bool outgoing;

    /// <summary>
    /// This function is run for every connection
    /// </summary>
    /// <param name="packet">get information about connection, and final blob</param>
    /// <param name="context">program state, compiled from all previous packets matching this connection</param>
    public bool RuleScriptCondition(Packet packet, Context context) {
        // Since && binds tighter than ||, this reads (BitTorrent and US) or ICMP, so ICMP matches
        // from any country; a null appProto or country just compares false.
        return packet.appProto == "BitTorrent" && packet.country == "US" || packet.ipProto == ICMP
            ;
    }

    /// <summary>
    /// This function is run for every packet. Called when RuleScriptCondition triggers function
    /// </summary>
    /// <param name="packet">Get information about the connection, and final blob</param>
    /// <param name="context">Program state, compiled from all previous packets matching this connection</param>
    public Tuple<Priority, byte?, string> ProgrammaticRule(Packet packet, Context context) {
        // The fields outlive a call on the same instance, so without this reset an earlier
        // packet's priority, DSCP or rebind target would leak into this result.
        priority = null;
        dscpVal = null;
        rebindTo = null;

        // Traced cases: a US incoming packet gets isHigh; a US outgoing packet gets trafficLimit
        // 100000 with packetsLimit 0; any other packet, such as a non-US ICMP one, gets a null
        // priority from pass.
        if (packet.country == "US") {
            if (packet.incoming) {
                high();
            }
            else {
                limit(100000);
            }
        } else {
            pass();
        }

        // Non-US packets yield (null, null, null), since nothing here sets dscpVal or rebindTo.
        return Tuple.Create(priority, dscpVal, rebindTo);
    }
    
    /// <summary>
    /// Each verb stores a fresh Priority with one flag set and returns that same object, replacing
    /// whatever an earlier call set.
    /// </summary>
    Priority high() {
        priority = new Priority() {
            isHigh = true
        };
        return priority;
    }

    Priority normal() {
        priority = new Priority() {
            isNormal = true
        };
        return priority;
    }

    Priority low() {
        priority = new Priority() {
            isLow = true
        };
        return priority;
    }

    Priority block() {
        priority = new Priority() {
            isBlocked = true
        };
        return priority;
    }

    Priority ignore() {
        priority = new Priority() {
            isIgnored = true
        };
        return priority;
    }

    /// <summary>
    /// The packet limit defaults to 0, so limit(100000) sets only trafficLimit.
    /// </summary>
    Priority limit(ulong traffic, ulong packet = 0) {
        priority = new Priority() {
            isLimited = true,
            trafficLimit = traffic,
            packetsLimit = packet
        };
        return priority;
    }

    Priority delay(uint delay, uint jitter = 0) {
        priority = new Priority() {
            isDelayed = true,
            delay = delay,
            jitter = jitter
        };
        return priority;
    }

    /// <summary>
    /// The rate is stored as given, with no range check.
    /// </summary>
    Priority drop(double rate) {
        priority = new Priority() {
            isDropped = true,
            dropRate = rate
        };
        return priority;
    }

    /// <summary>
    /// Sets every numeric limit at once under isCustom, unlike the single-purpose verbs.
    /// </summary>
    Priority custom(ulong trafficLimit, ulong packetsLimit, uint delay, uint jitter, double dropRate) {
        priority = new Priority() {
            isCustom = true,
            trafficLimit = trafficLimit,
            packetsLimit = packetsLimit,
            delay = delay,
            jitter = jitter,
            dropRate = dropRate
        };
        return priority;
    }

    /// <summary>
    /// Clears priority to null, undoing any verb called earlier in the same run.
    /// </summary>
    Priority pass() {
        priority = null;
        return priority;
    }

    /// <summary>
    /// Precedence fills bits 3 to 5 of a six-bit value, and the final shift moves it into the top
    /// six bits of the byte. Example: precedence 5 with delay gives 40 + 4 = 44, then 176 (0xB0).
    /// Precedence 8 gives 64 shifted to 256, which the byte cast truncates to 0.
    /// </summary>
    void dscp(int precedence, bool delay, bool throughput, bool reliability) {
        int val = precedence << 3;
        val += delay ? 1 << 2 : 0;
        val += throughput ? 1 << 1 : 0;
        val += reliability ? 1 << 0 : 0;
        dscpVal = (byte)(val<<2);
    }

    void perconnection(bool val) {
        // Creates an empty Priority when none is set, so the flag survives only if no verb runs
        // afterwards.
        priority = priority ?? new Priority();
        priority.perConnection = val;
    }

    /// <summary>
    /// Short alias for perconnection.
    /// </summary>
    void percon(bool val) {
        perconnection(val);
    }

    /// <summary>
    /// Changes nothing when canBind refuses the address. On success it picks normal only if no
    /// priority is set yet, so an earlier high or limit is kept.
    /// </summary>
    bool bind(string macAddress) {
        if (canBind(macAddress)) {
            rebindTo = macAddress;
            if (priority == null) {
                normal();
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Strict comparison against a tolerance of 10 to the power of minus decimals: with 3 decimals,
    /// 1.0005f against 1.0f differs by about 0.0005 &lt; 0.001, so it is true.
    /// </summary>
    bool eq(float f1, float f2, int decimals = 3) {
        double tol = Math.Pow(10.0, -decimals);
        return Math.Abs(f1 - f2) < tol;
    }

    /// <summary>
    /// f1 is widened to double, so its float rounding counts toward the difference: 0.1f against
    /// 0.1 differs by about 1.5e-9.
    /// </summary>
    bool eq(float f1, double f2, int decimals = 3) {
        double tol = Math.Pow(10.0, -decimals);
        return Math.Abs(f1 - f2) < tol;
    }

    void require(string dll) {

    }

    /// <summary>
    /// extern, so the method body is supplied outside this C# source.
    /// </summary>
    private extern bool canBind(string macAddress);

    private extern ulong traffic(int time, int unit, bool incoming);
}
/// <summary>
/// Per-packet data the caller passes to both rule methods; the shown rule reads appProto, country,
/// ipProto and incoming.
/// </summary>
public class Packet {
    public byte[] body;

    public bool ack;
    public bool syn;

    public bool outgoing;
    public bool incoming;

    public byte[] localIp;
    public byte[] remoteIp;
    public int localPort;
    public int remotePort;

    public ushort ethProto;
    public ushort ipProto;

    public string appProto;
    public string country;

    public int filter;

    public long pid;
    public string executable;
    public string exeName;
    public string user;

    public string adapter;

    public string ssid;

    public float latitude;
    public float longitude;
}

/// <summary>
/// State passed in alongside each packet; vpn starts as a new VpnStatus, so it is not null unless
/// reassigned.
/// </summary>
public class Context {
    public string ruleName;
    public VpnStatus vpn = new VpnStatus();
    public ulong downloaded;
    public ulong uploaded;

    public object tag;
}

/// <summary>
/// Starts in the disconnected state, with an empty name and the address 0.0.0.0.
/// </summary>
public class VpnStatus {
    public bool connected;
    public bool connecting;
    public bool disconnecing;
    public bool error;

    public string name = "";
    public string ip = "0.0.0.0";

    public bool p2p;
    public bool disconnected = true;
}

/// <summary>
/// Nothing stops several flags being set at once; each verb sets one, custom sets isCustom with
/// every limit, and perConnection can sit alongside any of them.
/// </summary>
public class Priority {
    public bool isHigh;
    public bool isNormal;
    public bool isLow;

    public bool isBlocked;
    public bool isIgnored;

    public bool isLimited;

    public ulong trafficLimit;
    public ulong packetsLimit;

    public bool isDelayed;

    public uint delay;
    public uint jitter;

    public bool isDropped;
    public double dropRate;

    public bool isCustom;
    public bool perConnection;
}
}
