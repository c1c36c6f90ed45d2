/*
 * Exercises CalendarForm from end to end: sign-in through ClientIdDialog, the fetched events and
 * their layout, silent token renewal, refusal of bad Graph replies, and range changes with the
 * refresh timer. Each test calls Ui.Reset, passes its events to Ui.WriteEvents, opens a form and
 * closes it in a finally block. The checks reach the form's private state by field name, such as
 * lastRefreshTime, refreshToken and surface, and read the files under Ui.Settings. Event times are
 * built from Today, so the expected days line up with the range the form shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace KalendarzOutlook.Tests
{
    /// <summary>Jobs 3 to 7: sign-in, the calendar, renewal, the range and refresh, against the stand-ins.</summary>
    public class CalendarTests
    {
        /// <summary>
        /// Read once, when the class is first used, so a run that crosses midnight still builds its
        /// events and expectations from the earlier date.
        /// </summary>
        static readonly DateTime Today = DateTime.Today;

        /// <summary>
        /// ToList copies the surface's event list, so a later refresh cannot change the list that
        /// the assertions look at.
        /// </summary>
        static List<CalendarEvent> Shown(CalendarForm form) { return Ui.Run(() => ((ScheduleSurface)Ui.Get(form, "surface")).Events.ToList()); }
        /// <summary>
        /// Returned as a nullable value so that a time taken before a refresh can be compared with
        /// one taken after; SignedIn treats null as no calendar shown yet.
        /// </summary>
        static DateTime? Refreshed(CalendarForm form) { return Ui.Run(() => (DateTime?)Ui.Get(form, "lastRefreshTime")); }

        /// <summary>Runs one LoadEvents pass, as the Refresh button does, and waits for its end.</summary>
        static void Refresh(CalendarForm form)
        {
            Ui.Run(() => Ui.Call(form, "LoadEvents"));
            // Done means the refreshingCalendar flag is false again; waiting on that rather than
            // on lastRefreshTime also covers passes that fail and leave the refresh time
            // unchanged.
            Ui.WaitFor(() => !(bool)Ui.Get(form, "refreshingCalendar"), "the refresh to end");
        }

        /// <summary>
        /// Calls Ui.SaveAccount before Ui.Open and returns only once lastRefreshTime is set, so
        /// callers start from a form that has already fetched its first calendar.
        /// </summary>
        static CalendarForm SignedIn()
        {
            Ui.SaveAccount();
            var form = Ui.Open();
            Ui.WaitFor(() => Ui.Get(form, "lastRefreshTime") != null, "the first calendar");
            return form;
        }

        [Fact]
        public void ConnectSavesNormalisedIdsSignsInAndShowsEveryPageOfTheRange()
        {
            Ui.Reset();
            // Six events go in and five are expected: the one at 9:00 on day 7 lies past the
            // default range, while the one that starts at 23:00 on day 5 and ends after midnight
            // is kept. Poranne and Równoległe overlap between 8:30 and 9:00.
            Ui.WriteEvents(string.Join(",",
                Ui.Event("Poranne", Today.AddHours(8), Today.AddHours(9)),
                Ui.Event("Równoległe", Today.AddHours(8.5), Today.AddHours(10)),
                Ui.Event("Urlop", Today.AddDays(1), Today.AddDays(2), allDay: true),
                Ui.Event("Jutro", Today.AddDays(1).AddHours(12), Today.AddDays(1).AddHours(13)),
                Ui.Event("Ostatni dzień", Today.AddDays(5).AddHours(23), Today.AddDays(6).AddHours(1)),
                Ui.Event("Poza zakresem", Today.AddDays(7).AddHours(9), Today.AddDays(7).AddHours(10))));
            var form = Ui.Open();
            try
            {
                Ui.Post(() => ((Button)Ui.Get(form, "loginButton")).PerformClick());
                var dialog = Ui.Dialog<ClientIdDialog>();
                // The ids are typed with surrounding spaces, braces and upper-case letters; the
                // assertion below expects them saved trimmed, without braces and in lower case,
                // with the client id on the first line and the tenant id on the second.
                Ui.Run(() =>
                {
                    ((TextBox)Ui.Get(dialog, "clientInput")).Text = " {11111111-2222-3333-4444-55555555AAAA} ";
                    ((TextBox)Ui.Get(dialog, "tenantInput")).Text = "AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE";
                    ((Button)dialog.AcceptButton).PerformClick();
                });
                Ui.WaitFor(() => Ui.Get(form, "lastRefreshTime") != null, "the calendar after sign-in");
                Assert.Equal(new[] { "11111111-2222-3333-4444-55555555aaaa", "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee" },
                    File.ReadAllLines(Path.Combine(Ui.Settings, "microsoft-config.txt")));
                // The count in the status is the five events inside the range, not the six that
                // were written.
                Assert.Equal("Wydarzenia: 5", Ui.Text(form, "status"));
                Assert.Equal("Połączono", Ui.Text(form, "loginButton"));
                Assert.StartsWith("Ostatnia aktualizacja: ", Ui.Text(form, "lastRefresh"));
                var events = Shown(form);
                Assert.Equal(new[] { "Poranne", "Równoległe", "Urlop", "Jutro", "Ostatni dzień" }, events.Select(e => e.Subject));
                // The overlapping event keeps its own 8:30 start rather than being moved, and
                // Urlop comes back as an all-day event.
                Assert.Equal(Today.AddHours(8.5), events[1].Start);
                Assert.True(events[2].AllDay);
                // The tokens are kept protected: the cache holds no readable token.
                string cache = Path.Combine(Ui.Settings, "session.dat");
                Assert.DoesNotContain("accessToken", Encoding.UTF8.GetString(File.ReadAllBytes(cache)));
                // The refresh token must still be held in memory after the interactive sign-in.
                Assert.NotNull(Ui.Get(form, "refreshToken"));
            }
            finally { Ui.Close(form); }
        }

        [Fact]
        public void SurfaceLaysOutLanesAllDayRowsAndTheListFromTheFetchedEvents()
        {
            Ui.Reset();
            Ui.WriteEvents(string.Join(",",
                Ui.Event("A", Today.AddHours(9), Today.AddHours(10)), Ui.Event("B", Today.AddHours(9.5), Today.AddHours(11)),
                Ui.Event("Cały", Today, Today.AddDays(1), allDay: true), Ui.Event("Drugi cały", Today, Today.AddDays(2), allDay: true)));
            var form = SignedIn();
            try
            {
                var surface = (ScheduleSurface)Ui.Get(form, "surface");
                // Two all-day rows on the first day push the hour grid down; the grid is 1440 px.
                Assert.Equal(48 + 2 * 28, Ui.Run(() => surface.HourGridStart));
                Assert.Equal(48 + 2 * 28 + 1440 + 2, Ui.Run(() => surface.MeasureContentHeight()));
                // Switches to the list view and measures it with no events, then puts the events
                // back; ListView stays on for the next measurement, so the comparison shows that
                // the list grows with its entries.
                int emptyList = Ui.Run(() => { surface.ListView = true; var events = surface.Events; surface.Events = new List<CalendarEvent>(); int h = surface.MeasureContentHeight(); surface.Events = events; return h; });
                int list = Ui.Run(() => surface.MeasureContentHeight());
                Assert.True(list > emptyList, list + " > " + emptyList);
                // The bitmap is taller than the 1546 px content, and this step passes as long as
                // drawing the grid view into it throws nothing.
                using (var bitmap = new System.Drawing.Bitmap(900, 1700))
                    Ui.Run(() => { surface.ListView = false; surface.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, 900, 1700)); });
            }
            finally { Ui.Close(form); }
        }

        [Fact]
        public void CachedSessionIsReusedThenRenewedSilentlyAfterExpiryAndAfterA401()
        {
            Ui.Reset();
            Ui.WriteEvents(Ui.Event("Jedno", Today.AddHours(10), Today.AddHours(11)));
            // The first form signs in and is closed at once; the second start is expected to reuse
            // the session the first one cached.
            Ui.Close(SignedIn());
            var form = SignedIn();
            try
            {
                // The next start used the cache: no browser was needed.
                Assert.Null(Ui.Get(form, "embeddedLogin"));
                string refresh = (string)Ui.Get(form, "refreshToken");
                // With only 20 seconds left, the token is expected to be renewed before the fetch:
                // the refresh token must change, and the embeddedLogin used for it must not be
                // interactive.
                Ui.Run(() => Ui.Set(form, "tokenExpiresUtc", DateTime.UtcNow.AddSeconds(20)));
                Refresh(form);
                Assert.NotEqual(refresh, (string)Ui.Get(form, "refreshToken"));
                Assert.False(Ui.Run(() => ((EmbeddedLogin)Ui.Get(form, "embeddedLogin")).IsInteractive));
                // A token the server no longer knows gets one 401, a silent renewal and a retry.
                Ui.Run(() => { Ui.Set(form, "accessToken", "revoked"); Ui.Set(form, "tokenExpiresUtc", DateTime.UtcNow.AddHours(1)); });
                // Taken before the retry, so a changed refresh time proves that the fetch after
                // the 401 succeeded.
                var before = Refreshed(form);
                Refresh(form);
                Assert.NotEqual("revoked", (string)Ui.Get(form, "accessToken"));
                Assert.NotEqual(before, Refreshed(form));
                // One event, matching the single event written for this test.
                Assert.Equal("Wydarzenia: 1", Ui.Text(form, "status"));
            }
            finally { Ui.Close(form); }
        }

        /// <summary>Answers every Graph request with the same reply, in place of the form's client.</summary>
        sealed class Reply : HttpMessageHandler
        {
            readonly HttpStatusCode code; readonly string body;
            public Reply(HttpStatusCode code, string body) { this.code = code; this.body = body; }
            /// <summary>
            /// Ignores the request's address and the cancellation token, so even a page link to
            /// another host gets this reply.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
            {
                return Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(body), RequestMessage = request });
            }
        }

        [Fact]
        public void FetchConvertsTimesAndRefusesForeignPagesAndASecond401()
        {
            Ui.Reset();
            var warsaw = TimeZoneInfo.FindSystemTimeZoneById("Europe/Warsaw");
            var start = Today.AddDays(1).AddHours(9);
            // The event carries the Europe/Warsaw zone and a 9:00 wall time for tomorrow.
            Ui.WriteEvents(Ui.Event("Warszawa", start, start.AddHours(1), "Europe/Warsaw"));
            var form = SignedIn();
            try
            {
                // Today has Kind Local, and ConvertTime rejects a Local time paired with a source
                // zone that is not the local one, so the kind is cleared first. For example, on a
                // machine on UTC in winter, 9:00 in Warsaw (UTC+1) is expected to show as 8:00.
                Assert.Equal(TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(start, DateTimeKind.Unspecified), warsaw, TimeZoneInfo.Local), Shown(form).Single().Start);
                // The next-page link points at a host that only begins with graph.microsoft.com,
                // and the form is expected to stop with an error status instead of following it.
                Ui.Run(() => Ui.Set(form, "http", new HttpClient(new Reply(HttpStatusCode.OK, "{\"value\":[],\"@odata.nextLink\":\"https://graph.microsoft.com.example/v1.0/me/calendarView\"}"))));
                Refresh(form);
                Assert.Equal("Microsoft Graph zwrócił niepoprawną stronę wyników.", Ui.Text(form, "status"));
                // Every call, the retry after renewal included, now gets a 401; the form is
                // expected to give up, require an interactive sign-in and show the connect caption
                // again.
                Ui.Run(() => Ui.Set(form, "http", new HttpClient(new Reply(HttpStatusCode.Unauthorized, "{}"))));
                Refresh(form);
                Assert.Equal("Microsoft odrzucił połączenie. Kliknij Odśwież, aby zalogować się ponownie.", Ui.Text(form, "status"));
                Assert.True((bool)Ui.Get(form, "needsUserLogin"));
                Assert.Equal("Połącz z Outlook", Ui.Text(form, "loginButton"));
            }
            finally { Ui.Close(form); }
        }

        [Fact]
        public void RangeChangesRefetchSaveTheDaysAndFollowTodayWhileTheTimerRefreshes()
        {
            Ui.Reset();
            Ui.WriteEvents(string.Join(",", Ui.Event("Dziś", Today.AddHours(10), Today.AddHours(11)),
                Ui.Event("Za tydzień", Today.AddDays(8).AddHours(10), Today.AddDays(8).AddHours(11))));
            var form = SignedIn();
            try
            {
                Assert.Equal("Dziś", Shown(form).Single().Subject);
                // Eight days forward means nine days shown, today included, which brings the day-8
                // event into the range.
                Ui.Run(() => ((NumericUpDown)Ui.Get(form, "daysForward")).Value = 8);
                Ui.WaitFor(() => ((ScheduleSurface)Ui.Get(form, "surface")).Events.Count == 2, "the longer range");
                Assert.Equal(9, Ui.Run(() => ((ScheduleSurface)Ui.Get(form, "surface")).Days));
                // The eighth line of display-config.txt holds the days-forward value.
                Assert.Equal("8", File.ReadAllLines(Path.Combine(Ui.Settings, "display-config.txt"))[7]);
                // Starting on day 8 leaves today's event behind, so only Za tydzień remains.
                Ui.Run(() => ((DateTimePicker)Ui.Get(form, "startPicker")).Value = Today.AddDays(8));
                Ui.WaitFor(() => ((ScheduleSurface)Ui.Get(form, "surface")).Events.Count == 1, "the moved range");
                Assert.Equal("Za tydzień", Shown(form).Single().Subject);
                // Across midnight the picker follows today only while it was left on today.
                Ui.Run(() => { Ui.Set(form, "observedToday", Today.AddDays(-1)); Ui.Call(form, "UpdateClock"); });
                // The picker was moved by hand, so the change of date leaves it on day 8.
                Assert.Equal(Today.AddDays(8), Ui.Run(() => ((DateTimePicker)Ui.Get(form, "startPicker")).Value.Date));
                // Here followToday is forced on while the picker shows yesterday, so the same
                // change of date moves it to today.
                Ui.Run(() => { ((DateTimePicker)Ui.Get(form, "startPicker")).Value = Today.AddDays(-1); Ui.Set(form, "followToday", true); Ui.Set(form, "observedToday", Today.AddDays(-1)); Ui.Call(form, "UpdateClock"); });
                Assert.Equal(Today, Ui.Run(() => ((DateTimePicker)Ui.Get(form, "startPicker")).Value.Date));
                // The refresh timer fetches again by itself.
                var before = Refreshed(form);
                Thread.Sleep(1100);
                // A 200 ms interval lets the timer fire within the wait, and nothing else fetches
                // here, so a changed lastRefreshTime can only come from the timer.
                Ui.Run(() => { var timer = (System.Windows.Forms.Timer)Ui.Get(form, "autoRefreshTimer"); timer.Interval = 200; timer.Start(); });
                Ui.WaitFor(() => !Equals(Ui.Get(form, "lastRefreshTime"), before), "a timer refresh");
            }
            finally { Ui.Close(form); }
        }
    }
}
