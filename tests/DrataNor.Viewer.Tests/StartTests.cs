/*
 * Checks start-up: the app serves the android.html it fetched from the admin server and cached,
 * and the WebView shows it with the title Player.
 */
using System.IO;
using Xunit;

namespace DrataNor.Viewer.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartedAppShowsThePlayerPageItDownloadedFromTheAdminServer()
        {
            Assert.Equal(File.ReadAllText(Path.Combine(App.ServerData, "files", "android.html")), App.Get("/"));
            Assert.True(File.Exists(Path.Combine(App.Cache, "android.html")));
            Assert.Equal("Player", App.Web.Title);

            var console = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            // A second server on the app's prefix cannot bind, and the test expects the app to
            // print the HttpListenerException rather than throw it.
            new WebServer(request => null, "http://127.0.0.1:8000/");
            System.Console.SetOut(console);
            Assert.Contains("HttpListenerException", output.ToString());
        }
    }
}
