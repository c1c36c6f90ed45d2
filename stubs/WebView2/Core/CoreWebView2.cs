/*
 * Stand-in for the WebView2 browser (Microsoft.Web.WebView2.Core), for machines where the real
 * Edge runtime cannot run. It does what a browser does, plainly: a navigation fetches its page
 * over the network (following redirects itself) or from a WebResourceRequested handler, and the
 * inline scripts of an HTML page run in Node.js (page.js), whose postMessage calls come back as
 * WebMessageReceived. Every event is raised on the thread that created the control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        /// <summary>
        /// Cookies are neither sent nor stored here, unlike a real WebView2, whose profile keeps
        /// cookies between requests.
        /// </summary>
        private static readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        /// <summary>page.js, written once per process to a file that node can run.</summary>
        private static readonly Lazy<string> runner = new Lazy<string>(() =>
        {
            string file = Path.Combine(Path.GetTempPath(), "webview2-stand-in-page-" + Process.GetCurrentProcess().Id + ".js");
            using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("page.js"))
            using (var target = File.Create(file)) source.CopyTo(target);
            return file;
        });
        private readonly SynchronizationContext ui = SynchronizationContext.Current;
        private readonly List<Regex> filters = new List<Regex>();
        private ulong lastId, running;
        private CancellationTokenSource loading;
        private Process page;

        internal CoreWebView2(CoreWebView2Environment environment) { Environment = environment; }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        /// <summary>
        /// Never raised in this stub, whereas WebView2 raises it when a page asks to open a new
        /// window.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds sourceKinds)
        {
            // The context and source kinds are ignored, so every request whose URI matches the
            // wildcard pattern is raised, whereas WebView2 also filters by resource context.
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }

        public void Navigate(string uri)
        {
            if (ui != null && SynchronizationContext.Current != ui) { ui.Post(delegate { Navigate(uri); }, null); return; }
            Stop();
            Unload();
            ulong id = ++lastId;
            running = id;
            loading = new CancellationTokenSource();
            var ignored = LoadAsync(id, uri, loading.Token);
        }

        /// <summary>Ends the navigation in progress, which then reports OperationCanceled.</summary>
        public void Stop()
        {
            if (ui != null && SynchronizationContext.Current != ui) { ui.Post(delegate { Stop(); }, null); return; }
            if (running == 0) return;
            loading.Cancel();
            Complete(running, false, CoreWebView2WebErrorStatus.OperationCanceled);
        }

        internal void Close() { Stop(); Unload(); }

        private void Complete(ulong id, bool success, CoreWebView2WebErrorStatus status)
        {
            if (id != running) return;
            running = 0;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, success, status));
        }

        private async Task LoadAsync(ulong id, string address, CancellationToken cancellation)
        {
            try
            {
                for (int hops = 0; ; hops++)
                {
                    var starting = new CoreWebView2NavigationStartingEventArgs(address, id);
                    NavigationStarting?.Invoke(this, starting);
                    if (id != running) return;
                    if (starting.Cancel) { Complete(id, false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
                    if (address == "about:blank") { Complete(id, true, CoreWebView2WebErrorStatus.Unknown); return; }
                    if (hops > 20) { Complete(id, false, CoreWebView2WebErrorStatus.RedirectFailed); return; }
                    Uri uri = new Uri(address);
                    CoreWebView2WebResourceResponse response = null;
                    if (filters.Exists(filter => filter.IsMatch(uri.AbsoluteUri)))
                    {
                        var requested = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri.AbsoluteUri, "GET"));
                        WebResourceRequested?.Invoke(this, requested);
                        if (id != running) return;
                        response = requested.Response;
                    }
                    if (response == null) response = await FetchAsync(uri, cancellation);
                    if (id != running) return;
                    string location = response.Header("Location");
                    if (response.StatusCode >= 300 && response.StatusCode < 400 && location != null)
                    {
                        address = new Uri(uri, location).AbsoluteUri;
                        continue;
                    }
                    bool success = response.StatusCode >= 200 && response.StatusCode < 300;
                    string type = response.Header("Content-Type") ?? "";
                    if (success && response.Content != null && type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                        RunScripts(uri.AbsoluteUri, new StreamReader(response.Content, Encoding.UTF8).ReadToEnd());
                    Complete(id, success, success ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse);
                    return;
                }
            }
            catch (OperationCanceledException) { Complete(id, false, CoreWebView2WebErrorStatus.OperationCanceled); }
            catch (HttpRequestException ex) { Complete(id, false, ErrorStatus(ex)); }
            catch (UriFormatException) { Complete(id, false, CoreWebView2WebErrorStatus.UnexpectedError); }
        }

        private static async Task<CoreWebView2WebResourceResponse> FetchAsync(Uri uri, CancellationToken cancellation)
        {
            using (var reply = await http.GetAsync(uri, cancellation))
            {
                var headers = new StringBuilder();
                foreach (var header in reply.Headers) headers.Append(header.Key + ": " + string.Join(", ", header.Value) + "\r\n");
                foreach (var header in reply.Content.Headers) headers.Append(header.Key + ": " + string.Join(", ", header.Value) + "\r\n");
                var body = new MemoryStream(await reply.Content.ReadAsByteArrayAsync());
                return new CoreWebView2WebResourceResponse(body, (int)reply.StatusCode, reply.ReasonPhrase, headers.ToString());
            }
        }

        private static CoreWebView2WebErrorStatus ErrorStatus(Exception ex)
        {
            var web = ex.InnerException as WebException;
            switch (web == null ? WebExceptionStatus.UnknownError : web.Status)
            {
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.TrustFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                default: return CoreWebView2WebErrorStatus.ConnectionAborted;
            }
        }

        /// <summary>
        /// Runs the page's inline scripts in Node.js with page.js, which gives them the page's
        /// location, history.replaceState, fetch and window.chrome.webview.postMessage. Each line
        /// it prints is one posted message.
        /// </summary>
        private void RunScripts(string address, string html)
        {
            var scripts = new List<string>();
            // Only inline script blocks run. Scripts with a src attribute are skipped and there is
            // no DOM, unlike a real browser, which also loads and runs external scripts.
            foreach (Match script in Regex.Matches(html, @"<script(?![^>]*\bsrc=)[^>]*>([\s\S]*?)</script>", RegexOptions.IgnoreCase))
                scripts.Add(script.Groups[1].Value);
            if (scripts.Count == 0) return;
            var start = new ProcessStartInfo("node", "--use-openssl-ca \"" + runner.Value + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            Process process;
            try { process = Process.Start(start); }
            catch (System.ComponentModel.Win32Exception) { ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs()); return; }
            page = process;
            process.StandardInput.Write(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { url = address, scripts }));
            process.StandardInput.Close();
            var ignored = ReadMessagesAsync(process);
        }

        private async Task ReadMessagesAsync(Process process)
        {
            var json = new System.Web.Script.Serialization.JavaScriptSerializer();
            string line;
            while ((line = await process.StandardOutput.ReadLineAsync()) != null)
            {
                if (page != process) return;
                var message = json.Deserialize<Dictionary<string, object>>(line);
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs((string)message["source"], (string)message["json"]));
            }
            await Task.Run(() => process.WaitForExit());
            if (page == process && process.ExitCode != 0) ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs());
            if (page == process) page = null;
            process.Dispose();
        }

        private void Unload()
        {
            Process process = page;
            page = null;
            if (process == null) return;
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
        }
    }

    public class CoreWebView2Environment
    {
        /// <summary>The stand-in loads no native loader, so there is nothing to point at.</summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // The browser executable folder and the options are ignored here, unlike WebView2,
            // which uses them to pick the runtime and set it up.
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse(Content, StatusCode, ReasonPhrase, Headers);
        }
    }
}
