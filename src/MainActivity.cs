using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Android;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.View;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Newtonsoft.Json;
using Plugin.Battery;
using Plugin.Battery.Abstractions;

namespace DrataNor.Viewer
{
    /// <summary>
    /// Passed as the timer's state object, so each tick can reach the timer and a tick counter. In
    /// this file the counter is only incremented and reset.
    /// </summary>
    public class TimerState
    {
        public Timer Tmr;
        public int Counter = 0;
    }

    [Activity(Label = "DrataNor Viewer", MainLauncher = true, Theme = "@style/AppTheme.NoActionBar")]
    public class MainActivity : AppCompatActivity
    {
        private WebServer WS;
        /// <summary>
        /// Guards Notify against re-entry: it is cleared when a tick starts its work and set again
        /// at the end. A tick that fires while a slow one is still running, for example during a
        /// blocking campaign fetch, does nothing.
        /// </summary>
        private bool executed = true;
        private string color = "";
        private bool videoExecute = false;
        /// <summary>
        /// The last page title acted on, so the same video title does not restart playback on every
        /// tick.
        /// </summary>
        private string videoUrl = "";

        /// <summary>
        /// Time the next periodic Wi-Fi reconnect is due. It starts at launch time, so the first
        /// tick triggers one.
        /// </summary>
        private DateTime wlanCheck = DateTime.Now;
        /// <summary>
        /// Earliest time for the next offline check; it is pushed 30 seconds ahead each time the
        /// device is found offline.
        /// </summary>
        private DateTime networkCheck = DateTime.Now;
        /// <summary>
        /// Time the next campaign and file sync is due. SetLicense resets it to now, so a new
        /// licence syncs on the next tick.
        /// </summary>
        public static DateTime checkFiles = DateTime.Now;
        public static string ssid = "";
        /// <summary>
        /// The app's personal folder, set in OnCreate; its temp subfolder holds the files that
        /// WebAPP serves.
        /// </summary>
        public static string docs = "";
        DateTime? turnOnNetwork = new DateTime?();


        WifiManager wifi;
        Android.Webkit.WebView myWeb;
        Android.Widget.VideoView video;
        WebSettings myWebSetting;
        public static BatteryModel Battery;
        public static DataModel SensorData = new DataModel();
        MediaPlayer mediaPlayer;

        /// <summary>
        /// Timer callback, run on a thread-pool thread every 300 ms. UI work is handed to
        /// RunOnUiThread, while the sync and network checks run on the timer thread and block it.
        /// </summary>
        protected void Notify(object State)
        {
            TimerState TS = (TimerState)State;
            TS.Counter++;
            try
            {
                if (executed == true)
                {
                    myWeb.Enabled = true;
                    executed = false;
                    RunOnUiThread(() =>
                    {
                        // The page signals a video through its title. For example, the title
                        // "#video|./?filename=clip.mp4" plays docs/temp/clip.mp4. A title without
                        // "#video" switches back to the web view.
                        if (myWeb.Title?.IndexOf("#video") >= 0)
                        {
                            // Only a changed title starts playback. If the file is missing,
                            // videoUrl is still updated, so that title is not tried again until it
                            // changes.
                            if (myWeb.Title != videoUrl)
                            {
                                videoUrl = myWeb.Title;
                                string file = docs + "/temp/" + videoUrl.Replace("#video|./?filename=", "");
                                if (File.Exists(file))
                                {
                                    video.SetVideoPath(file);
                                    myWeb.Visibility = ViewStates.Gone;
                                    video.Visibility = ViewStates.Visible;
                                    video.RequestFocus();
                                    video.SeekTo(0);
                                    video.BringToFront();
                                    video.Start();
                                }
                            }
                        }
                        else
                        {
                            // Runs on every tick whose title lacks the marker, so the web view is
                            // made visible again each time.
                            video.StopPlayback();
                            videoUrl = myWeb.Title;
                            video.Visibility = ViewStates.Gone;
                            myWeb.Visibility = ViewStates.Visible;
                        }
                    });

                    // Every 10 minutes Wi-Fi is reconnected, whether or not the connection is
                    // working.
                    if (DateTime.Now > wlanCheck)
                    {
                        wlanCheck = DateTime.Now.AddMinutes(10);
                        RestartWifi(false);

                        TS.Counter = 0;
                    }
                    if (DateTime.Now > checkFiles)
                    {
                        // Without a licence checkFiles is not advanced, so this check repeats on
                        // every tick until SetLicense provides one.
                        if (OnlineServices.LicenceCode != "")
                        {
                            checkFiles = DateTime.Now.AddMinutes(5);
                            // Both calls block the timer thread; meanwhile the executed flag makes
                            // later ticks skip their work.
                            OnlineServices.GetCampaigns();
                            OnlineServices.GetFiles();
                        }
                    }

                    if (turnOnNetwork != null)
                    {
                        if (DateTime.Now > turnOnNetwork)
                        {
                            RestartWifi(true);
                        }
                    }

                    // When offline, a reconnect is tried at most once every 30 seconds. While
                    // online nothing advances networkCheck, so the online test runs on every tick.
                    if( DateTime.Now > networkCheck)
                    {
                        if( IsOnline() == false )
                        {
                            networkCheck = DateTime.Now.AddSeconds(30);
                            RestartWifi(false);
                        }
                    }
                    executed = true;
                }
            }
            catch (Exception ex)
            {
                // Resetting the guard here keeps one failed tick from disabling all later ones.
                executed = true;
            }
        }

