// Replacement for the signage API and the admin file server (not to be had here). Each answer is computed from
// its data folder: screens/<code>.json holds a screen's campaigns, files/ the files the admin server hands out.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SignageServer
{
    public static class Server
    {
        // The campaign field types whose value names a file: Image, BackgroundImage and Video.
        static readonly int[] MediaFieldTypes = { 1, 2, 4 };

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
            Start(port, data);
            Console.WriteLine($"Signage server on http://127.0.0.1:{port}/ serving {Path.GetFullPath(data)}");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port, string dataFolder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    var ctx = listener.GetContext();
                    byte[] body = Answer(ctx.Request, dataFolder);
                    ctx.Response.StatusCode = body == null ? 404 : 200;
                    ctx.Response.OutputStream.Write(body ?? new byte[0]);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        // The answer's body, or null for 404.
        static byte[] Answer(HttpListenerRequest request, string data)
        {
            var path = request.Url.AbsolutePath;
            var screen = Regex.Match(path, "^/api/screen/([^/]+)/(campaigns|files)$");
            if (path == "/")
                return new byte[0];
            if (screen.Success)
            {
                var file = Path.Combine(data, "screens", screen.Groups[1].Value + ".json");
                if (!File.Exists(file))
                    return null;
                if (screen.Groups[2].Value == "campaigns")
                    return File.ReadAllBytes(file);
                var names = JArray.Parse(File.ReadAllText(file)).SelectMany(c => c["Fields"])
                    .Where(f => MediaFieldTypes.Contains((int)f["Type"]) && !string.IsNullOrEmpty((string)f["Value"]))
                    .Select(f => (string)f["Value"]).Distinct();
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(names.Select(n => new { Filename = n })));
            }
            if (path == "/api/filehandler/get/")
            {
                var file = Path.Combine(data, "files", request.QueryString["filename"] ?? "");
                return File.Exists(file) ? File.ReadAllBytes(file) : null;
            }
            return null;
        }
    }
}
