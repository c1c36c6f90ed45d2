/*
 * Checks the window behaviour of CalendarForm. The arithmetic of CalendarAutoScroll.NextPosition
 * and of MonitorPlacement is first tested directly with fixed sizes, and then the same parts are
 * driven on a live form. Full screen is switched through ProcessCmdKey and the tray menu, and the
 * monitor choice is read back from monitor-config.txt after the form is reopened. Tray items and
 * dialogs are found by their Polish captions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace KalendarzOutlook.Tests
{
    /// <summary>Jobs 10 to 13: auto-scroll, display and full screen, the tray and About.</summary>
    public class DisplayTests
    {
        static ToolStripItem TrayItem(CalendarForm form, string text)
        {
            // Single fails the test when no tray item, or more than one, has the caption, so a
            // renamed entry shows up here.
            return Ui.Run(() => ((NotifyIcon)Ui.Get(form, "trayIcon")).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text));
        }

        [Fact]
        public void AutoScrollJumpsDownReturnsToTheTopAndWaitsAFullIntervalAfterTheUser()
        {
            var positions = new List<int> { 0 };
            // With content 1800 px tall and a 500 px view, each jump is 400 px. From 1200 a full
            // jump would pass the bottom at 1800 − 500 = 1300, so it stops there, and from the
            // bottom the next step wraps back to 0.
            for (int i = 0; i < 5; i++) positions.Add(CalendarAutoScroll.NextPosition(positions.Last(), 1800, 500));
            Assert.Equal(new[] { 0, 400, 800, 1200, 1300, 0 }, positions);
            // Content no taller than the view leaves nothing to scroll, so the position stays at
            // 0.
            Assert.Equal(0, CalendarAutoScroll.NextPosition(0, 500, 500));

            Ui.Reset();
            var form = Ui.Open();
            try
            {
                var scroll = (Panel)Ui.Get(form, "scroll");
                var surface = (ScheduleSurface)Ui.Get(form, "surface");
                var auto = (CalendarAutoScroll)Ui.Get(form, "calendarAutoScroll");
                Func<int> position = () => Ui.Run(() => -scroll.AutoScrollPosition.Y);
                // One event gives the surface content to scroll; the view starts at the top, and
                // auto-scroll is turned on with a 3-second interval and no smooth movement.
                Ui.Run(() => { surface.Events = new List<CalendarEvent> { new CalendarEvent { Subject = "x", Start = DateTime.Today, End = DateTime.Today.AddHours(1) } }; scroll.AutoScrollPosition = Point.Empty; auto.Configure(true, 3, false); });
                Thread.Sleep(1500);
                // The click comes 1.5 s into the 3 s wait. Two seconds later, which is 3.5 s after
                // setup but only 2 s after the click, the view must still be at the top, so the
                // click restarts the full interval.
                Ui.Run(() => Ui.Call(surface, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)));
                Thread.Sleep(2000);
                Assert.Equal(0, position());
                // The first jump is expected to land exactly where NextPosition puts it for the
                // panel's real sizes.
                int expected = Ui.Run(() => CalendarAutoScroll.NextPosition(0, scroll.DisplayRectangle.Height, scroll.ClientSize.Height));
                Assert.True(expected > 0);
                Ui.WaitFor(() => -scroll.AutoScrollPosition.Y != 0, "a jump", 6);
                Assert.Equal(expected, position());
                // Smooth mode with a 1-second interval must still end at the position of the next
                // jump.
                Ui.Run(() => auto.Configure(true, 1, true));
                Ui.WaitFor(() => -scroll.AutoScrollPosition.Y == CalendarAutoScroll.NextPosition(expected, scroll.DisplayRectangle.Height, scroll.ClientSize.Height), "a smooth move", 5);
            }
            finally { Ui.Close(form); }
        }

        [Fact]
        public void FullScreenFollowsF11EscAndTheTrayAndTheMonitorChoiceIsKept()
        {
            var primary = new MonitorInfo("\\\\.\\DISPLAY1", true, new Rectangle(0, 0, 1920, 1080), new Rectangle(0, 0, 1920, 1040));
            var second = new MonitorInfo("\\\\.\\DISPLAY2", false, new Rectangle(1920, 0, 1280, 1024), new Rectangle(1920, 0, 1280, 984));
            var third = new MonitorInfo("\\\\.\\DISPLAY3", false, new Rectangle(3200, 0, 1280, 1024), new Rectangle(3200, 0, 1280, 984));
            var all = new[] { primary, second, third };
            // With an empty or unknown saved name, the second monitor, which is not the primary,
            // is expected. Names match regardless of case, as display3 shows; a lone primary is
            // used even when another monitor was saved, and an empty list gives null.
            Assert.Same(second, MonitorPlacement.SelectMonitor(all, ""));
            Assert.Same(third, MonitorPlacement.SelectMonitor(all, "\\\\.\\display3"));
            Assert.Same(second, MonitorPlacement.SelectMonitor(all, "\\\\.\\DISPLAY9"));
            Assert.Same(primary, MonitorPlacement.SelectMonitor(new[] { primary }, "\\\\.\\DISPLAY2"));
            Assert.Null(MonitorPlacement.SelectMonitor(new MonitorInfo[0], ""));
            // Centring 1000×700 in 1920×1040 gives (1920 − 1000) / 2 = 460 and (1040 − 700) / 2 =
            // 170; a size larger than the working area gets the whole area.
            Assert.Equal(new Rectangle(460, 170, 1000, 700), MonitorPlacement.CenterBounds(primary.WorkingArea, new Size(1000, 700)));
            Assert.Equal(new Rectangle(1920, 0, 1280, 984), MonitorPlacement.CenterBounds(second.WorkingArea, new Size(1400, 1000)));

            Ui.Reset();
            var form = Ui.Open();
            try
            {
                var placement = (MonitorPlacement)Ui.Get(form, "monitorPlacement");
                var windowed = Ui.Run(() => form.Bounds);
                var screen = Ui.Run(() => Screen.PrimaryScreen);
                var scroll = (Panel)Ui.Get(form, "scroll");
                var surface = (ScheduleSurface)Ui.Get(form, "surface");
                // The grid follows the window's new width.
                Func<bool> fits = () => surface.Width == Math.Max(scroll.Width - SystemInformation.VerticalScrollBarWidth - 2, 72 + surface.Days * 150);
                // ProcessCmdKey is called directly with an empty message; F11 is expected to
                // remove the border and cover the primary screen's full bounds, not just its
                // working area.
                Ui.Run(() => Ui.Call(form, "ProcessCmdKey", new Message(), Keys.F11));
                Assert.Equal(new object[] { true, FormBorderStyle.None, screen.Bounds, true }, Ui.Run(() => new object[] { placement.IsFullscreen, form.FormBorderStyle, form.Bounds, fits() }));
                Ui.Run(() => Ui.Call(form, "ProcessCmdKey", new Message(), Keys.Escape));
                // Esc must restore the border and the exact windowed bounds taken before full
                // screen.
                Assert.Equal(new object[] { false, FormBorderStyle.Sizable, windowed, true }, Ui.Run(() => new object[] { placement.IsFullscreen, form.FormBorderStyle, form.Bounds, fits() }));
                Ui.Run(() => TrayItem(form, "Pełny ekran").PerformClick());
                Assert.True(Ui.Run(() => placement.IsFullscreen));
                Ui.Run(() => { Ui.Call(placement, "ChooseMonitor", screen.DeviceName); placement.SetStartFullscreen(true); });
                // monitor-config.txt holds the device name on its first line and the
                // start-in-full-screen flag on its second.
                Assert.Equal(new[] { screen.DeviceName, "True" }, File.ReadAllLines(Path.Combine(Ui.Settings, "monitor-config.txt")));
                Ui.Close(form);
                form = Ui.Open();
                // The reopened form is expected to start in full screen on the chosen screen.
                Assert.True(Ui.Run(() => ((MonitorPlacement)Ui.Get(form, "monitorPlacement")).IsFullscreen && form.Bounds == screen.Bounds));
            }
            finally { Ui.Close(form); }
        }

        [Fact]
        public void ClosingHidesToTheTrayOpenBringsItBackAndExitEndsIt()
        {
            Ui.Reset();
            var form = Ui.Open();
            // Closing hides the window rather than disposing it, so the tray can show it again;
            // only the tray's exit item disposes it.
            Ui.Run(() => form.Close());
            Assert.False(Ui.Run(() => form.IsDisposed || form.Visible));
            Ui.Run(() => TrayItem(form, "Otwórz kalendarz").PerformClick());
            Assert.True(Ui.Run(() => form.Visible));
            Ui.Run(() => TrayItem(form, "Zakończ aplikację").PerformClick());
            Assert.True(Ui.Run(() => form.IsDisposed));
        }

        [Fact]
        public void AboutShowsTheVersionAndAuthorAndExplainsALinkThatCannotOpen()
        {
            Ui.Reset();
            var form = Ui.Open();
            try
            {
                Ui.Post(() => TrayItem(form, "O aplikacji").PerformClick());
                var about = Ui.Dialog<AboutDialog>();
                // The About dialog's first four texts are checked in order: the name, the version,
                // the author caption and the author.
                var texts = Ui.Run(() => about.Controls.OfType<FlowLayoutPanel>().Single().Controls.Cast<Control>().Select(c => c.Text).ToList());
                Assert.Equal(new[] { "Kalendarz Outlook", "Wersja v28", "Autor aplikacji", "Example Software Service" }, texts.Take(4));
                var link = Ui.Run(() => about.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<LinkLabel>().Single());
                // The link is clicked through its protected handler, and a window titled Strona
                // autora is expected in place of the page; the test closes both windows itself.
                Ui.Post(() => Ui.Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0])));
                var box = Ui.Dialog<Form>("Strona autora");
                Ui.Run(() => { box.Close(); about.Close(); });
            }
            finally { Ui.Close(form); }
        }
    }
}
