/*
 * Checks the program's start on the shared UI thread: the browser libraries extracted by
 * SingleFile.Prepare, the calendar window's initial controls and running clock, and that the
 * restore message sent by a second copy shows a hidden window again.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace KalendarzOutlook.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartOpensTheCalendarWindowWithItsControlsAndTheExtractedBrowser()
        {
            Ui.Reset();
            // These files must already be in the library folder, because Ui's start prepares them
            // before any form opens.
            foreach (string name in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "WebView2-LICENSE.txt", "WebView2-NOTICE.txt" })
                Assert.True(File.Exists(Path.Combine(SingleFile.LibraryFolder, name)), name);
            var form = Ui.Open();
            try
            {
                Assert.Equal("Kalendarz Outlook", Ui.Run(() => form.Text));
                Assert.Equal("Połącz z Outlook", Ui.Text(form, "loginButton"));
                Assert.False(Ui.Run(() => ((Button)Ui.Get(form, "refreshButton")).Enabled));
                Assert.Equal(DateTime.Today, Ui.Run(() => ((DateTimePicker)Ui.Get(form, "startPicker")).Value.Date));
                Assert.Equal(5m, Ui.Run(() => ((NumericUpDown)Ui.Get(form, "daysForward")).Value));
                // The surface starts with six days while daysForward starts at five.
                Assert.Equal(6, Ui.Run(() => ((ScheduleSurface)Ui.Get(form, "surface")).Days));
                string clock = Ui.Text(form, "clockLabel");
                Assert.Matches(@"^\d\d:\d\d:\d\d$", clock);
                // A changed text proves the clock timer is running; WaitFor allows up to 40
                // seconds.
                Ui.WaitFor(() => ((Label)Ui.Get(form, "clockLabel")).Text != clock, "the clock to tick");
            }
            finally { Ui.Close(form); }
        }

        [Fact]
        public void RestoreMessageFromASecondCopyBringsTheHiddenWindowBack()
        {
            Ui.Reset();
            int restore = (int)Ui.Get(typeof(Program), "RestoreMessage");
            // Windows numbers registered window messages from 0xC000 to 0xFFFF.
            Assert.InRange(restore, 0xC000, 0xFFFF);
            var form = Ui.Open();
            try
            {
                Ui.Run(() => form.Hide());
                // WndProc is called directly through reflection, as if the message had arrived
                // from another process.
                Ui.Run(() => Ui.Call(form, "WndProc", Message.Create(form.Handle, restore, IntPtr.Zero, IntPtr.Zero)));
                Assert.True(Ui.Run(() => form.Visible));
            }
            finally { Ui.Close(form); }
        }
    }
}
