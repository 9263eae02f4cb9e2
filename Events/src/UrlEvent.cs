/*
 * Wraps one URL with its time, protocol number, local and remote endpoints, blocked flag and
 * owning process. The process is identified by Guid, path, pid and icon hash.
 */
namespace Events
{
    using System;

    public class UrlEvent : Event
    {
        public UrlInfo Info { get; set; }
    }

    public class UrlInfo
    {
        public DateTime Time { get; set; }

        public string Url { get; set; }

        public ushort Protocol { get; set; }

        public string LocalIp { get; set; }

        public string RemoteIp { get; set; }

        public ushort LocalPort { get; set; }

        public ushort RemotePort { get; set; }

        public bool Blocked { get; set; }

        /// <summary>
        /// Null unless assigned, so the process details are optional.
        /// </summary>
        public UrlProcess Process { get; set; }
    }

    public class UrlProcess
    {
        public Guid Id { get; set; }

        public string Path { get; set; }

        public long Pid { get; set; }

        public string IconHash { get; set; }
    }
}
