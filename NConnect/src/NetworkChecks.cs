/*
 * Diagnoses connectivity by trying pings and web requests in stages. It throws an
 * ApplicationException whose message names the first stage that fails. General access passes a
 * stage if any one well-known site answers; service access needs a single host, then its main
 * page, then its API to answer in turn. Both helpers turn every error into false, so a failure
 * only shows up as a stage message.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

internal static class NetworkChecks
{
    public static void CheckInternetAccess()
    {
        // Check ping to public sites:
        if (!IsPingable("www.google.com") && !IsPingable("www.baidu.com") && !IsPingable("www.bing.com") && !IsPingable("yahoo.com")) {
            // The && chain stops at the first reachable site, so a stage waits through every
            // 3-second timeout only when all of its sites fail.
            throw new ApplicationException("You don't have Internet access. NetBalancer can ping none of the major search websites.");
        }

        // Check access to some famous non-HTTPS websites: 
        if (!IsInternetAccessible("http://microsoft.com/") && !IsInternetAccessible("http://www.bing.com/") && !IsInternetAccessible("http://www.baidu.com/")) {
            // This is reached only after a ping succeeded, so the message points at blocked plain
            // HTTP rather than at having no connection at all.
            throw new ApplicationException("You don't have Internet access. NetBalancer can access none of the major Internet websites.");
        }

        // Check access to some most popular and HTTPS enfoced sites: 
        if (!IsInternetAccessible("https://www.google.com/") && !IsInternetAccessible("https://github.com/") && !IsInternetAccessible("https://twitter.com/")) {
            throw new ApplicationException("HTTPS protocol is not accessible. NetBalancer can't open any of the well known HTTPS websites.");
        }
    }

    public static void CheckServiceAccess()
    {
        // Check ping:
        if (!IsPingable("vendor.example")) {
            throw new ApplicationException("vendor.example is not ping-able. It seems your ISP blocks your access to our website.");
        }

        // Check connection to main website:
        if (!IsInternetAccessible("https://vendor.example")) {
            throw new ApplicationException("vendor.example is not accessible: either it is temporarily down, or, more likely, it is blocked by your Internet service provider.");
        }

        // Check API connection:
        if (!IsInternetAccessible("https://vendor.example/api/info")) {
            throw new ApplicationException("The vendor.example API is not accessible: either it is temporarily down, or it is blocked by your Internet service provider.");
        }
    }

    private static bool IsPingable(string address)
    {
        try {
            using var pingSender = new System.Net.NetworkInformation.Ping();

            // The 3000 ms timeout caps each attempt. An unresolvable host throws, and the catch
            // reports it as unreachable.
            var reply = pingSender.Send(address, 3000);

            return reply != null && reply.Status == IPStatus.Success;
        } catch {
            return false;
        }
    }

    private static bool IsInternetAccessible(string address)
    {
        try {
            var request = (HttpWebRequest)WebRequest.Create(address);
            // A fresh connection group and no keep-alive force a new connection, so a pooled
            // socket cannot hide a broken path.
            request.KeepAlive = false;
            request.ConnectionGroupName = Guid.NewGuid().ToString();
            // The no-cache headers and the BypassCache policy stop a cached copy from passing for
            // a live response.
            request.Headers[HttpRequestHeader.Pragma] = "no-cache";
            request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            request.Timeout = 3000;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);

            // GetResponse throws on error status codes and on timeouts, and the catch turns both
            // into false.
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream()) {
                if (stream == null) {
                    return false;
                }

                using (var sr = new StreamReader(stream, Encoding.UTF8)) {
                    // The body is read to the end so that a transfer cut off midway fails. Its
                    // content is not inspected.
                    var result = sr.ReadToEnd();

                    return true;
                }
            }
        } catch {
            return false;
        }
    }
}
