// Stand-in for Android's application framework (Mono.Android and the support libraries): the host, not rebuilt.
// It starts an activity when the host calls PerformCreate/PerformResume, builds its views from the app's layout,
// and answers for this machine's network in place of the device's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
    }

    public class Activity : Context
    {
        readonly Dictionary<int, View> views = new Dictionary<int, View>();

        public Window Window { get; } = new Window();

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        // The host's entry: Android creates and resumes the activity through these.
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        public void PerformResume() => OnResume();

        // Reads the layout (copied beside the build output) that the app's Resource.Layout constant names,
        // and makes a view for each element with an android:id, keyed by the app's Resource.Id constant.
        public void SetContentView(int layoutResID)
        {
            var assembly = GetType().Assembly;
            var resource = assembly.GetType(assembly.GetCustomAttribute<ResourceDesignerAttribute>().FullName);
            string layout = resource.GetNestedType("Layout").GetFields().First(f => (int)f.GetValue(null) == layoutResID).Name;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            foreach (var element in XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "layout", layout + ".xml")).Descendants())
            {
                string id = (string)element.Attribute(android + "id");
                if (id == null || !id.StartsWith("@+id/"))
                    continue;
                var type = typeof(View).Assembly.GetTypes().First(t => t.Name == element.Name.LocalName && typeof(View).IsAssignableFrom(t));
                views[(int)resource.GetNestedType("Id").GetField(id.Substring(5)).GetValue(null)] = (View)Activator.CreateInstance(type);
            }
        }

        public T FindViewById<T>(int id) where T : View => views.TryGetValue(id, out var view) ? (T)view : null;

        public void RunOnUiThread(Action action) => action();

        public void StartActivityForResult(Intent intent, int requestCode)
        {
        }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        public static bool ShouldShowRequestPermissionRationale(Android.App.Activity activity, string permission) => false;

        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
        }
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.App.Activity
    {
    }
}

// Namespaces the app names in a using and takes no type from: a namespace lives in a referenced assembly only through a type.
namespace Android.Support.V7.View { class Namespace { } }
namespace Android.Support.V7.Widget { class Namespace { } }
namespace Android.Util { class Namespace { } }

namespace Android.OS
{
    public class Bundle
    {
    }

    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory =>
            new Java.IO.File(System.Environment.GetEnvironmentVariable("EXTERNAL_STORAGE") ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile));
    }
}

namespace Android.Content
{
    public enum FileCreationMode
    {
        Private
    }

    public class Context : Java.Lang.Object
    {
        public const string WifiService = "wifi";
        public const string ConnectivityService = "connectivity";

        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case WifiService:
                    return new WifiManager();
                case ConnectivityService:
                    return new ConnectivityManager();
                default:
                    return null;
            }
        }

        // A folder under the app's files folder, as Android makes it.
        public Java.IO.File GetDir(string name, FileCreationMode mode)
        {
            var dir = Directory.CreateDirectory(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "app_" + name));
            return new Java.IO.File(dir.FullName);
        }

        // No broadcasts are sent here: the device's network changes are not rebuilt.
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => null;
    }

    public class Intent
    {
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";

        public Intent(string action)
        {
        }

        public static Intent CreateChooser(Intent target, string title) => target;

        public Intent AddCategory(string category) => this;

        public Intent SetAction(string action) => this;

        public Intent SetType(string type) => this;
    }

    public class IntentFilter
    {
        public IntentFilter(string action)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute
    {
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.Net
{
    public class ConnectivityManager : Java.Lang.Object
    {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";

        // This machine's first interface that is up, in place of the device's network.
        internal static NetworkInterface ActiveInterface() => NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        public NetworkInfo ActiveNetworkInfo => ActiveInterface() == null ? null : new NetworkInfo();
    }

    public class NetworkInfo
    {
        public bool IsConnected => true;
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager : Java.Lang.Object
    {
        public WifiInfo ConnectionInfo => ConnectivityManager.ActiveInterface() is NetworkInterface n ? new WifiInfo { SSID = n.Name } : null;

        public bool Reconnect()
        {
            Console.WriteLine("Wi-Fi: reconnect");
            return true;
        }
    }

    public class WifiInfo
    {
        public string SSID { get; set; }
    }
}

namespace Android.Graphics
{
    public class Paint
    {
    }
}

namespace Android.Media
{
    public class MediaPlayer
    {
    }
}