        /// <summary>
        /// Records the current SSID in the static ssid field, then asks WifiManager to reconnect to
        /// the active network.
        /// </summary>
        private void RestartWifi(bool turnOn = false)
        {
            if (wifi.ConnectionInfo != null)
            {
                ssid = wifi.ConnectionInfo.SSID;
            }

            wifi.Reconnect();
        }

        /// <summary>
        /// Order matters here: the views must exist before the timer starts, because Notify uses
        /// myWeb and video, and the server must be running before LoadUrl requests the page from
        /// it.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            wifi = (WifiManager)Android.App.Application.Context.GetSystemService(Context.WifiService);
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_main);

            myWeb = FindViewById<Android.Webkit.WebView>(Resource.Id.webView1);
            video = FindViewById<VideoView>(Resource.Id.videoView);
            video.Visibility = ViewStates.Gone;


            myWebSetting = myWeb.Settings;
            myWebSetting.JavaScriptEnabled = true;
            myWebSetting.AllowFileAccessFromFileURLs = true;
            myWebSetting.AllowUniversalAccessFromFileURLs = true;
            myWebSetting.AllowContentAccess = true;
            myWebSetting.DatabaseEnabled = true;
            myWebSetting.DatabasePath = Android.App.Application.Context.GetDir("database", FileCreationMode.Private).Path;
            myWebSetting.DomStorageEnabled = true;
            myWebSetting.SetPluginState(WebSettings.PluginState.On);
            myWebSetting.SetRenderPriority(WebSettings.RenderPriority.High);
            myWebSetting.SetSupportZoom(false);
            myWeb.SetLayerType(Android.Views.LayerType.Hardware, null);

            myWebSetting.AllowFileAccess = true;
            // Exposes WebAppInterface to the page's scripts as the global object "Android".
            myWeb.AddJavascriptInterface(new WebAppInterface(this), "Android");
            myWeb.SetWebViewClient(new nextWebClient());
            myWeb.SetWebChromeClient(new ChromeClient(this));
            myWeb.Enabled = true;

