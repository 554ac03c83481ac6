/*
 * Builds statistics events (install, fault, execute) as JSON and posts them to the URI read from
 * config key /StatisticsPostUri. A post that fails is saved as a file under statcache. RunEngine
 * picks the event from the first argument and has SendInfo compose it and post it through
 * PostJson. If that succeeded, RunEngine then replays the cached files oldest first. The static
 * wasError flag is shared by all three methods: a failed send sets it, and it stops the replay
 * within the same run.
 */
using DordaVio.Advertizer;
using DordaVio.Classes;
using ConfigLib;
using LoggerLib;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StatSend
{
    internal static class Engine
    {
        private const string StatCacheDirectory = "statcache";
        /// <summary>
        /// Set true by SendInfo or PostJson on a failed post or compose error; once true, RunEngine
        /// skips or stops the cache replay.
        /// </summary>
        private static bool wasError = false;

        /// <summary>
        /// Does nothing without arguments. The action is matched case-insensitively, and its
        /// lowered form becomes the event name. An unknown action sends no event but still replays
        /// the cache.
        /// </summary>
        public static void RunEngine(string[] args)
        // 0 - action, 1 - info
        {
            if (args.Length < 1)
                return;
            if (!Directory.Exists(StatCacheDirectory))
            {
                Directory.CreateDirectory(StatCacheDirectory);
            }
            switch (args[0].ToLower())
            {
                case "guid":
                    // The install event is sent only while no uid file exists, so after the first
                    // run creates it, later guid calls only replay the cache.
                    if (!File.Exists("uid"))
                    {
                        CreateGUID();
                        SendInfo("install", Directory.GetCurrentDirectory());
                    }

                    break;

                case "fault":
                    // A fault without a detail argument sends nothing.
                    if (args.Length > 1)
                        SendInfo(args[0].ToLower(), args[1]);
                    break;

                case "execute":
                    SendInfo(args[0].ToLower(), Environment.UserName);
                    break;
            }
            // Replay runs only if this run's own send, when there was one, did not fail.
            if (!wasError)
            {
                try
                {
                    string[] statistics = Directory.EnumerateFiles(StatCacheDirectory).ToArray();
                    // Cache names are fixed-width local timestamps down to milliseconds, so
                    // sorting the paths puts them oldest first.
                    Array.Sort(statistics);
                    string statPostUri = ConfigCorewrap._CfgGet("/StatisticsPostUri");
                    LoggerCorewrap._LogDebug("Re-sending delayed stat ({0} events)", statistics.Length);
                    foreach (string statFile in statistics)
                    {
                        // Stops at the first failed post. A file that throws on read, or with a
                        // non-web error, is logged and left in place, and the loop moves on.
                        if (wasError) break;
                        try
                        {
                            string content = File.ReadAllText(statFile);
                            wasError = !PostJson(statPostUri, content);
                            if (!wasError)
                            {
                                // Deleted only after a successful post, so an unsent file stays
                                // for a later run.
                                File.Delete(statFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggerCorewrap._LogDebug("Unable to send cached data from file {0}: {1}", statFile, ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LoggerCorewrap._LogDebug("Error while processing stat cache: {0}", ex.Message);
                }
            }
        }

        private static void CreateGUID()
        {
            Guid guid = Guid.NewGuid();
            File.WriteAllText("uid", guid.ToString());
        }

        // get guid from local file
        private static string GetUid()
        {
            // Falls back to "na" when the uid file is missing or unreadable, so events are still
            // sent.
            string text = "na";
            try
            {
                text = File.ReadAllText("uid");
            }
            catch { }
            return text;
        }

        private static string GetRid()
        {
            string text = "";
            try
            {
                // Takes only the first line, turns stray CR or LF into spaces and trims. A missing
                // or empty file yields the empty string, which leaves the rid key out.
                text = File.ReadAllLines("rid")[0].Replace('\r', ' ').Replace('\n', ' ').Trim();
            }
            catch { }
            return text;
        }

        // compose stat and send by http
        private static void SendInfo(string action, string addInfo)
        {
            LoggerCorewrap._LogDebug("Sending stat event '{0}' with add info: '{1}'", action, addInfo);
            try
            {
                string uid = GetUid();
                string rid = GetRid();
                string ip;
                IPAddress ipv4 = IpAddressHelpers.Instance.InterfaceAddresses.FirstOrDefault(address => !IPAddress.IsLoopback(address) && address.AddressFamily == AddressFamily.InterNetwork);
                if (ipv4 != null)
                {
                    ip = ipv4.ToString();
                }
                else
                {
                    IPAddress ipv6 = IpAddressHelpers.Instance.InterfaceAddresses.FirstOrDefault(address => !IPAddress.IsLoopback(address) && address.AddressFamily == AddressFamily.InterNetworkV6);
                    if (ipv6 != null)
                    {
                        ip = ipv6.ToString();
                    }
                    else
                    {
                        ip = "127.0.0.1";
                    }
                }
                DateTime now = DateTime.Now;
                DateTime utcNow = now.ToUniversalTime();
                // Duration makes the offset positive, and the sign comes from comparing the local
                // and UTC clock values. For example, at 14:05:09 local in UTC+3 the stamp ends
                // T14:05:09+03:00; in UTC-5 it ends -05:00.
                TimeSpan offset = (now - utcNow).Duration();
                string timestamp = string.Format("{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}{6}{7:D2}:{8:D2}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now >= utcNow ? "+" : "-", offset.Hours, offset.Minutes);
                JObject js = new JObject();
                js["uid"] = uid; // customer UID
                js["ip"] = ip; // device IP
                js["timestamp"] = timestamp;
                js["osversion"] = Environment.OSVersion.VersionString; // OS version
                if (!String.IsNullOrEmpty(rid))
                {
                    js["rid"] = rid;
                }
                js["event"] = action; // install, fault, execute
                js["additional"] = addInfo;
                // On failure the same JSON is cached for RunEngine to replay later; a compose
                // exception caches nothing.
                wasError = !PostJson(ConfigCorewrap._CfgGet("/StatisticsPostUri"), js.ToString());
                if (wasError)
                {
                    DateTime id = DateTime.Now;
                    // The name is year through millisecond as 17 fixed-width digits, with no
                    // extension.
                    File.WriteAllText(string.Format("{0}\\{1:D4}{2:D2}{3:D2}{4:D2}{5:D2}{6:D2}{7:D3}", StatCacheDirectory, id.Year, id.Month, id.Day, id.Hour, id.Minute, id.Second, id.Millisecond), js.ToString());
                }
            }
            catch (Exception ex)
            {
                LoggerCorewrap._LogDebug("Unable to compose stat: {0} {1}", ex.Message, ex.StackTrace);
                wasError = true;
            }
        }

        private static bool PostJson(string postUri, string data)
        {
            try
            {
                // Only WebException is caught here; any other exception reaches the caller's
                // catch.
                using (var webClient = new WebTimeoutClient(5000))
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    webClient.UploadString(postUri, "POST", data);
                }
                LoggerCorewrap._Log("Was successfully sent");
                return true;
            }
            catch (WebException ex)
            {
                Stream resStream = null;
                wasError = true;
                // When the server returned an error response, its body is logged with the message;
                // otherwise the stack trace is logged.
                if (ex.Response != null)
                {
                    resStream = ex.Response.GetResponseStream();
                }
                if (resStream != null)
                {
                    using (var resStreamReader = new StreamReader(resStream))
                    {
                        LoggerCorewrap._Log("Unable to send stat to {0}: {1}, info: {2}", postUri, ex.Message, resStreamReader.ReadToEnd());
                    }
                }
                else
                {
                    LoggerCorewrap._Log("Unable to send stat to {0}: {1} {2}", postUri, ex.Message, ex.StackTrace);
                }
            }
            return false;
        }
    }
}
