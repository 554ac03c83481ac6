// Stand-in for the statistics server (outside the project): listens on the prefix given on the
// command line (e.g. http://127.0.0.1:8090/), accepts each POSTed JSON report, answers 200 and
// prints the report as one line; with a second argument it also appends that line to this file.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StatsReceiver
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: StatsReceiver.exe <prefix, e.g. http://127.0.0.1:8090/> [store file]");
                return;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0].EndsWith("/") ? args[0] : args[0] + "/");
            listener.Start();
            Console.WriteLine("Listening on {0}", args[0]);
            while (true)
            {
                var context = listener.GetContext();
                var response = context.Response;
                try
                {
                    if (context.Request.HttpMethod != "POST")
                    {
                        response.StatusCode = 405;
                        continue;
                    }
                    string body;
                    using (var input = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = input.ReadToEnd();
                    }
                    // Dates stay as sent (with their UTC offset), not re-read as local times.
                    var reader = new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None };
                    string line = JObject.Load(reader).ToString(Formatting.None);
                    if (args.Length > 1)
                    {
                        File.AppendAllText(args[1], line + "\n");
                    }
                    Console.WriteLine(line);
                    response.StatusCode = 200;
                }
                catch (JsonException ex)
                {
                    Console.Error.WriteLine("Rejected: {0}", ex.Message);
                    response.StatusCode = 400;
                }
                finally
                {
                    response.Close();
                }
            }
        }
    }
}
