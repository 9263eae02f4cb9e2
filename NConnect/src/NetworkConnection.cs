using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SeriousBit.NetBalancer.Core.Connections
{
    /// <summary>
    /// An active TCP connection from the OS's table (Linux's /proc/net/tcp and tcp6), with the
    /// process that owns it where the OS tells.
    /// </summary>
    public class NetworkConnection
    {
        public NetworkConnection(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, string processPath)
        {
            LocalEndPoint = localEndPoint;
            RemoteEndPoint = remoteEndPoint;
            ProcessInfo = new ProcessDetails { Path = processPath };
        }

        public IPEndPoint LocalEndPoint { get; private set; }

        public IPEndPoint RemoteEndPoint { get; private set; }

        public ProcessDetails ProcessInfo { get; private set; }

        /// <summary>
        /// The same for the same pair of end points, whichever instance reads it.
        /// </summary>
        public Guid GetSysId()
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(LocalEndPoint + "-" + RemoteEndPoint)));
            }
        }

        /// <summary>
        /// The established connections now open.
        /// </summary>
        public static NetworkConnection[] GetActive()
        {
            var owners = SocketOwners();
            return new[] { "/proc/net/tcp", "/proc/net/tcp6" }.Where(File.Exists)
                .SelectMany(file => File.ReadAllLines(file).Skip(1))
                .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length > 9 && f[3] == "01")
                .Select(f => new NetworkConnection(ParseEndPoint(f[1]), ParseEndPoint(f[2]), owners.TryGetValue(f[9], out var path) ? path : null))
                .ToArray();
        }

        private static IPEndPoint ParseEndPoint(string text)
        {
            var parts = text.Split(':');
            var hex = parts[0];
            var bytes = new byte[hex.Length / 2];
            // The kernel writes each 32-bit word of the address in host (little-endian) order.
            for (var word = 0; word < bytes.Length / 4; word++)
            {
                for (var b = 0; b < 4; b++)
                {
                    bytes[word * 4 + b] = Convert.ToByte(hex.Substring(word * 8 + (3 - b) * 2, 2), 16);
                }
            }
            return new IPEndPoint(new IPAddress(bytes), Convert.ToInt32(parts[1], 16));
        }

        private static Dictionary<string, string> SocketOwners()
        {
            var owners = new Dictionary<string, string>();
            foreach (var dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                try
                {
                    var exe = new Mono.Unix.UnixSymbolicLinkInfo(Path.Combine(dir, "exe")).ContentsPath;
                    foreach (var fd in Directory.GetFiles(Path.Combine(dir, "fd")))
                    {
                        var target = new Mono.Unix.UnixSymbolicLinkInfo(fd).ContentsPath;
                        if (target.StartsWith("socket:["))
                        {
                            owners[target.Substring(8, target.Length - 9)] = exe;
                        }
                    }
                }
                catch (Exception)
                {
                    // The process ended or is not ours to read.
                }
            }
            return owners;
        }

        public class ProcessDetails
        {
            public string Path { get; set; }
        }
    }
}
