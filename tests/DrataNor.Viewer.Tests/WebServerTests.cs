/*
 * Checks the app's own web server. Query parameters fetch, list and delete cached files, static
 * paths serve cached images and the html folder, and /data returns sensor readings. Fetch returns
 * each answer's media type and body as one tuple, so a test can compare both at once.
 */
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DrataNor.Viewer.Tests
{
    public class WebServerTests
    {
        static (string Type, string Body) Fetch(string path)
        {
            var response = App.Http.GetAsync(path).Result;
            return (response.Content.Headers.ContentType?.MediaType, response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void CacheServesWhatItDownloadsListsAndDeletesIt()
        {
            App.ServerFile("menu.css", "h1{}");
            Assert.Equal(("text/css", "h1{}"), Fetch("/?filename=menu.css"));
            Assert.Contains("menu.css", JArray.Parse(App.Get("/?files=1")).Values<string>());

            // The admin server holds the video under a name with "android" before the extension,
            // while the request and the cached copy use the plain name clip-video.mp4.
            App.ServerFile("clip-videoandroid.mp4", "android cut");
            Assert.Equal(("video/mp4", "android cut"), Fetch("/?filename=clip-video.mp4"));
            Assert.True(File.Exists(Path.Combine(App.Cache, "clip-video.mp4")));

            // The first delete removes the cached file; the second finds nothing and is answered
            // with an error body instead of failing.
            Assert.Equal("{\"info\":\"file deleted\"}", App.Get("/?delete=menu.css"));
            Assert.Equal("{\"error\":\"file not found\"}", App.Get("/?delete=menu.css"));

            // A name that climbs out of the cache folder is answered as not found, and the file
            // outside the cache is left in place.
            string outside = Path.Combine(App.Cache, "..", "outside.txt");
            File.WriteAllText(outside, "keep");
            Assert.Equal("{\"error\":\"file not found\"}", App.Get("/?delete=../outside.txt"));
            Assert.True(File.Exists(outside));
        }

        [Fact]
        public void StaticPathsServeCachedImagesAndTheHtmlFolder()
        {
            File.WriteAllText(Path.Combine(App.Cache, "logo.png"), "png");
            Directory.CreateDirectory(Path.Combine(App.Cache, "html"));
            File.WriteAllText(Path.Combine(App.Cache, "html", "site.js"), "run()");

            // /images/ maps to the cache folder and other paths map to its html subfolder; an
            // absent image gives 500, not 404.
            Assert.Equal(("image/png", "png"), Fetch("/images/logo.png"));
            Assert.Equal(("text/javascript", "run()"), Fetch("/site.js"));
            Assert.Equal(HttpStatusCode.InternalServerError, App.Http.GetAsync("/images/absent.png").Result.StatusCode);
        }

        [Fact]
        public void DataAnswersThreeSensorsWithChartsWithinZeroToHundred()
        {
            var response = App.Http.GetAsync("/data").Result;
            var sensors = JObject.Parse(response.Content.ReadAsStringAsync().Result)["Sensors"];

            // The sensor ids and their order are fixed, each chart value lies in 0 to 100, and the
            // CORS header names exactly the app's own origin.
            Assert.Equal(new[] { "temperature", "humidity", "co2" }, sensors.Select(s => (string)s["Id"]));
            Assert.All(sensors, s => Assert.InRange((int)s["Chart"], 0, 100));
            Assert.Equal(new[] { "http://127.0.0.1:8000" }, response.Headers.GetValues("Access-Control-Allow-Origin"));
        }
    }
}
