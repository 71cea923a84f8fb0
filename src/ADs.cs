/*
 * Keeps a local cache of signage campaigns and their media in step with a remote API, and decides
 * which cached campaigns can play right now. GetCampaigns fetches the campaign list for the
 * current LicenceCode, writes each campaign as a JSON file in the ads folder under appPath, and
 * prunes the others. GetFiles and DoGetFile download media that are absent from appPath or empty.
 * ListAds reads the JSON files back, keeps those whose schedules match the present moment and
 * whose media are all on disk, and sorts them by the position assigned during the fetch.
 * LicenceCode and appPath are static state shared by these calls, and CleanUp runs a wipe followed
 * by a refetch, in that order.
 */
using Android.OS;
using Android.Util;
using Java.IO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;

namespace DrataNor.Viewer
{
    /// <summary>
    /// All members are static, so every caller shares one licence code, one pair of hosts and one
    /// storage root.
    /// </summary>
    public class OnlineServices
    {
        /// <summary>
        /// Written by MainActivity's Active handler; nothing in this class reads it.
        /// </summary>
        public static DateTime lastActive;
        /// <summary>
        /// Identifies the screen in every API path. GetFiles does nothing while it is null or
        /// empty, but GetCampaigns sends its request with the value as it stands.
        /// </summary>
        public static string LicenceCode { get; set; }
        /// <summary>
        /// Base address for the campaign and file lists, taken from the SIGNAGE_API_URL environment
        /// variable when it is set. Callers append "api/" directly, so the value needs a trailing
        /// slash.
        /// </summary>
        public static string ApiHost = System.Environment.GetEnvironmentVariable("SIGNAGE_API_URL") ?? "https://api.signage.example/";
        /// <summary>
        /// Base address for media downloads, taken from SIGNAGE_ADMIN_URL when it is set.
        /// MainActivity.FetchAndOpenFile builds its download address from it as well.
        /// </summary>
        public static string AdminHost = System.Environment.GetEnvironmentVariable("SIGNAGE_ADMIN_URL") ?? "https://admin.signage.example/";



