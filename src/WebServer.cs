/*
 * Runs a small HTTP server on System.Net.HttpListener that passes each request to a
 * caller-supplied function for the body bytes, then picks response headers from the query string
 * or the path. The constructor registers prefixes and starts listening. Run accepts requests on a
 * pool thread and serves each one on its own work item, so the responder may run concurrently.
 * Stop ends listening, which also ends Run's loop. A separate small class only keeps a
 * MainActivity.
 */
using System;
using System.IO;
using System.Threading;
using Plugin.Battery;
using Newtonsoft.Json;
using Android.Content;
using System.Net;
using System.Net.Http;

namespace DrataNor.Viewer
{
    /// <summary>
    /// Derives from Java.Lang.Object so the Android Java side can hold an instance; it only stores
    /// the activity given to its constructor.
    /// </summary>
    internal class WebAppInterface : Java.Lang.Object
    {
        MainActivity mainActivity;
        public WebAppInterface(MainActivity mainActivity)
        {
            this.mainActivity = mainActivity;
        }
    }
    public class WebServer
    {
        readonly System.Net.HttpListener _listener = new System.Net.HttpListener();
        /// <summary>
        /// Builds the whole response body and runs before any header is set, so an exception here
        /// leaves the response empty and takes the 500 path.
        /// </summary>
        readonly Func<HttpListenerRequest, byte[]> _responderMethod;

