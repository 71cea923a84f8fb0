/*
 * Checks that a page titled "#video|<path>" hides the WebView and plays the named cached video,
 * and that any other title stops the video and shows the page again.
 */
using System.IO;
using Android.Views;
using Xunit;

namespace DrataNor.Viewer.Tests
{
    public class VideoTests
    {
        [Fact]
        public void VideoTitlePlaysTheCachedVideoInFrontAndAnyOtherTitleBringsThePageBack()
        {
            File.WriteAllText(Path.Combine(App.Cache, "promo.mp4"), "mp4");
            Directory.CreateDirectory(Path.Combine(App.Cache, "html"));
            // The WebView takes this <title> as its Title, so loading video.html from the html
            // folder is what triggers the switch.
            File.WriteAllText(Path.Combine(App.Cache, "html", "video.html"), "<title>#video|./?filename=promo.mp4</title>");

            App.Web.LoadUrl("http://127.0.0.1:8000/video.html");
            App.WaitFor(() => App.Video.IsPlaying && App.Video.Visibility == ViewStates.Visible && App.Web.Visibility == ViewStates.Gone);

            App.Web.LoadUrl("http://127.0.0.1:8000/");
            App.WaitFor(() => !App.Video.IsPlaying && App.Video.Visibility == ViewStates.Gone && App.Web.Visibility == ViewStates.Visible);
        }
    }
}
