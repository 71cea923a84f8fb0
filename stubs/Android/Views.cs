// Stand-in for Android's views, WebView and VideoView (Mono.Android): the host's renderer is not rebuilt.
// The WebView fetches a page over HTTP and takes its <title> as Title (what the page's script sets on a device);
// the VideoView keeps its path and says when it plays. Neither draws anything.
using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Android.Graphics;
using Android.Views;
using Android.Views.Animations;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Gone = 8
    }

    public enum LayerType
    {
        Hardware
    }

    public enum WindowManagerFlags
    {
        KeepScreenOn,
        Fullscreen
    }

    /// <summary>
    /// In this stub these members are numbered 0 to 4, unlike Android's single-bit flags, so
    /// combining them with | does not keep each flag distinct.
    /// </summary>
    public enum SystemUiFlags
    {
        LowProfile,
        HideNavigation,
        Fullscreen,
        Immersive,
        ImmersiveSticky
    }

    public enum StatusBarVisibility
    {
    }

    public class View : Java.Lang.Object
    {
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; }
        public StatusBarVisibility SystemUiVisibility { get; set; }

        public bool RequestFocus() => true;

        public void BringToFront()
        {
        }

        public void SetLayerType(LayerType layerType, Paint paint)
        {
        }
    }

    public class Window
    {
        public View DecorView { get; } = new View();

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask)
        {
        }

        public void AddFlags(WindowManagerFlags flags)
        {
        }
    }
}

namespace Android.Views.Animations
{
    public class Animation
    {
        public class AnimationStartEventArgs : EventArgs
        {
        }
    }
}

namespace Android.Webkit
{
    public class WebView : View
    {
        static readonly HttpClient http = new HttpClient();

        public WebSettings Settings { get; } = new WebSettings();
        public string Title { get; private set; } = "";

#pragma warning disable 67 // raised by the device's layout animations, which nothing runs here
        public event EventHandler<Animation.AnimationStartEventArgs> AnimationStart;
#pragma warning restore 67

        /// <summary>
        /// This stub exposes nothing to page script, whereas Android makes the object callable from
        /// JavaScript under interfaceName.
        /// </summary>
        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName)
        {
        }

        /// <summary>
        /// The client is dropped in this stub, so none of its callbacks ever run, unlike Android.
        /// </summary>
        public void SetWebViewClient(WebViewClient client)
        {
        }

        public void SetWebChromeClient(WebChromeClient client)
        {
        }

        // A page without a <title>, or one that fails to load, is titled with its URL, as on a device.
        public void LoadUrl(string url)
        {
            try
            {
                var title = Regex.Match(http.GetStringAsync(url).Result, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                Title = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value) : url;
                Console.WriteLine($"WebView shows {url} titled \"{Title}\"");
            }
            catch (Exception ex)
            {
                Title = url;
                Console.WriteLine($"WebView could not load {url}: {ex.GetBaseException().Message}");
            }
        }
    }

    public class WebSettings
    {
        public enum PluginState
        {
            On
        }

        public enum RenderPriority
        {
            High
        }

        public bool JavaScriptEnabled { get; set; }
        public bool AllowFileAccess { get; set; }
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool AllowContentAccess { get; set; }
        public bool DatabaseEnabled { get; set; }
        public string DatabasePath { get; set; }
        public bool DomStorageEnabled { get; set; }

        public void SetPluginState(PluginState state)
        {
        }

        public void SetRenderPriority(RenderPriority priority)
        {
        }

        public void SetSupportZoom(bool support)
        {
        }
    }

    public class WebViewClient : Java.Lang.Object
    {
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnPermissionRequest(PermissionRequest request)
        {
        }
    }

    public class PermissionRequest
    {
        /// <summary>
        /// Always empty in this stub, whereas Android lists the resources the page requested.
        /// </summary>
        public string[] GetResources() => new string[0];

        public void Grant(string[] resources)
        {
        }
    }

    public interface IValueCallback
    {
    }
}

namespace Android.Widget
{
    public class VideoView : View
    {
        string path;

        public bool IsPlaying { get; private set; }

        public void SetVideoPath(string path) => this.path = path;

        public void SeekTo(int msec)
        {
        }

        public void Start()
        {
            IsPlaying = true;
            Console.WriteLine($"VideoView plays {path}");
        }

        public void StopPlayback() => IsPlaying = false;
    }
}
