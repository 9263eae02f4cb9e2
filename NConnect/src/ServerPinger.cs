/*
 * Pings every server returned by a supplied callback on a background thread, in rounds that start
 * about every three seconds until the shared ManualResetEvent is set. Each server's Ping is set to
 * the round-trip time or to -1 on failure. PingCompleted is then raised with the old and new
 * values. While IsPingSuspended is true, servers are skipped but the stop event is still checked.
 * Start must run before Stop, which only waits up to 100 ms and does not set the event.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using NConnect;

public class ServerPinger
{
    private readonly Func<IEnumerable<VpnServerHolder>> GetVpnServers;
    private readonly ManualResetEvent evt;

    public bool IsPingSuspended { get; set; }

    private Thread thread;
    private static readonly Ping pingSender = new Ping();

    public ServerPinger(ManualResetEvent evt, Func<IEnumerable<VpnServerHolder>> GetVpnServers)
    {
        this.evt = evt;
        this.GetVpnServers = GetVpnServers;
    }

    public void Start()
    {
        var t = new Thread(PingTask);
        t.IsBackground = true;
        thread = t;
        t.Start();
    }

    public void Stop()
    {
        thread.Join(100);
    }

    private void PingTask()
    {
        try
        {
            var timeout = 0;
            // A round taking 1200 ms gives a 1800 ms wait before the next round. A round over 3000
            // ms gives 0, so the next round starts at once.
            while (!evt.WaitOne(timeout))
            {
                var start = DateTime.Now;
                var servers = GetVpnServers();
                foreach (var vpnsrv in servers)
                {
                    if (IsPingSuspended)
                    {
                        if (evt.WaitOne(0)) return;
                        continue;
                    }
                    PingVpnServer(vpnsrv);
                    if (evt.WaitOne(0)) return;
                }

                timeout = (int)(3000 - (DateTime.Now - start).TotalMilliseconds);
                if (timeout < 0) timeout = 0;
            }
        }
        catch (Exception)
        {
        }
    }

    public event Action<VpnSessionState> PingCompleted;

    private void PingVpnServer(VpnServerHolder vpnsrv)
    {
        var args = new VpnSessionState();
        try
        {
            args.VpnServer = vpnsrv;
            args.PreviousPing = vpnsrv.Ping;
            // The Ping instance is static and shared by all pingers. A 3000 ms timeout bounds each
            // send.
            PingReply reply = pingSender.Send(vpnsrv.IP, 3000);
            if (reply == null
                || reply.Status != IPStatus.Success)
            {
                vpnsrv.Ping = -1;
            }
            else
            {
                vpnsrv.Ping = reply.RoundtripTime;
            }
        }
        catch
        {
            vpnsrv.Ping = -1;
        }
        finally
        {
            // Runs on the pinger thread, and runs even after a failed ping, so subscribers see
            // every attempt.
            args.Ping = vpnsrv.Ping;
            this.PingCompleted?.Invoke(args);
        }
    }
}