        /// <summary>
        /// Rejects an unsupported platform, a null or empty prefix list and a null responder before
        /// touching the listener, then registers each prefix and starts.
        /// </summary>
        public WebServer(string[] prefixes, Func<HttpListenerRequest, byte[]> method)
        {
            if (!System.Net.HttpListener.IsSupported)
                throw new NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");
            if (prefixes == null || prefixes.Length == 0)
                throw new ArgumentException("prefixes");
            if (method == null)
                throw new ArgumentException("method");
            foreach (string s in prefixes)
                _listener.Prefixes.Add(s);
            _responderMethod = method;
            try
            {
                _listener.Start();
            }
            catch (System.Exception ex)
            {
                // A failed Start is only written to the console; the object is still created, but
                // IsListening stays false, so Run's loop ends at once.
                Console.WriteLine(ex.ToString());
            }
        }
        /// <summary>
        /// Same checks as the main constructor, with the responder first so the prefixes can be
        /// passed as separate arguments.
        /// </summary>
        public WebServer(Func<HttpListenerRequest, byte[]> method, params string[] prefixes) :
            this(prefixes, method)
        {
        }
        public void Run()
        {
            // The accept loop runs on a pool thread, so Run returns immediately and the caller
            // never waits for requests.
            ThreadPool.QueueUserWorkItem((o) =>
            {
                Console.WriteLine("Webserver running...");
                try
                {
                    // IsListening is checked only between accepts, because GetContext blocks until
                    // a request arrives; any exception that escapes the loop ends it without
                    // output.
                    while (_listener.IsListening)
                    {
                        // Each accepted context is passed as the work-item state and served on
                        // another pool thread, so the loop can return to GetContext while earlier
                        // responses are still being written.
                        ThreadPool.QueueUserWorkItem((c) =>
                        {
                            var ctx = c as HttpListenerContext;
                            try
                            {
                                var content = _responderMethod(ctx.Request);
                                // Echoes the request's own scheme, host and port as the allowed
                                // origin, so a page served from the same authority may read the
                                // response.
                                ctx.Response.Headers.Add("Access-Control-Allow-Origin: " + ctx.Request.Url.GetLeftPart(UriPartial.Authority));
                                // Together these three headers make browsers revalidate instead of
                                // reusing a cached copy.
                                ctx.Response.Headers.Add("Cache-Control: must-revalidate");
                                ctx.Response.Headers.Add("Pragma: public");
                                ctx.Response.Headers.Add("Expires: 0");
                                System.Console.WriteLine(ctx.Request.RawUrl);
                                // A filename query marks a download: the type comes from the text
                                // after the last dot of that name, unknown types fall back to
                                // octet-stream, and Content-Disposition asks the browser to save
                                // it.
                                if (ctx.Request.QueryString["filename"] != null)
                                {
                                    ctx.Response.Headers.Add("Content-Description: File Transfer");
                                    string url = ctx.Request.QueryString["filename"].ToLower();
                                    // For the name photo.Final.JPG, the lowered value splits into
                                    // three pieces, and the last one, jpg, selects image/jpg; a
                                    // name with no dot yields the whole name and the default
                                    // branch.
                                    string[] splittedUrl = url.Split('.', StringSplitOptions.None);
                                    string fileType = splittedUrl[splittedUrl.Length - 1];
                                    switch (fileType)
                                    {
                                        case "png":
                                            ctx.Response.Headers.Add("Content-Type: image/png");
                                            break;
                                        case "jpg":
                                            ctx.Response.Headers.Add("Content-Type: image/jpg");
                                            break;
                                        case "gif":
                                            ctx.Response.Headers.Add("Content-Type: image/gif");
                                            break;
                                        case "mp4":
                                            ctx.Response.Headers.Add("Content-Type: video/mp4");
                                            break;
                                        case "html":
                                            ctx.Response.Headers.Add("Content-Type: text/html");
                                            break;
                                        case "js":
                                            ctx.Response.Headers.Add("Content-Type: text/javascript");
                                            break;
                                        case "css":
                                            ctx.Response.Headers.Add("Content-Type: text/css");
                                            break;
                                        default:
                                            ctx.Response.Headers.Add("Content-Type: application/octet-stream");
                                            break;
                                    }
                                    ctx.Response.Headers.Add($"Content-Disposition: attachment; filename='{url}'");
                                }
                                else if (ctx.Request.QueryString["files"] != null || ctx.Request.QueryString["delete"] != null)
                                {
                                    // A files or delete query gets a JSON type whatever the path
                                    // is.
                                    ctx.Response.Headers.Add("Content-Type: text/json");
                                }
                                else
                                {
                                    // With neither query present, the type is guessed from the raw
                                    // URL after its last dot, so /scripts/app.js gives js; a query
                                    // string stays in the last piece, so /site.css?v=2 gives
                                    // css?v=2 and falls to text/html.
                                    string url = ctx.Request.RawUrl.ToLower();
                                    string[] splittedUrl = url.Split('.', StringSplitOptions.None);
                                    string fileType = splittedUrl[splittedUrl.Length - 1];
                                    // Known routes override the guess; this switch compares the
                                    // raw URL as sent, without lowering it, and needs exact
                                    // matches, trailing slashes included.
                                    switch (ctx.Request.RawUrl)
                                    {
                                        case "/":
                                            fileType = "html";
                                            break;
                                        case "/api/photos/post/":
                                        case "/api/photos/list/":
                                        case "/api/bluetooth/list":
                                        case "/api/bluetooth/search":
                                        case "/nfc":
                                        case "/restart":
                                        case "/shutdown":
                                        case "/details":
                                        case "/battery":
                                        case "/data":
                                            // These routes contain no dot, so their last piece is
                                            // the whole path; without this override they would be
                                            // sent as text/html.
                                            fileType = "json";
                                            break;
                                    }
                                    switch (fileType)
                                    {
                                        case "png":
                                            ctx.Response.Headers.Add("Content-Type: image/png");
                                            break;
                                        case "jpg":
                                            ctx.Response.Headers.Add("Content-Type: image/jpg");
                                            break;
                                        case "gif":
                                            ctx.Response.Headers.Add("Content-Type: image/gif");
                                            break;
                                        case "mp4":
                                            ctx.Response.Headers.Add("Content-Type: video/mp4");
                                            break;
                                        case "webm":
                                            ctx.Response.Headers.Add("Content-Type: video/webm");
                                            break;
                                        case "html":
                                            ctx.Response.Headers.Add("Content-Type: text/html");
                                            break;
                                        case "js":
                                            ctx.Response.Headers.Add("Content-Type: text/javascript");
                                            break;
                                        case "css":
                                            ctx.Response.Headers.Add("Content-Type: text/css");
                                            break;
                                        case "json":
                                            ctx.Response.Headers.Add("Content-Type: text/json");
                                            break;
                                        case "ttf":
                                            ctx.Response.Headers.Add("Content-Type: application/x-font-ttf");
                                            break;
                                        default:
                                            ctx.Response.Headers.Add("Content-Type: text/html");
                                            break;
                                    }
                                }
                                // The length is set only after every header is added and just
                                // before writing, which is why a zero length in the catch means
                                // the body was not started.
                                ctx.Response.ContentLength64 = content.Length;
                                ctx.Response.OutputStream.Write(content, 0, content.Length);
                            }
                            catch (System.Exception ex)
                            {
                                // nothing was sent yet, so the client can still be told that it failed
                                if (ctx.Response.ContentLength64 == 0)
                                    ctx.Response.StatusCode = 500;
                            }
                            finally
                            {
                                // Closing the output stream finishes the response on both success
                                // and failure, so no connection is left open.
                                ctx.Response.OutputStream.Close();
                            }
                        }, _listener.GetContext());
                    }
                }
                catch (System.Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Stopping turns IsListening false and makes a pending GetContext fail, which ends Run's
        /// loop through its outer catch; Close then releases the listener.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
