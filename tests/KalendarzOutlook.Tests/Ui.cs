/*
 * Test helpers: one Windows Forms thread with a message loop on which every form of the tests
 * lives (as in the program, whose awaits resume on that thread), the program's start steps, and
 * reflection for the form's private state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KalendarzOutlook.Tests
{
    internal static class Ui
    {
        /// <summary>
        /// Reset deletes and recreates this folder, so every test starts without saved settings or
        /// browser data.
        /// </summary>
        public static readonly string Settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KalendarzOutlook");
        /// <summary>
        /// Paths from the environment. Events is the file WriteEvents fills, Updates is the folder
        /// UpdateTests publishes into, and Newer is the folder holding the newer build.
        /// </summary>
        public static readonly string Events = Environment.GetEnvironmentVariable("KALENDARZ_EVENTS");
        public static readonly string Updates = Environment.GetEnvironmentVariable("KALENDARZ_UPDATES");
        public static readonly string Newer = Environment.GetEnvironmentVariable("KALENDARZ_NEWER");
        /// <summary>
        /// Initialised before any static field of Ui is first used, so the UI thread exists before
        /// any test reaches Run or Reset.
        /// </summary>
        private static readonly SynchronizationContext context = Start();

        /// <summary>
        /// Runs the program's load steps on the calling thread, then starts a background STA thread
        /// whose message loop hosts every test form. Creating a control installs the Windows Forms
        /// synchronization context on that thread. The context is captured and signalled before
        /// Application.Run blocks, so ready.Wait returns with it set. IsBackground lets the test
        /// host exit while the loop still runs.
        /// </summary>
        private static SynchronizationContext Start()
        {
            // As Program.Main: the tables first, then the browser libraries.
            L.Load(null);
            SingleFile.Prepare();
            SynchronizationContext found = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                Application.EnableVisualStyles();
                new Control().CreateControl();
                found = SynchronizationContext.Current;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return found;
        }

        /// <summary>Empties the settings folder and sets the language, before a test.</summary>
        public static void Reset(string language = "pl")
        {
            // The recursive delete also removes the browser folder and any saved account.
            if (Directory.Exists(Settings)) Directory.Delete(Settings, true);
            Directory.CreateDirectory(Settings);
            L.Use(language);
        }

        /// <summary>
        /// Runs the function synchronously on the UI thread through Send. An exception is caught
        /// there and rethrown on the caller with its original stack, so assertions see the real
        /// exception rather than a wrapper.
        /// </summary>
        public static T Run<T>(Func<T> action)
        {
            T result = default(T);
            Exception error = null;
            context.Send(delegate { try { result = action(); } catch (Exception e) { error = e; } }, null);
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        public static void Run(Action action) { Run(() => { action(); return 0; }); }

        /// <summary>Queues an action that may open a modal dialog, as a click does.</summary>
        public static void Post(Action action) { context.Post(delegate { action(); }, null); }

        /// <summary>Waits for a visible window of the type, with the title when one is given.</summary>
        public static T Dialog<T>(string title = null) where T : Form
        {
            T found = null;
            // The assignment inside the condition keeps the matching form so it can be returned
            // after the wait. The title must match exactly, and the timeout text is the type name
            // followed by the title.
            WaitFor(() => (found = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (title == null || f.Text == title))) != null, typeof(T).Name + " " + title);
            return found;
        }

        /// <summary>
        /// Starts the asynchronous work on the UI thread so its awaits resume there, and hands its
        /// outcome to the caller through a TaskCompletionSource. An exception thrown before the
        /// first await is caught too, because action() runs inside the try.
        /// </summary>
        public static Task<T> RunAsync<T>(Func<Task<T>> action)
        {
            var done = new TaskCompletionSource<T>();
            context.Post(async delegate
            {
                try { done.SetResult(await action()); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            return done.Task;
        }

        /// <summary>
        /// Polls the condition on the UI thread every 100 ms. With the default 40 seconds that is
        /// roughly 400 checks before a TimeoutException naming what was awaited.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 40)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!Run(condition))
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public static object Get(object target, string name)
        {
            // A Type target reads static members of that type; any other object reads the members
            // of its own type.
            var type = target as Type ?? target.GetType();
            var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            // Fields, static ones included, are tried before properties. Properties are searched
            // among instance members only.
            if (field != null) return field.GetValue(target is Type ? null : target);
            return type.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            // Only non-public instance fields can be set this way.
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var method = type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            // A member invoked by reflection throws TargetInvocationException, so its inner
            // exception is rethrown with its stack instead. The plain throw after it only
            // satisfies the compiler, which cannot see that Throw never returns.
            try { return method.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        public static string Text(object form, string control) { return Run(() => ((Control)Get(form, control)).Text); }

        /// <summary>Saves the two ids, as ClientIdDialog and EnsureClientId do.</summary>
        public static void SaveAccount()
        {
            // Reset deletes this file, so a test that needs a configured account calls this after
            // Reset.
            File.WriteAllLines(Path.Combine(Settings, "microsoft-config.txt"), new[] { "11111111-2222-3333-4444-555555555555", "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee" });
        }

        /// <summary>Opens the calendar window as SingleFile.RunCalendar does.</summary>
        public static CalendarForm Open()
        {
            // The form is created and shown on the UI thread so its handle and timers belong to
            // that thread's loop.
            return Run(() => { var form = new CalendarForm(); form.Show(); return form; });
        }

        /// <summary>Ends the window as the tray's exit item does.</summary>
        public static void Close(CalendarForm form)
        {
            // An already disposed form is left alone, so a test that ended the window itself still
            // gets through finally. The private allowExit flag is set before Close, as on the
            // tray's exit path.
            Run(() => { if (!form.IsDisposed) { Set(form, "allowExit", true); form.Close(); form.Dispose(); } });
        }

        /// <summary>Writes the Graph stand-in's events file.</summary>
        public static void WriteEvents(string json) { File.WriteAllText(Events, "{\"value\":[" + json + "]}"); }

        public static string Event(string subject, DateTime start, DateTime end, string zone = "UTC", bool allDay = false)
        {
            // Subject and zone are inserted without escaping, so they must not contain quotes or
            // backslashes. Times are written without an offset, leaving the zone field to say how
            // to read them. allDay becomes a JSON literal.
            return "{\"subject\":\"" + subject + "\",\"bodyPreview\":\"\",\"start\":{\"dateTime\":\"" + start.ToString("yyyy-MM-ddTHH:mm:ss") +
                "\",\"timeZone\":\"" + zone + "\"},\"end\":{\"dateTime\":\"" + end.ToString("yyyy-MM-ddTHH:mm:ss") + "\",\"timeZone\":\"" + zone +
                "\"},\"isAllDay\":" + (allDay ? "true" : "false") + ",\"showAs\":\"busy\"}";
        }
    }
}
