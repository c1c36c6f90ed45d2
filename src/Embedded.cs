/*
 * Hosts a WebView2 browser in a panel laid over the owner control and runs one sign-in at a time;
 * a run finishes with the token object that a callback page posts, returned as a JSON string.
 * RunAsync sets per-run state (completion source, page provider, expected callback page, channel).
 * The event handlers, which InitializeAsync installs once, read that state, and RunAsync's finally
 * block clears it. SingleFile.Prepare writes the bundled WebView2 libraries to a per-user folder.
 * InitializeAsync points the loader at that folder, and the assembly resolver loads from it.
 * WindowsStartup reads and writes the per-user Run registry value, and MonitorInfo holds one
 * display's name and rectangles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;

namespace KalendarzOutlook
{
    internal sealed class EmbeddedLogin : IDisposable
    {
        /// <summary>
        /// Static because the loader folder applies to the whole process; it is set once before the
        /// first environment is created, and later instances skip it.
        /// </summary>
        private static bool loaderConfigured;
        private readonly Panel panel = new Panel { Dock = DockStyle.Fill, Visible = false };
        private readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };
        private readonly Control owner;
        private readonly string userDataFolder;
        /// <summary>
        /// Response bodies handed to WebView2 are kept here and disposed in RunAsync's finally
        /// block, not inside the request handler.
        /// </summary>
        private readonly List<Stream> responseStreams = new List<Stream>();
        /// <summary>
        /// Ids of https navigations started during a run. Only these can fail a run, so the
        /// about:blank reset and navigations outside a run never do.
        /// </summary>
        private readonly HashSet<ulong> activeNavigations = new HashSet<ulong>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Non-null exactly while a RunAsync call is pending; it guards against overlapping runs
        /// and is the target of every handler and of the Cancel button.
        /// </summary>
        private TaskCompletionSource<string> completion;
        /// <summary>
        /// Shared across runs so the browser is created only once; it is set back to null after a
        /// failure so the next run retries.
        /// </summary>
        private Task initialization;
        private Func<Uri, string> pageProvider;
        private Uri expectedPage;
        private string channel;
        private bool disposed;
        public bool IsInteractive => panel.Visible;

        public EmbeddedLogin(Control owner, string userDataFolder = null)
        {
            this.owner = owner;
            this.userDataFolder = userDataFolder ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "KalendarzOutlook", "EmbeddedMicrosoft");
            var header = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(10) };
            var title = new Label { Text = L.T("Logowanie Microsoft"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            var cancel = new Button { Text = L.T("Anuluj logowanie"), Dock = DockStyle.Right, Width = 150 };
            cancel.Click += delegate { if (completion != null) completion.TrySetCanceled(); };
            header.Controls.Add(title);
            header.Controls.Add(cancel);
            panel.Controls.Add(view);
            // The Top-docked header is added after the Fill-docked view, so the header claims its
            // strip first and the browser fills only the space left.
            panel.Controls.Add(header);
            owner.Controls.Add(panel);
            panel.BringToFront();
        }

        /// <summary>
        /// Resolves with the token JSON, or throws: on an overlapping call, on cancellation through
        /// the token or the Cancel button, or when a handler calls Fail. With interactive false the
        /// panel stays hidden.
        /// </summary>
        public async Task<string> RunAsync(Uri address, Uri callback, Func<Uri, string> pageProvider, string messageChannel, bool interactive, bool darkTheme, CancellationToken cancellation)
        {
            if (completion != null) throw new InvalidOperationException(L.T("Trwa już łączenie z Microsoft."));
            if (disposed) throw new ObjectDisposedException("EmbeddedLogin");
            completion = new TaskCompletionSource<string>();
            this.pageProvider = pageProvider;
            expectedPage = callback;
            channel = messageChannel;
            activeNavigations.Clear();
            // A local copy, so the registered callback still targets this run's source after the
            // field is cleared in finally.
            var pending = completion;
            using (cancellation.Register(delegate { pending.TrySetCanceled(); }))
            {
                try
                {
                    AppTheme.Apply(panel, darkTheme);
                    view.DefaultBackgroundColor = darkTheme
                        ? Color.FromArgb(24, 28, 35) : Color.White;
                    if (interactive) { panel.Visible = true; panel.BringToFront(); }
                    if (initialization == null) initialization = InitializeAsync();
                    // Races the first, slow environment creation against the run itself, so a
                    // cancel or failure during startup ends the run without waiting; awaiting the
                    // finished pending task then rethrows its outcome.
                    var first = await Task.WhenAny(initialization, pending.Task);
                    if (first != initialization)
                    {
                        return await pending.Task;
                    }
                    // WhenAny never throws, so the initialization task is awaited again to surface
                    // its exception.
                    await initialization;
                    // Covers a cancellation that lands just as initialization finishes, before any
                    // page is requested.
                    cancellation.ThrowIfCancellationRequested();
                    view.CoreWebView2.Profile.PreferredColorScheme =
                        darkTheme ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
                    view.CoreWebView2.Navigate(address.AbsoluteUri);
                    return await pending.Task;
                }
                catch (WebView2RuntimeNotFoundException)
                {
                    // Dropping the task lets a later run try again once the runtime is installed.
                    initialization = null;
                    throw new MicrosoftSessionException(
                        L.T("Brak składnika Microsoft Edge WebView2 Runtime. Zainstaluj go i ponów uruchomienie kalendarza."), false);
                }
                catch
                {
                    // Only a faulted or cancelled initialization is discarded; one still running
                    // is kept for the next run to reuse.
                    if (initialization != null && (initialization.IsFaulted || initialization.IsCanceled))
                        initialization = null;
                    throw;
                }
                finally
                {
                    // Blanking the page removes the sign-in page between runs; NavigationStarting
                    // ignores about:blank, so this cannot fail anything. Skipped after Dispose
                    // because the view is gone.
                    if (!disposed && view.CoreWebView2 != null)
                    {
                        view.CoreWebView2.Stop();
                        view.CoreWebView2.Navigate("about:blank");
                    }
                    panel.Visible = false;
                    pageProvider = null;
                    expectedPage = null;
                    activeNavigations.Clear();
                    completion = null;
                    channel = null;
                    foreach (Stream stream in responseStreams) stream.Dispose();
                    responseStreams.Clear();
                }
            }
        }

        private async Task InitializeAsync()
        {
            if (!loaderConfigured)
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(SingleFile.LibraryFolder);
                loaderConfigured = true;
            }
            // The environment uses the instance's user data folder; if Dispose ran during the
            // await, the view is left untouched.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
            if (disposed) return;
            await view.EnsureCoreWebView2Async(environment);
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            view.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Only document requests under the local https origin are intercepted; OnLocalRequest
            // answers them from the current page provider.
            view.CoreWebView2.AddWebResourceRequestedFilter(
                "https://127.0.0.1:4174/*", CoreWebView2WebResourceContext.All,
                CoreWebView2WebResourceRequestSourceKinds.Document);
            view.CoreWebView2.WebResourceRequested += OnLocalRequest;
            view.CoreWebView2.WebMessageReceived += OnMessage;
            // Pop-ups never open new windows: an https target replaces the current page, and any
            // other target is dropped.
            view.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs args)
            {
                args.Handled = true;
                Uri requested;
                if (Uri.TryCreate(args.Uri, UriKind.Absolute, out requested) && requested.Scheme == Uri.UriSchemeHttps)
                    view.CoreWebView2.Navigate(requested.AbsoluteUri);
            };
            // Any non-https navigation except about:blank is cancelled and fails the pending run;
            // https navigations started during a run are recorded for NavigationCompleted.
            view.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs args)
            {
                if (args.Uri == "about:blank") return;
                Uri requested;
                if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out requested) || requested.Scheme != Uri.UriSchemeHttps)
                {
                    args.Cancel = true;
                    Fail(L.T("Ten sposób logowania wymaga obsługi przez administratora Microsoft."));
                }
                else if (completion != null) activeNavigations.Add(args.NavigationId);
            };
            view.CoreWebView2.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs args)
            {
                // Ignores untracked, successful and OperationCanceled navigations; the last covers
                // a page that was stopped or replaced by a newer navigation.
                if (!activeNavigations.Contains(args.NavigationId)
                    || args.IsSuccess || args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                    return;
                Fail(L.T("Nie udało się wczytać logowania Microsoft. Sprawdź połączenie i ponów próbę."));
            };
            view.CoreWebView2.ProcessFailed += delegate { Fail(L.T("Składnik logowania Microsoft został zamknięty. Uruchom ponownie kalendarz.")); };
        }

        /// <summary>
        /// GET requests get HTML from the page provider. A null result, a missing provider or
        /// another method yields 404. Any exception yields 400 and fails the pending run.
        /// </summary>
        private void OnLocalRequest(object sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            try
            {
                Uri uri = new Uri(args.Request.Uri);
                string html = pageProvider != null && args.Request.Method == "GET" ? pageProvider(uri) : null;
                if (html == null)
                {
                    args.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                    return;
                }
                MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(html), false);
                responseStreams.Add(stream);
                args.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(
                    stream, 200, "OK",
                    "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\n");
            }
            catch (Exception ex)
            {
                args.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(null, 400, "Bad Request", "");
                if (completion != null) completion.TrySetException(ex);
            }
        }

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (completion == null || expectedPage == null) return;
            Uri source;
            if (!Uri.TryCreate(args.Source, UriKind.Absolute, out source)
                || source.GetLeftPart(UriPartial.Authority) != expectedPage.GetLeftPart(UriPartial.Authority)
                || source.AbsolutePath != expectedPage.AbsolutePath) return;
            try
            {
                Dictionary<string, object> message = json.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
                if (MicrosoftToken.Get(message, "channel") != channel) return;
                object token;
                if (message.TryGetValue("token", out token) && token is Dictionary<string, object>)
                    completion.TrySetResult(json.Serialize(token));
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// TrySetException means only the first outcome of a run counts; later failures are
        /// dropped.
        /// </summary>
        private void Fail(string message)
        {
            if (completion != null) completion.TrySetException(new MicrosoftSessionException(message, false));
        }

        /// <summary>
        /// Cancelling first lets a pending RunAsync unwind; its finally block then sees disposed
        /// and leaves the disposed view alone.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (completion != null) completion.TrySetCanceled();
            view.Dispose();
            owner.Controls.Remove(panel);
            panel.Dispose();
        }
    }

    internal static class SingleFile
    {
        public static string LibraryFolder { get; private set; }

        /// <summary>
        /// Must run before any WebView2 type is loaded: it extracts each embedded resource into a
        /// folder named per version, then registers the resolver that loads the managed assemblies
        /// from it. A missing resource throws FileNotFoundException.
        /// </summary>
        public static void Prepare()
        {
            LibraryFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "KalendarzOutlook", "Libraries", "WebView2-1.0.4314.35-x64");
            Directory.CreateDirectory(LibraryFolder);
            foreach (string name in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "WebView2-LICENSE.txt", "WebView2-NOTICE.txt" })
            {
                byte[] bytes;
                using (Stream raw = Assembly.GetExecutingAssembly().GetManifestResourceStream("Embedded." + name))
                using (MemoryStream copy = new MemoryStream())
                {
                    if (raw == null) throw new FileNotFoundException(L.T("Brak biblioteki w pliku aplikacji."), name);
                    raw.CopyTo(copy);
                    bytes = copy.ToArray();
                }
                string target = Path.Combine(LibraryFolder, name);
                using (SHA256 sha = SHA256.Create())
                {
                    // Comparing digests means a file is written only when it is missing or its
                    // contents differ, so an unchanged copy is left in place.
                    if (File.Exists(target) && Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(target))) == Convert.ToBase64String(sha.ComputeHash(bytes))) continue;
                }
                File.WriteAllBytes(target, bytes);
            }
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
        }

        /// <summary>
        /// Only the two managed WebView2 assemblies are redirected to the extracted folder;
        /// returning null leaves every other name to normal binding.
        /// </summary>
        private static Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
            return Assembly.LoadFrom(Path.Combine(LibraryFolder, name + ".dll"));
        }

        /// <summary>
        /// NoInlining keeps CalendarForm out of the caller's compiled body, so its WebView2
        /// references are resolved only when this method runs, after any earlier setup in the
        /// caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RunCalendar()
        {
            Application.Run(new CalendarForm());
        }
    }

    internal static class WindowsStartup
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "KalendarzOutlook";

        /// <summary>
        /// Returns true when the Run value holds a non-blank string, false when the key or value is
        /// absent, and null when the registry cannot be read.
        /// </summary>
        public static bool? ReadPreference()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    if (key == null) return false;
                    return !string.IsNullOrWhiteSpace(key.GetValue(ValueName) as string);
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (System.Security.SecurityException) { return null; }
        }

        public static void SetEnabled(bool enabled)
        {
            // Disabling removes the value, and throws nothing when the key or the value is already
            // missing.
            if (!enabled)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    if (key != null) key.DeleteValue(ValueName, false);
                return;
            }
            string command = BuildCommand(Application.ExecutablePath);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (key == null) throw new UnauthorizedAccessException(L.T("Windows nie udostępnił autostartu."));
                key.SetValue(ValueName, command, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// The full path is quoted so a path with spaces stays one command. The length check
        /// includes the quotes: a 259-character path becomes 261 characters and is rejected.
        /// </summary>
        internal static string BuildCommand(string executablePath)
        {
            string command = "\"" + Path.GetFullPath(executablePath) + "\"";
            if (command.Length > 260)
                throw new InvalidOperationException(L.T("Ścieżka do EXE jest za długa dla autostartu Windows. Przenieś program do krótszego folderu i ponów zapis."));
            return command;
        }
    }

    /// <summary>
    /// Holds one display's device name, primary flag, full bounds and working area, fixed at
    /// construction.
    /// </summary>
    internal sealed class MonitorInfo
    {
        public string DeviceName { get; private set; }
        public bool Primary { get; private set; }
        public Rectangle Bounds { get; private set; }
        public Rectangle WorkingArea { get; private set; }

        public MonitorInfo(string deviceName, bool primary, Rectangle bounds, Rectangle workingArea)
        {
            DeviceName = deviceName;
            Primary = primary;
            Bounds = bounds;
            WorkingArea = workingArea;
        }
    }
}
