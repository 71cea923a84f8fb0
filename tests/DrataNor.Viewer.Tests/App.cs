/*
 * Sets up one shared environment for the tests: a temporary root that holds a HOME folder, an
 * external-storage folder and the replacement server's data. It points environment variables at
 * these folders, starts the replacement signage server on a free loopback port, and creates and
 * resumes one MainActivity. Tests then drive the app over HTTP, write server data with ServerFile
 * and Screen, and poll with WaitFor. Parallel test runs are turned off because every test shares
 * this one app, its folders and its server.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Android.Webkit;
using Android.Widget;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrataNor.Viewer.Tests
{
    // One app for the whole run, started as example/ starts it, against the replacement server on another loopback port.
    public static class App
    {
        /// <summary>
        /// A fresh folder per run, so a run starts with no cached files or saved campaigns; every
        /// other path below sits under it.
        /// </summary>
        public static readonly string Root = Directory.CreateTempSubdirectory("dratanor-").FullName;
        public static readonly string ServerData = Path.Combine(Root, "server");
        /// <summary>
        /// Where the tests expect the app's cached downloads, under the HOME folder that the static
        /// constructor sets.
        /// </summary>
        public static readonly string Cache = Path.Combine(Root, "home", "Documents", "temp");
        /// <summary>
        /// EXTERNAL_STORAGE is set below to Root/external, so the tests look for downloaded media
        /// here and for saved campaigns, one JSON file per id, in Ads.
        /// </summary>
        public static readonly string Media = Path.Combine(Root, "external", "temp");
        public static readonly string Ads = Path.Combine(Media, "ads");
        /// <summary>
        /// Points at the app's own web server, not at the replacement server.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8000") };
        public static readonly MainActivity Activity;

        /// <summary>
        /// Runs once, before any test uses App. The variables, the server data and the server are
        /// all in place before Start, so the activity sees the temp folders and finds android.html
        /// on the server from its first moment; the API and admin addresses share the one server.
        /// </summary>
        static App()
        {
            string server = $"http://127.0.0.1:{FreePort()}/";
            System.Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
            System.Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", Path.Combine(Root, "external"));
            System.Environment.SetEnvironmentVariable("SIGNAGE_API_URL", server);
            System.Environment.SetEnvironmentVariable("SIGNAGE_ADMIN_URL", server);
            Directory.CreateDirectory(Path.Combine(ServerData, "screens"));
            Directory.CreateDirectory(Path.Combine(ServerData, "files"));
            ServerFile("android.html", "<html><head><title>Player</title></head><body></body></html>");
            SignageServer.Server.Start(new Uri(server).Port, ServerData);
            Activity = Start();
        }

        static MainActivity Start()
        {
            // The Personal folder is made before the activity exists, as a device would already
            // have it.
            Directory.CreateDirectory(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.DoNotVerify));
            var activity = new MainActivity();
            activity.PerformCreate(null);
            activity.PerformResume();
            return activity;
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused loopback port, which is read and then released
            // for the caller to use.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static WebView Web => Activity.FindViewById<WebView>(Resource.Id.webView1);
        public static VideoView Video => Activity.FindViewById<VideoView>(Resource.Id.videoView);

        public static void ServerFile(string name, string text) =>
            File.WriteAllText(Path.Combine(ServerData, "files", name), text);

        public static void Screen(string code, params object[] campaigns) =>
            File.WriteAllText(Path.Combine(ServerData, "screens", code + ".json"), JsonConvert.SerializeObject(campaigns));

        // A campaign showing one image, on from a week ago to a week ahead, all day, every day, unless told otherwise.
        public static JObject Campaign(string id, string image, DateTime? end = null, string from = "00:00", string to = "23:59", DayOfWeek? off = null)
        {
            var schedule = JObject.FromObject(new { Start = DateTime.Today.AddDays(-7), End = end ?? DateTime.Today.AddDays(7), StartTime = from, EndTime = to });
            // Adds one flag per day, keyed by the first three letters of its English name: with
            // off = DayOfWeek.Tuesday, "Tue" is false and the other six are true, and with off
            // null all seven are true.
            foreach (var day in Enum.GetValues<DayOfWeek>())
                schedule[day.ToString().Substring(0, 3)] = day != off;
            // The single field's Type is FieldType.Image, one of the kinds the replacement server
            // treats as naming a file to hand out.
            return JObject.FromObject(new { Id = id, Fields = new[] { new { Type = FieldType.Image, Value = image } }, Schedules = new[] { schedule } });
        }

        public static string Get(string path) => Http.GetStringAsync(path).Result;

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times, 100 ms apart, about ten seconds in all, then asserts once
            // more, so a condition that turns true on the last check still passes.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }
    }
}
