// Stand-in static-file server (outside the project). It serves the files of one folder: as the
// update server, version_x64.json / version_x86.json ({"version","filename","md5"}) and the package
// file they name; as a recording device's export download (ExportStreamUrlTemplate), a clip.
// GET or HEAD /a/b answers FOLDER/a/b (the query is ignored), 404 when there is no such file.
// A program and a library (reference stubs/FileServer/FileServer.csproj):
//   var files = new FileServer.Server("http://127.0.0.42:8042/", folder).Start();
//   files.Requests: the paths asked for, in order.
// Program: mono FileServer.exe http://127.0.0.42:8042/ FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace FileServer
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        public List<string> Requests { get; } = new List<string>();

        public Server(string prefix, string folder)
        {
            _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            _folder = Path.GetFullPath(folder);
        }

        public Server Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "FileServer" }.Start();
            return this;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Accept()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            lock (Requests)
                Requests.Add(path);
            var file = Path.GetFullPath(Path.Combine(_folder, path.TrimStart('/')));
            var response = context.Response;
            try
            {
                if (!file.StartsWith(_folder + Path.DirectorySeparatorChar) || !File.Exists(file))
                    response.StatusCode = 404;
                else
                {
                    var bytes = File.ReadAllBytes(file);
                    response.ContentType = file.EndsWith(".json") ? "application/json" : "application/octet-stream";
                    response.ContentLength64 = bytes.Length;
                    if (context.Request.HttpMethod != "HEAD")
                        response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                response.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2 || !args[0].StartsWith("http://"))
            {
                Console.Error.WriteLine("usage: FileServer.exe http://ADDRESS:PORT/ FOLDER");
                return 2;
            }
            var server = new Server(args[0], args[1]).Start();
            Console.WriteLine($"Serving {args[1]} on {args[0]}; Enter stops");
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            server.Dispose();
            return 0;
        }
    }
}
