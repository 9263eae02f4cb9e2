using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Mono.Data.Sqlite;

/// <summary>
/// The licence, as the vendor's licence service tells it; the trial counted from the first start;
/// and the traffic the product's traffic monitor keeps in its database.
/// </summary>
public static class LicenseService
{
    public const int TrialDays = 14;

    public static string DatabasePath => SettingsStore.GetAbsValue("TrafficDatabase",
        Path.Combine(Path.GetDirectoryName(SettingsStore.FilePath), "traffic.db"), true);

    public static bool CheckIfActivated()
    {
        return Ask("activated") == "true";
    }

    public static DateTime GetExpireDate()
    {
        DateTime date;
        return DateTime.TryParse(Ask("expires"), out date) ? date : DateTime.MinValue;
    }

    public static string GetUsername()
    {
        return Ask("username");
    }

    /// <summary>
    /// Trial days left of 14, counted from the first start, which is recorded on the first call.
    /// </summary>
    public static int GetTrialDaysLeft()
    {
        var firstStart = SettingsStore.GetAbsValue<DateTime?>("FirstStart", null, true);
        if (firstStart == null)
        {
            firstStart = DateTime.Now;
            SettingsStore.SetAbsValue<DateTime?>("FirstStart", firstStart);
        }
        return Math.Max(0, TrialDays - (int)(DateTime.Now - firstStart.Value).TotalDays);
    }

    /// <summary>
    /// What the licence service answers for this machine, or null when it refuses or cannot be
    /// reached.
    /// </summary>
    private static string Ask(string what)
    {
        try
        {
            var url = WebServices.Resolve(AppConstants.WebsiteUrl + "/api/license") + "?machine=" +
                Uri.EscapeDataString(Environment.MachineName) + "&field=" + what;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 5000;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd().Trim();
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The traffic from one time to another, summed into buckets of the resolution. Each row:
    /// bucket time in ticks, remote address bytes, remote port, process path, description,
    /// upload, download.
    /// </summary>
    public static IEnumerable<object[]> GetAll(DateTime from, DateTime to, TextMatcher.Resolution resolution)
    {
        var rows = new List<object[]>();
        if (!File.Exists(DatabasePath))
        {
            return rows;
        }
        using (var connection = new SqliteConnection("Data Source=" + DatabasePath + ";Read Only=True"))
        using (var command = connection.CreateCommand())
        {
            connection.Open();
            command.CommandText =
                "SELECT (time / @res) * @res AS bucket, remote_address, remote_port, process, description, SUM(upload), SUM(download) " +
                "FROM traffic WHERE time >= @from AND time <= @to " +
                "GROUP BY bucket, remote_address, remote_port, process, description ORDER BY bucket";
            command.Parameters.AddWithValue("@res", (long)resolution.Seconds);
            command.Parameters.AddWithValue("@from", TextMatcher.DateTimeToTicks(from));
            command.Parameters.AddWithValue("@to", TextMatcher.DateTimeToTicks(to));
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new object[7];
                    reader.GetValues(row);
                    for (var i = 0; i < row.Length; i++)
                    {
                        row[i] = row[i] is DBNull ? null : row[i];
                    }
                    rows.Add(row);
                }
            }
        }
        return rows;
    }
}
