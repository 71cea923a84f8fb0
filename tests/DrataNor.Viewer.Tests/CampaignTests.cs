/*
 * Tests how the app syncs campaigns from the replacement server. Setting a licence through the
 * app's web server starts a sync that saves each campaign as Ads/<id>.json and downloads its media
 * into Media. /api/updateads and OnlineServices.CleanUp sync again, and /api/campaigns lists what
 * is on now. Each test uses its own screen code and waits for the media download before asserting,
 * because the sync runs in the background.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DrataNor.Viewer.Tests
{
    public class CampaignTests
    {
        static string Saved(string id) => Path.Combine(App.Ads, id + ".json");

        [Fact]
        public void LicenceMakesTheTimerSyncAndUpdateAdsDeletesWhatTheServerDropped()
        {
            const string kept = "11111111-0000-0000-0000-000000000001", dropped = "11111111-0000-0000-0000-000000000002";
            App.ServerFile("lobby.png", "png");
            App.Screen("lobby", App.Campaign(kept, "lobby.png"), App.Campaign(dropped, "lobby.png"));
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Setting the licence starts a sync; the image appearing in Media shows the sync is
            // done, so both campaign files should be saved by then.
            App.Get("/?license=lobby");
            App.WaitFor(() => File.Exists(Path.Combine(App.Media, "lobby.png")));
            Assert.True(File.Exists(Saved(kept)) && File.Exists(Saved(dropped)));

            // The screen now lists only kept, so updateads must sync again and delete the saved
            // file of the campaign that the server no longer has.
            App.Screen("lobby", App.Campaign(kept, "lobby.png"));
            Assert.Equal("{\"Value\":true}", App.Get("/api/updateads"));
            Assert.True(File.Exists(Saved(kept)));
            Assert.False(File.Exists(Saved(dropped)));

            // Clearing the licence should stop the timer, so a saved file deleted now must not
            // come back within a second.
            App.Get("/?license=");
            File.Delete(Saved(kept));
            Thread.Sleep(1000);
            Assert.False(File.Exists(Saved(kept)));
        }

        [Fact]
        public void CampaignsListsThoseOnNowWithAllTheirMediaInTheServersOrder()
        {
            // These ids sort in the reverse of the order the server lists them, so the final
            // assertion shows that the server's order is kept rather than an order by id.
            const string first = "ffffffff-0000-0000-0000-000000000001", second = "00000000-0000-0000-0000-000000000002";
            var now = DateTime.Now;
            if (Directory.Exists(App.Ads))
                Directory.Delete(App.Ads, true);
            // With no saved campaigns the list must be empty before this screen is synced.
            Assert.Equal("[]", App.Get("/api/campaigns"));

            App.ServerFile("hall.png", "png");
            // Of these six, only first and second are on now: the others ended yesterday, run one
            // to two hours ahead, are off today, or name a file the server does not have.
            App.Screen("hall",
                App.Campaign(first, "hall.png"),
                App.Campaign("22222222-0000-0000-0000-000000000001", "hall.png", end: DateTime.Today.AddDays(-1)),
                App.Campaign("22222222-0000-0000-0000-000000000002", "hall.png", from: now.AddHours(1).ToString("HH:mm"), to: now.AddHours(2).ToString("HH:mm")),
                App.Campaign("22222222-0000-0000-0000-000000000003", "hall.png", off: now.DayOfWeek),
                App.Campaign("22222222-0000-0000-0000-000000000004", "missing.png"),
                App.Campaign(second, "hall.png"));

            App.Get("/?license=hall");
            App.WaitFor(() => File.Exists(Path.Combine(App.Media, "hall.png")));

            // All six campaigns are saved whether they are on now or not; the filtering shows only
            // in the listing.
            Assert.Equal(6, Directory.GetFiles(App.Ads).Length);
            Assert.Equal(new[] { first, second }, JArray.Parse(App.Get("/api/campaigns")).Select(c => (string)c["Id"]));
        }

        [Fact]
        public void CleanUpSyncsAgainAndCheckForInternetConnectionAsksTheApi()
        {
            const string id = "33333333-0000-0000-0000-000000000001";
            App.ServerFile("desk.png", "png");
            App.Screen("desk", App.Campaign(id, "desk.png"));
            App.Get("/?license=desk");
            App.WaitFor(() => File.Exists(Path.Combine(App.Media, "desk.png")));
            File.WriteAllText(Path.Combine(App.Ads, "stray.json"), "{}");
            File.Delete(Path.Combine(App.Media, "desk.png"));

            // CleanUp should delete the stray file and fetch the deleted image again.
            OnlineServices.CleanUp();

            Assert.Equal(new[] { id + ".json" }, Directory.GetFiles(App.Ads).Select(Path.GetFileName));
            Assert.True(File.Exists(Path.Combine(App.Media, "desk.png")));
            // With the whole Ads folder gone, CleanUp must save the campaign again.
            Directory.Delete(App.Ads, true);
            OnlineServices.CleanUp();
            Assert.True(File.Exists(Saved(id)));

            Assert.True(OnlineServices.CheckForInternetConnection());
            string api = OnlineServices.ApiHost;
            // Nothing listens on a free port, so the check must fail; the finally block restores
            // the host for the tests that follow.
            OnlineServices.ApiHost = $"http://127.0.0.1:{App.FreePort()}/";
            try
            {
                Assert.False(OnlineServices.CheckForInternetConnection());
            }
            finally
            {
                OnlineServices.ApiHost = api;
            }
        }
    }
}