            RestartWifi(true);

            Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);
            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            Window.AddFlags(WindowManagerFlags.Fullscreen);
            // Immersive sticky mode hides the status and navigation bars; a swipe shows them only
            // briefly.
            Window.DecorView.SystemUiVisibility = (StatusBarVisibility)(SystemUiFlags.LowProfile | SystemUiFlags.HideNavigation | SystemUiFlags.Fullscreen | SystemUiFlags.Immersive | SystemUiFlags.ImmersiveSticky);



            TimerState TS = new TimerState();
            // First tick after 300 ms, then one every 300 ms. Notify's guard drops ticks that
            // arrive while an earlier one is still busy.
            TS.Tmr = new Timer(Notify, TS, 300, 300);

            // Every request to the loopback address on port 8000 is answered with the bytes WebAPP
            // returns.
            WS = new WebServer(WebAPP, "http://127.0.0.1:8000/");
            WS.Run();
            docs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            // Both media folders are created on first run. If creation throws, write-storage
            // permission is requested, unless Android says a rationale should be shown first; in
            // that case nothing is requested.
            if (!System.IO.Directory.Exists(docs + @"/temp"))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(docs + @"/temp");
                }
                catch (Exception ex)
                {
                    if (ActivityCompat.ShouldShowRequestPermissionRationale(
                        this, Manifest.Permission.WriteExternalStorage))
                    {
                        string[] permissions = { Manifest.Permission.WriteExternalStorage };
                    }
                    else
                    {
                        // Request permission. It will trigger the popup.
                        ActivityCompat.RequestPermissions(this, new string[]
                        { Manifest.Permission.WriteExternalStorage }, 1);
                    }
                }
            }
            if (!System.IO.Directory.Exists(docs + @"/temp/ads"))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(docs + @"/temp/ads");
                }
                catch (Exception ex)
                {
                    if (ActivityCompat.ShouldShowRequestPermissionRationale(
                        this, Manifest.Permission.WriteExternalStorage))
                    {
                        string[] permissions = { Manifest.Permission.WriteExternalStorage };
                    }
                    else
                    {
                        // Request permission. It will trigger the popup.
                        ActivityCompat.RequestPermissions(this, new string[]
                        { Manifest.Permission.WriteExternalStorage }, 1);
                    }
                }
            }



            // The start page comes from WebAPP's "/" case, which loads android.html from the cache
            // or downloads it.
            myWeb.LoadUrl("http://127.0.0.1:8000/");


            myWeb.AnimationStart += MyWeb_AnimationStart;
            // A connectivity change only pushes the offline check 30 seconds ahead; it does not
            // trigger a reconnect by itself.
            var _broadcastReceiver = new NetworkStatusBroadcastReceiver();
            _broadcastReceiver.ConnectionStatusChanged += _broadcastReceiver_ConnectionStatusChanged;

            Android.App.Application.Context.RegisterReceiver(_broadcastReceiver, new IntentFilter(ConnectivityManager.ConnectivityAction));
        }

        private void MyWeb_AnimationStart(object sender, global::Android.Views.Animations.Animation.AnimationStartEventArgs e)
        {
        }

        /// <summary>
        /// Checks the active network's connected flag; having no network at all counts as offline.
        /// </summary>
        public bool IsOnline()
        {
            ConnectivityManager cm = (ConnectivityManager)GetSystemService(ConnectivityService);
            return cm.ActiveNetworkInfo != null && cm.ActiveNetworkInfo.IsConnected;
        }

        private void _broadcastReceiver_ConnectionStatusChanged(object sender, EventArgs e)
        {
            if( IsOnline() == false)
            {
                networkCheck = DateTime.Now.AddSeconds(30);
            }
        }

        /// <summary>
        /// Re-enables the web view and reconnects Wi-Fi each time the activity returns to the
        /// foreground.
        /// </summary>
        protected override void OnResume()
        {

            base.OnResume();

            myWeb.Enabled = true;

            RestartWifi(true);
        }




        /// <summary>
        /// Routes a request in stages: exact path-and-query matches first, then query keys on the
        /// root path, then API paths, and finally a read from disk. For example, "/?files" lists
        /// the cache, "/api/campaigns" returns ListAds JSON, "/images/a.png" reads temp/a.png and
        /// "/app.js" reads temp/html/app.js. Exceptions, such as a missing file, propagate to the
        /// server.
        /// </summary>
        public static byte[] WebAPP(HttpListenerRequest request)
        {
            switch (request.Url.PathAndQuery)
            {
                case "/":
                    return FetchAndOpenFile("android.html");
                case "/data":
                    return GetData();
            }

            if (request.Url.AbsolutePath == "/")
            {
                // Only the first recognised key acts, in the order the keys appear, so
                // "/?files&delete=x" lists the files and deletes nothing.
                foreach (String key in request.QueryString.AllKeys)
                {
                    switch (key)
                    {
                        case "filename":
                            string filename = request.QueryString[key];
                            return FetchAndOpenFile(filename);
                        case "files":
                            return ListFiles();
                        case "delete":
                            String fileName = request.QueryString[key];
                            return DeleteFile(fileName);

                        case "license":
                            // Stores the code and forces a sync on the next timer tick.
                            return SetLicense(request.QueryString["license"]);
                    }
                }
            }
            else
            {
                // IF action
                switch (request.Url.AbsolutePath.ToLower())
                {
                    case "/api/campaigns":
                        return GetCampaigns();

                    case "/api/updateads":
                        return UpdateAds();

                }
            }

            if (request.Url.AbsolutePath.Contains("/images/"))
            {
                // The "/images" prefix is stripped, so "/images/a.png" maps to a.png directly
                // under the temp folder.
                return OpenFile(request.RawUrl.Replace("/images", ""));
            }
            else
                return OpenFile(@"html" + request.RawUrl);
        }

        private static byte[] Active()
        {
            OnlineServices.lastActive = DateTime.Now;
            return ToJson(new OkModel { Value = "OK" });

        }

        /// <summary>
        /// Stores the licence in the shared OnlineServices state and sets checkFiles to now, so
        /// Notify syncs on its next tick.
        /// </summary>
        private static byte[] SetLicense(string licence)
        {
            OnlineServices.LicenceCode = licence;
            checkFiles = DateTime.Now;
            return Encoding.UTF8.GetBytes("{\"ok\":\"everything is fine\"}");
        }

        /// <summary>
        /// Builds the sensor JSON from random values on each call: temperature 19.0 to 25.9,
        /// humidity 30 to 59, CO2 411 to 1232. Each sensor's Chart is the value's position within a
        /// fixed range, as a percentage from 0 to 100.
        /// </summary>
        private static byte[] GetData()
        {
            SensorData.Updated = DateTime.Now;

            List<SensorModel> sensors = new List<SensorModel>();

            var rand = new System.Random();
            var value = Convert.ToDecimal(rand.Next(190, 260)) / 10;
            decimal humidityNum = rand.Next(30, 60);
            decimal co2Num = rand.Next(411, 1233);


            sensors.Add(new SensorModel
            {
                Id = "temperature",
                Name = "Lämpötila",
                Type = "temperature",
                Value = value.ToString("n").Replace(".", ",") ?? "",
                Chart = Convert.ToInt16(value < 18 ? 0 : value > 28 ? 100 : (value - 18) * 10).ToString()
            });
            sensors.Add(new SensorModel
            {
                Id = "humidity",
                Name = "Ilmankosteus",
                Type = "humidity",
                Value = humidityNum + "",
                Chart = Convert.ToInt16((humidityNum < 30 ? 0 : humidityNum > 60 ? 100 : (humidityNum - 30) / 30 * 100)).ToString()
            });
            sensors.Add(new SensorModel
            {
                Id = "co2",
                Name = "CO2",
                Type = "co2",
                Value = co2Num + "",
                Chart = Convert.ToInt16((co2Num < 400 ? 0 : co2Num > 1600 ? 100 : (co2Num - 400) / 1200 * 100)).ToString()
            });

            SensorData.Sensors = sensors;

            string j = JsonConvert.SerializeObject(SensorData);
            return Encoding.UTF8.GetBytes(j);
        }

        /// <summary>
        /// Deletes one file from the temp folder. A name that resolves outside the folder and a
        /// file that does not exist both get the same not-found JSON.
        /// </summary>
        private static byte[] DeleteFile(string name)
        {
            var filepath = ResolveTempPath(name);
            if (filepath == null)
            {
                return Encoding.UTF8.GetBytes("{\"error\":\"file not found\"}");
            }
            var file = new System.IO.FileInfo(filepath);
            if (file.Exists == true)
            {
                file.Delete();
                return Encoding.UTF8.GetBytes("{\"info\":\"file deleted\"}");
            }
            else
            {
                return Encoding.UTF8.GetBytes("{\"error\":\"file not found\"}");

            }

        }

        /// <summary>
        /// Returns, as a JSON array, the names of the files directly in the temp folder; subfolders
        /// are not listed.
        /// </summary>
        private static byte[] ListFiles()
        {
            DirectoryInfo dir = new DirectoryInfo(MainActivity.docs + @"/temp/");
            List<string> files = new List<string>();
            foreach (FileInfo fileInfo in dir.GetFiles())
            {
                files.Add(fileInfo.Name);
            }
            var json = JsonConvert.SerializeObject(files);
            return Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// Reads a file under docs/temp and throws if it does not exist. The doubled separator
        /// between folder and name is accepted by Android paths.
        /// </summary>
        public static byte[] OpenFile(string filename)
        {
            string tempPath = MainActivity.docs + @"/temp/";
            return System.IO.File.ReadAllBytes(tempPath + @"/" + filename);
        }

        /// <summary>
        /// Turns a name into a full path inside the temp folder, or null if it would land
        /// elsewhere. The base gets a trailing separator so a sibling such as "temp2" cannot pass
        /// the prefix test. For example, "../x" resolves above temp and gives null, while
        /// "ads/a.json" resolves inside.
        /// </summary>
        private static string ResolveTempPath(string name)
        {
            string baseDir = Path.GetFullPath(MainActivity.docs + @"/temp/");
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(baseDir + name);
            return full.StartsWith(baseDir, StringComparison.Ordinal) ? full : null;
        }

        /// <summary>
        /// Serves a cached file, downloading it from the admin host first when it is missing or
        /// empty, then reads it back. In the request only, every "video" in the name becomes
        /// "videoandroid"; the file is stored under the unchanged name. Download errors propagate
        /// to the caller.
        /// </summary>
        public static byte[] FetchAndOpenFile(string filename)
        {
            var filepath = ResolveTempPath(filename);
            if (filepath == null)
            {
                throw new FileNotFoundException("file not found", filename);
            }
            var file = new System.IO.FileInfo(filepath);
            if (file.Exists == true && file.Length > 0)
            {
                return System.IO.File.ReadAllBytes(filepath);
            }
            else
            {
                using (var client = new System.Net.WebClient())
                {
                    client.DownloadFile($"{OnlineServices.AdminHost}api/filehandler/get/?filename=" + filename.Replace("video", "videoandroid"), filepath);
                }
                return System.IO.File.ReadAllBytes(filepath);
            }
        }

        /// <summary>
        /// Refreshes campaigns synchronously and always answers true, because
        /// OnlineServices.GetCampaigns swallows its own errors.
        /// </summary>
        public static byte[] UpdateAds()
        {
            OnlineServices.GetCampaigns();
            return ToJson(new ResponseModel<bool>(true));
        }
        /// <summary>
        /// Returns the campaigns that can play now, in order, read from disk without contacting the
        /// API.
        /// </summary>
        public static byte[] GetCampaigns()
        {
            return ToJson(OnlineServices.ListAds());
        }
        private static byte[] ToJson(object obj)
        {
            var results = JsonConvert.SerializeObject(obj);
            return Encoding.UTF8.GetBytes(results);
        }
    }

    [Activity(Label = "nextWebClient")]
    public class nextWebClient : WebViewClient
    {
        public bool shouldOverrideUrlLoading(WebView view, string url)
        {
            view.LoadUrl(url);
            return true;
        }
    }

    /// <summary>
    /// Handles the page's requests for choosing files and for device permissions on behalf of
    /// MainActivity.
    /// </summary>
    public class ChromeClient : WebChromeClient
    {
        private static int FILECHOOSER_RESULTCODE = 1;
        private static int VIDEOCHOOSER_RESULTCODE = 2;

        private IValueCallback mUploadMessage;
        private MainActivity mainActivity;

        public ChromeClient(MainActivity mainActivity)
        {
            this.mainActivity = mainActivity;
        }

        /// <summary>
        /// Exported under the Java name openFileChooser so the WebView can find it by name. It
        /// keeps the callback and opens a system picker limited to video files, tagged with result
        /// code 2.
        /// </summary>
        [Java.Interop.Export]
        public void openFileChooser(IValueCallback uploadMsg, Java.Lang.String acceptType, Java.Lang.String capture)
        {
            mUploadMessage = uploadMsg;

            Intent intent = new Intent(Intent.ActionGetContent);
            intent.AddCategory(Intent.CategoryOpenable);
            intent.SetAction(Intent.ActionGetContent);
            intent.SetType("video/*");

            mainActivity.StartActivityForResult(Intent.CreateChooser(intent, "Kuvaa"), VIDEOCHOOSER_RESULTCODE);
        }


        /// <summary>
        /// Grants every resource the page asks for, such as camera or microphone, without
        /// prompting.
        /// </summary>
        public override void OnPermissionRequest(PermissionRequest request)
        {
            base.OnPermissionRequest(request);
            request.Grant(request.GetResources());
        }
    }

    /// <summary>
    /// Turns Android broadcasts into a .NET event; MainActivity registers it for connectivity
    /// changes and listens through ConnectionStatusChanged.
    /// </summary>
    [BroadcastReceiver]
    public class NetworkStatusBroadcastReceiver : BroadcastReceiver
    {
        public event EventHandler ConnectionStatusChanged;

        public override void OnReceive(Context context, Intent intent)
        {
            // Raised for every broadcast received, without looking at the intent; subscribers
            // query connectivity themselves.
            ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
