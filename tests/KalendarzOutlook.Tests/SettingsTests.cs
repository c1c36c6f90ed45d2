/*
 * Covers SettingsDialog as the form's private ShowSettings opens it. Each test changes controls,
 * clicks OK and checks the results in display-config.txt, update-server.txt and the current user's
 * Run registry key, and then again in a reopened form. A second save with a plain http update
 * server is expected to be refused as a whole. The language test switches the open form between
 * three languages and checks the captions, the tray, the update notice and a newly built dialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace KalendarzOutlook.Tests
{
    /// <summary>Jobs 8 and 9: the settings dialog as ShowSettings uses it, and the language.</summary>
    public class SettingsTests
    {
        static SettingsDialog OpenSettings(CalendarForm form)
        {
            Ui.Post(() => Ui.Call(form, "ShowSettings"));
            return Ui.Dialog<SettingsDialog>();
        }

        static void Save(SettingsDialog dialog, Action<SettingsDialog> change)
        {
            // The change and the OK click run together; a dialog that is hidden or already
            // disposed counts as closed.
            Ui.Run(() => { change(dialog); ((Button)dialog.AcceptButton).PerformClick(); });
            Ui.WaitFor(() => dialog.IsDisposed || !dialog.Visible, "the dialog to close");
        }

        static T Field<T>(SettingsDialog dialog, string name) { return (T)Ui.Get(dialog, name); }

        [Fact]
        public void EverySettingIsSavedAndReadBackAtTheNextStartButAPlainHttpServerIsRefused()
        {
            Ui.Reset();
            var form = Ui.Open();
            try
            {
                Save(OpenSettings(form), d =>
                {
                    Field<ComboBox>(d, "theme").SelectedIndex = 1;
                    Field<ComboBox>(d, "view").SelectedIndex = 1;
                    Field<ComboBox>(d, "colors").SelectedIndex = 2;
                    Field<CheckBox>(d, "descriptions").Checked = false;
                    Field<NumericUpDown>(d, "fontSize").Value = 12;
                    Field<CheckBox>(d, "bold").Checked = true;
                    Field<ComboBox>(d, "refresh").SelectedValue = 15;
                    Field<NumericUpDown>(d, "days").Value = 3;
                    Field<CheckBox>(d, "automaticStartup").Checked = true;
                    Field<CheckBox>(d, "autoScrollEnabled").Checked = true;
                    Field<NumericUpDown>(d, "autoScrollSeconds").Value = 20;
                    Field<ComboBox>(d, "scrollMode").SelectedIndex = 1;
                    // The server is typed with spaces around it and is expected back trimmed.
                    Field<TextBox>(d, "updateServer").Text = " https://updates.example/other/update.json ";
                });
                // Twelve lines, one per setting; the colour is stored as its ARGB number, and the
                // eighth line holds the 3 days.
                Assert.Equal(new[] { "True", "True", Color.LightGoldenrodYellow.ToArgb().ToString(), "False", "12", "True", "15", "3", "False", "True", "20", "True" },
                    File.ReadAllLines(Path.Combine(Ui.Settings, "display-config.txt")));
                Assert.Equal("https://updates.example/other/update.json", File.ReadAllText(Path.Combine(Ui.Settings, "update-server.txt")));
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Equal("\"" + Path.GetFullPath(Application.ExecutablePath) + "\"", run.GetValue("KalendarzOutlook"));
                Ui.Close(form);

                form = Ui.Open();
                var surface = (ScheduleSurface)Ui.Get(form, "surface");
                var scroll = (CalendarAutoScroll)Ui.Get(form, "calendarAutoScroll");
                // After the reopen, the surface shows 4 days for the saved 3 because today counts
                // too, and the refresh period reads back as 15 minutes.
                Assert.Equal(new object[] { false, true, true, Color.LightGoldenrodYellow.ToArgb(), false, 12f, true, 15, 4, true, 20, true },
                    Ui.Run(() => new object[] { surface.DarkTheme, surface.ListView, surface.AlternatingColors, surface.CustomColor.ToArgb(), surface.ShowDescriptions,
                        surface.EventFontSize, surface.BoldEvents, Ui.Get(form, "RefreshMinutes"), surface.Days, scroll.Enabled, scroll.IntervalSeconds, scroll.Smooth }));
                var dialog = OpenSettings(form);
                Assert.Equal(true, Ui.Run(() => dialog.AutomaticStartup));
                // This save uses a plain http server, so a message titled Ustawienia is expected,
                // and none of its three changes may be kept, as the checks below show.
                Save(dialog, d => { Field<NumericUpDown>(d, "days").Value = 9; Field<CheckBox>(d, "automaticStartup").Checked = false; Field<TextBox>(d, "updateServer").Text = "http://updates.example/update.json"; });
                var message = Ui.Dialog<Form>("Ustawienia");
                Ui.Run(() => message.Close());
                Assert.Equal("https://updates.example/other/update.json", ApplicationUpdate.ReadServer());
                Assert.Equal("3", File.ReadAllLines(Path.Combine(Ui.Settings, "display-config.txt"))[7]);
                Assert.Equal(true, WindowsStartup.ReadPreference());
                // The test turns the Run entry off again and checks that ReadPreference follows.
                WindowsStartup.SetEnabled(false);
                Assert.Equal(false, WindowsStartup.ReadPreference());
            }
            finally { Ui.Close(form); }
        }

        [Fact]
        public void LanguageChangesTheOpenWindowTrayAndNextDialogsAtOnceAndIsKept()
        {
            Ui.Reset();
            var form = Ui.Open();
            try
            {
                // The status is set by hand and an update to 1.29 is announced, so the count, the
                // update menu item and the tray tooltip all hold text that must be rebuilt; the
                // version shows as v29.
                Ui.Run(() => { ((Label)Ui.Get(form, "status")).Text = "Wydarzenia: 3"; Ui.Call(form, "NotifyStartupUpdate", new UpdateRelease { Version = new Version(1, 29) }); });
                var tray = (NotifyIcon)Ui.Get(form, "trayIcon");
                // A new ClientIdDialog is built on each read to show that dialogs opened after the
                // switch use the new language.
                Func<string[]> texts = () => Ui.Run(() => new[] { form.Text, Ui.Text(form, "loginButton"), Ui.Text(form, "status"), tray.ContextMenuStrip.Items[0].Text,
                    ((ToolStripMenuItem)Ui.Get(form, "serverUpdateItem")).Text, tray.ContextMenuStrip.Items[2].Text, tray.Text, new ClientIdDialog("", "", "").Text });
                // Index 2 is expected to be English and index 3 German.
                Save(OpenSettings(form), d => Field<ComboBox>(d, "language").SelectedIndex = 2);
                Assert.Equal(new[] { "Outlook Calendar", "Connect to Outlook", "Events: 3", "Open calendar", "Version available v29 — download…", "Full screen",
                    "Outlook Calendar — available v29", "Microsoft configuration" }, texts());
                Save(OpenSettings(form), d => Field<ComboBox>(d, "language").SelectedIndex = 3);
                Assert.Equal(new[] { "Outlook-Kalender", "Mit Outlook verbinden", "Termine: 3", "Kalender öffnen", "Verfügbare Version v29 — herunterladen…", "Vollbild",
                    "Outlook-Kalender — verfügbar v29", "Microsoft-Konfiguration" }, texts());
                Assert.Equal("de", File.ReadAllText(Path.Combine(Ui.Settings, "language.txt")));
                L.Use("pl");
                L.Load(null);
                // The saved choice de is expected to win over the earlier L.Use("pl").
                Assert.Equal("de", L.Code);
                Save(OpenSettings(form), d => Field<ComboBox>(d, "language").SelectedIndex = 1);
                // Index 1 brings Polish back, and the status count is rebuilt in Polish as well.
                Assert.Equal("Połącz z Outlook", Ui.Text(form, "loginButton"));
                Assert.Equal("Wydarzenia: 3", Ui.Text(form, "status"));
            }
            finally { Ui.Close(form); }
        }
    }
}