        /// <summary>
        /// Root for downloaded media and for the ads subfolder. It already ends in a slash, so
        /// appending "/ads" gives a doubled separator, which Android file paths accept.
        /// </summary>
        public static string appPath = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath + "/temp/";
        /// <summary>
        /// Asks the API for the screen's file list and downloads each named file that is absent
        /// from appPath or zero bytes long. Existing non-empty files are never fetched again, even
        /// if they have changed remotely. Both the request and the body read block the caller
        /// through .Result. Any failure, such as an unreachable host or malformed JSON, ends the
        /// whole pass silently.
        /// </summary>
        public static void GetFiles()
        {
            try
            {
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    string APIServerURL = ApiHost + "api/";

                    if (!string.IsNullOrEmpty(LicenceCode))
                    {
                        httpClient.BaseAddress = new Uri(APIServerURL);
                        // For the licence "ABC" this requests "screen/ABC/files", relative to
                        // ApiHost plus "api/".
                        var resp = httpClient.GetAsync("screen/" + LicenceCode + "/files").Result;
                        // A JSON null body gives a null list; enumerating it throws, and the catch
                        // below absorbs the exception.
                        var files = JsonConvert.DeserializeObject<List<FileTransferModel>>(resp.Content.ReadAsStringAsync().Result);

                        foreach (var file in files)
                        {
                            // Null entries and entries without a name are skipped.
                            if (file != null && file.Filename != null)
                            {
                                var path = appPath + file.Filename;
                                System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
                                if (fileInfo.Exists == false)
                                {
                                    DoGetFile(file.Filename);
                                }
                                else
                                {
                                    // A zero-length file is treated as missing and downloaded
                                    // again.
                                    if (fileInfo.Length == 0)
                                    {
                                        DoGetFile(file.Filename);
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Downloads one file from the admin host's file handler into appPath under the same name,
        /// replacing anything already there. The name is appended to the query string unencoded.
        /// Errors are swallowed, so the caller cannot tell success from failure.
        /// </summary>
        public static void DoGetFile(string filename)
        {
            try
            {
                string path = appPath + filename;
                using (var client = new WebClient())
                {
                    client.DownloadFile($"{AdminHost}api/filehandler/get/?filename=" + filename, path);
                }
            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// Fetches the campaign list, stamps each campaign with its 1-based position, saves it as
        /// &lt;Id&gt;.json, then prunes the ads folder. A non-success response leaves the folder
        /// untouched, so the last good set stays available to ListAds.
        /// </summary>
        public static void GetCampaigns()
        {
            try
            {
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    string APIServerURL = ApiHost + "api/";
                    httpClient.BaseAddress = new Uri(APIServerURL);

                    var response = httpClient.GetAsync("screen/" + LicenceCode + "/campaigns").Result;

                    if (response.IsSuccessStatusCode)
                    {
                        var adjson = JsonConvert.DeserializeObject<List<DiaModel>>(response.Content.ReadAsStringAsync().Result);
                        List<string> ads = new List<string>();

                        // Three campaigns arriving as A, B, C get Order 1, 2, 3, and ListAds later
                        // sorts on this value, so API order becomes play order. The counter
                        // increments before the try, so a campaign that fails to save still uses
                        // up its number and leaves a gap.
                        int templateOrder = 0;
                        foreach (var a in adjson)
                        {
                            templateOrder++;
                            try
                            {
                                a.Order = templateOrder;
                                // The file is saved before its name is recorded. A campaign whose
                                // save throws is therefore absent from ads, and its older file is
                                // deleted in the prune below.
                                a.SaveJson();

                                // Format "d" gives the hyphenated 36-character form. This matches
                                // the name SaveJson builds, because Guid's default formatting is
                                // the same form.
                                ads.Add(a.Id.ToString("d") + ".json");
                            }
                            catch (Exception ex)
                            {
                            }
                        }

                        var dir = new System.IO.DirectoryInfo(appPath + "/ads");
                        System.IO.FileInfo[] Files = dir.GetFiles("*.json");
                        foreach (System.IO.FileInfo file in Files)
                        {
                            // A file is deleted if it is older than 20 minutes or is not in the
                            // list just fetched. Every campaign saved in this pass was written
                            // moments ago, so the age test only affects files this pass did not
                            // touch.
                            if (file.LastWriteTime < (DateTime.Now.AddMinutes(-20)) || !ads.Contains(file.Name))
                            {
                                file.Delete();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }

        }

        /// <summary>
        /// Deletes every cached campaign JSON, then fetches campaigns and media again. Between the
        /// delete and a successful fetch ListAds finds nothing, and if the fetch fails the folder
        /// stays empty. Media files are never deleted here, only topped up.
        /// </summary>
        public static void CleanUp()
        {
            var dir = new System.IO.DirectoryInfo(appPath + "/ads");
            dir.Create();
            System.IO.FileInfo[] files = dir.GetFiles("*.json");
            foreach (System.IO.FileInfo file in files)
            {
                file.Delete();
            }

            GetCampaigns();
            GetFiles();

        }

        /// <summary>
        /// Builds the playlist from disk, not from the network, so it keeps working offline with
        /// whatever GetCampaigns last saved.
        /// </summary>
        public static List<DiaModel> ListAds()
        {
            var dir = new System.IO.DirectoryInfo(appPath + "/ads");
            dir.Create();
            System.IO.FileInfo[] files = dir.GetFiles("*.json");
            List<DiaModel> checkedFiles = new List<DiaModel>();

            foreach (System.IO.FileInfo file in files)
            {

                // A file that fails to parse throws out of this method; nothing here catches the
                // exception.
                var dia = DiaModel.GetDia(file.FullName);

                // IsActive reads the clock on every call, so the same files can give a different
                // list from one minute to the next.
                if (dia.IsActive == true)
                {
                    bool allExists = true;
                    // Media names are checked relative to appPath, the folder GetFiles downloads
                    // into. Empty names are ignored.
                    foreach (string s in dia.NeededFiles())
                    {
                        if (!string.IsNullOrEmpty(s))
                        {
                            if (!System.IO.File.Exists(appPath + "/" + s))
                            {
                                allExists = false;
                            }
                        }
                    }

                    // A campaign missing even one media file is left out until GetFiles has
                    // fetched that file.
                    if (allExists == true)
                    {
                        checkedFiles.Add(dia);
                    }

                }
            }

            // OrderBy is stable, so campaigns that share an Order keep the order in which the
            // directory listed them.
            var ordered = checkedFiles.OrderBy(a => a.Order).ToList();
            return ordered;
        }

        /// <summary>
        /// Reports reachability by opening a stream to ApiHost. Any exception, including a DNS
        /// failure or an HTTP error status, gives false. The stream is disposed without being read.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            try
            {
                using (var client = new System.Net.WebClient())
                using (client.OpenRead(ApiHost))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static void CheckCommands()
        {

        }
    }

    /// <summary>
    /// Shape of one entry in the screen's file list; only the name is used.
    /// </summary>
    public class FileTransferModel
    {
        public string Filename { get; set; }
    }
    /// <summary>
    /// One campaign, in the form received from the API and in the form cached on disk. Both use the
    /// same JSON shape, so its fields round-trip through SaveJson and GetDia.
    /// </summary>
    public class DiaModel
    {
        /// <summary>
        /// Reads a cached campaign file with a JsonSerializer on default settings.
        /// </summary>
        public static DiaModel GetDia(string fullName)
        {
            using (System.IO.StreamReader reader = System.IO.File.OpenText(fullName))
            {
                var serializer = new JsonSerializer();

                return (DiaModel)serializer.Deserialize(reader, typeof(DiaModel));
            }
        }

        /// <summary>
        /// Names the cache file, so two campaigns with the same Id overwrite each other's file.
        /// </summary>
        public Guid Id { get; set; }
        public string Data { get; set; }
        public int Duration { get; set; }

        public string BackgroundImage { get; set; }
        public string Template { get; set; }

        public List<AdTemplateFieldsModel> Fields { get; set; }
        public string AdTemplate { get; set; }
        public List<ScheduleModel> Schedules { get; set; }
        /// <summary>
        /// True when any schedule covers today's date, the current minute of the day and today's
        /// weekday. Times are compared by placing each on the fixed date 2000-01-01, so only hour
        /// and minute count. A window that crosses midnight, such as 22:00 to 02:00, has start
        /// later than end and never matches. A null Schedules list throws.
        /// </summary>
        public bool IsActive
        {
            get
            {
                bool ok = false;
                foreach (var sc in Schedules)
                {
                    // Both bounds are compared against today at midnight. A Start that carries a
                    // time of day later than midnight therefore excludes that whole day.
                    if (sc.Start <= DateTime.Now.Date && sc.End >= DateTime.Now.Date)
                    {
                        // Convert.ToDateTime parses with the current culture; a StartTime of
                        // "08:30" becomes 2000-01-01 08:30. An unparsable value throws.
                        var start = Convert.ToDateTime("2000-01-01 " + sc.StartTime);
                        var end = Convert.ToDateTime("2000-01-01 " + sc.EndTime);
                        // Seconds are dropped, so an EndTime of "17:00" still matches at 17:00:45.
                        // The end bound therefore covers its whole minute.
                        var now = new DateTime(2000, 1, 1, DateTime.Now.Hour, DateTime.Now.Minute, 0);

                        if (start <= now && end >= now)
                        {
                            bool dayOk = false;
                            switch (DateTime.Now.DayOfWeek)
                            {
                                case DayOfWeek.Monday:
                                    if (sc.Mon == true) dayOk = true;
                                    break;
                                case DayOfWeek.Tuesday:
                                    if (sc.Tue == true) dayOk = true;
                                    break;
                                case DayOfWeek.Wednesday:
                                    if (sc.Wed == true) dayOk = true;
                                    break;
                                case DayOfWeek.Thursday:
                                    if (sc.Thu == true) dayOk = true;
                                    break;
                                case DayOfWeek.Friday:
                                    if (sc.Fri == true) dayOk = true;
                                    break;
                                case DayOfWeek.Saturday:
                                    if (sc.Sat == true) dayOk = true;
                                    break;
                                case DayOfWeek.Sunday:
                                    if (sc.Sun == true) dayOk = true;
                                    break;
                                default:
                                    break;
                            }
                            if (dayOk == true)
                            {
                                ok = true;
                            }
                        }
                    }
                }
                return ok;
            }
        }

        /// <summary>
        /// GetCampaigns overwrites any received value with the 1-based list position before saving,
        /// and ListAds sorts on it.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Writes this campaign to ads/&lt;Id&gt;.json under appPath, creating the folder if needed
        /// and replacing any earlier file. Rewriting the file also refreshes its write time, which
        /// GetCampaigns checks when it prunes.
        /// </summary>
        public void SaveJson()
        {
            if (!System.IO.Directory.Exists(OnlineServices.appPath + "/ads"))
            {
                System.IO.Directory.CreateDirectory(OnlineServices.appPath + "/ads");
            }

            string file = string.Format("{0}/ads/{1}.json", OnlineServices.appPath, this.Id);
            using (System.IO.StreamWriter writer = System.IO.File.CreateText(file))
            {

                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(writer, this);
            }

        }

        /// <summary>
        /// Collects the media names the campaign cannot show without: the values of
        /// background-image, image and video fields that are neither null nor empty. Other field
        /// types are ignored. A null Fields list throws.
        /// </summary>
        public List<string> NeededFiles()
        {
            List<string> files = new List<string>();
            foreach (var file in Fields)
            {
                if (file.Type == FieldType.BackgroundImage || file.Type == FieldType.Image || file.Type == FieldType.Video)
                {
                    if (file.Value != "" && file.Value != null)
                    {
                        files.Add(file.Value);
                    }
                }
            }

            return files;
        }


    }

    /// <summary>
    /// One field of a campaign template. Its Type decides whether Value is a media file name that
    /// ListAds must find on disk.
    /// </summary>
    public class AdTemplateFieldsModel
    {

        public long Id { get; set; }
        public string Name { get; set; }
        public string Field { get; set; }
        public string Value { get; set; }
        public FieldType Type { get; set; }
        public int Order { get; set; }
        public string GridLay { get; set; }
        public int ZIndex { get; set; }

        public string TemplateUrl { get; set; }
    }

    /// <summary>
    /// A playing window made of a date range, a daily time range held as text and a flag for each
    /// weekday. IsActive requires all three to match together.
    /// </summary>
    public class ScheduleModel
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        public string StartTime { get; set; }
        public string EndTime { get; set; }

        public List<string> Displays { get; set; }
        public long Id { get; set; }
        public string Name { get; set; }

        public bool Mon { get; set; }

        public bool Tue { get; set; }

        public bool Wed { get; set; }

        public bool Thu { get; set; }

        public bool Fri { get; set; }

        public bool Sat { get; set; }

        public bool Sun { get; set; }
    }
}
