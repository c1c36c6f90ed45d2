using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace KalendarzOutlook.Tests
{
    /// <summary>Jobs 14 to 17: the update manifest, downloads, local files, the helper and the startup check.</summary>
    public class UpdateTests
    {
        /// <summary>
        /// The running build. Its hash differs from NewBuild's, which the refusal cases rely on.
        /// </summary>
        static readonly string Current = typeof(CalendarForm).Assembly.Location;
        static string NewBuild { get { return Path.Combine(Ui.Newer, "KalendarzOutlook.exe"); } }

        static void Publish(string name, string text)
        {
            string file = Path.Combine(Ui.Updates, name);
            // Creates subfolders such as chain/ and downloads/ on demand.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        static void Manifest(string name, string version, string hash, string exeUrl)
        {
            // Values are inserted unescaped, so they must be plain version, hash and address text.
            Publish(name, "{\"version\":\"" + version + "\",\"sha256\":\"" + hash + "\",\"exeUrl\":\"" + exeUrl + "\"}");
        }

        /// <summary>A copy of the running build, standing where the program would be installed.</summary>
        static string Installed()
        {
            // A fresh folder per call keeps tests from touching each other's target, plan or
            // backups.
            string folder = Path.Combine(Path.GetTempPath(), "kalendarz-app-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, "KalendarzOutlook.exe");
            File.Copy(Current, target);
            return target;
        }

        static UpdatePlan Plan(string path) { return new JavaScriptSerializer().Deserialize<UpdatePlan>(File.ReadAllText(path)); }

        [Fact]
        public void ManifestIsReadAndEveryFlawRefused()
        {
            Ui.Reset();
            var manifest = new Uri("https://updates.example/downloads/update.json");
            string hash = new string('a', 64);
            // exeUrl is relative, so it is resolved against the manifest address. For example,
            // files/KalendarzOutlook.exe next to downloads/update.json gives
            // downloads/files/KalendarzOutlook.exe.
            var release = ApplicationUpdate.ParseRelease("{\"version\":\"1.29.0.0\",\"sha256\":\"" + hash + "\",\"exeUrl\":\"files/KalendarzOutlook.exe\"}", manifest);
            Assert.Equal(new Version(1, 29, 0, 0), release.Version);
            Assert.Equal("https://updates.example/downloads/files/KalendarzOutlook.exe", release.Download.AbsoluteUri);
            // Each refused manifest keeps its other fields valid, so only one flaw decides the
            // message. The flaws are a non-numeric version, a 64-character hash whose last
            // character is not hexadecimal, a blank address and a plain HTTP address.
            foreach (var refused in new[]
            {
                new[] { "{\"version\":\"v29\",\"sha256\":\"" + hash + "\",\"exeUrl\":\"a.exe\"}", "Serwer zwrócił niepoprawny numer wersji." },
                new[] { "{\"version\":\"1.29\",\"sha256\":\"" + hash.Substring(1) + "g\",\"exeUrl\":\"a.exe\"}", "Brak poprawnej sumy SHA-256 aktualizacji." },
                new[] { "{\"version\":\"1.29\",\"sha256\":\"" + hash + "\",\"exeUrl\":\" \"}", "Brak adresu pliku EXE w aktualizacji." },
                new[] { "{\"version\":\"1.29\",\"sha256\":\"" + hash + "\",\"exeUrl\":\"http://updates.example/a.exe\"}", "Podaj poprawny adres HTTPS pliku update.json." },
            })
                Assert.Equal(refused[1], Assert.Throws<InvalidDataException>(() => ApplicationUpdate.ParseRelease(refused[0], manifest)).Message);
        }

        [Fact]
        public async Task CheckFollowsAtMostFiveHttpsRedirects()
        {
            Ui.Reset();
            Manifest("chain/update.json", "1.29.0.0", new string('b', 64), "KalendarzOutlook.exe");
            // r0 to r3 each point to the next file with a rooted path, and r4 points to
            // update.json relative to its own folder. Starting at r0 therefore takes five
            // redirects before the manifest.
            for (int i = 0; i < 5; i++) Publish("chain/r" + i + ".json.redirect", i == 4 ? "update.json" : "/chain/r" + (i + 1) + ".json");
            // Starting at r-1 adds a sixth hop, one more than allowed.
            Publish("chain/r-1.json.redirect", "https://updates.example/chain/r0.json");
            // A hop to plain HTTP is refused with the manifest-address message rather than
            // followed.
            Publish("chain/plain.json.redirect", "http://updates.example/chain/update.json");
            var release = await ApplicationUpdate.CheckAsync("https://updates.example/chain/r0.json", CancellationToken.None);
            Assert.Equal(new Version(1, 29, 0, 0), release.Version);
            // The download is resolved against the final manifest address after the redirects, not
            // the starting one.
            Assert.Equal("https://updates.example/chain/KalendarzOutlook.exe", release.Download.AbsoluteUri);
            Assert.Equal("Serwer aktualizacji zwrócił zbyt wiele przekierowań.",
                (await Assert.ThrowsAsync<IOException>(() => ApplicationUpdate.CheckAsync("https://updates.example/chain/r-1.json", CancellationToken.None))).Message);
            Assert.Equal("Podaj poprawny adres HTTPS pliku update.json.",
                (await Assert.ThrowsAsync<InvalidDataException>(() => ApplicationUpdate.CheckAsync("https://updates.example/chain/plain.json", CancellationToken.None))).Message);
            // none.json is never published, so the server answers 404.
            Assert.Equal("Serwer aktualizacji zwrócił błąd HTTP 404.",
                (await Assert.ThrowsAsync<IOException>(() => ApplicationUpdate.CheckAsync("https://updates.example/chain/none.json", CancellationToken.None))).Message);
        }

        [Fact]
        public async Task DownloadIsCheckedAndPlannedOrRefusedForAWrongHash()
        {
            Ui.Reset();
            string target = Installed();
            // Published at the update root, where the relative exeUrl of good.json points.
            File.Copy(NewBuild, Path.Combine(Ui.Updates, "KalendarzOutlook.exe"), true);
            Manifest("good.json", "1.29.0.0", ApplicationUpdate.HashFile(NewBuild), "KalendarzOutlook.exe");
            var release = await ApplicationUpdate.CheckAsync("https://updates.example/good.json", CancellationToken.None);
            string planPath = await ApplicationUpdate.PrepareAsync(release, target, CancellationToken.None);
            var plan = Plan(planPath);
            // Comparing both arrays in one assertion shows every plan field at once when one
            // differs. The plan records the current process as the one to wait for.
            Assert.Equal(new object[] { "1.29.0.0", target, ApplicationUpdate.HashFile(target), ApplicationUpdate.HashFile(NewBuild), Process.GetCurrentProcess().Id },
                new object[] { plan.Version, plan.Target, plan.OriginalHash, plan.NewHash, plan.ProcessId });
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(planPath), "updater.exe")));
            // bad.json claims the running build's hash, which the downloaded NewBuild does not
            // have.
            Manifest("bad.json", "1.29.0.0", ApplicationUpdate.HashFile(Current), "KalendarzOutlook.exe");
            release = await ApplicationUpdate.CheckAsync("https://updates.example/bad.json", CancellationToken.None);
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => ApplicationUpdate.PrepareAsync(release, target, CancellationToken.None));
            Assert.Equal("Pobrany plik ma niepoprawną sumę kontrolną. Aktualizacja została przerwana.", error.Message);
            // Both preparations share the parent of the first plan's folder, and one candidate.exe
            // is found there in all.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Path.GetDirectoryName(planPath)), "candidate.exe", SearchOption.AllDirectories));
        }

        [Fact]
        public void LocalUpdateTakesTheNewBuildFromAZipOrExeAndRefusesTheRest()
        {
            Ui.Reset();
            string target = Installed(), folder = Path.GetDirectoryName(target), stage = Path.Combine(folder, "stage");
            string zip = Path.Combine(folder, "update.zip"), empty = Path.Combine(folder, "empty.zip");
            // update.zip holds the exe at its root, while empty.zip holds it only under bin/,
            // which is refused.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntryFromFile(NewBuild, "KalendarzOutlook.exe");
            using (var archive = ZipFile.Open(empty, ZipArchiveMode.Create)) archive.CreateEntryFromFile(NewBuild, "bin/KalendarzOutlook.exe");
            Assert.Equal("1.29.0.0", Plan(ApplicationUpdate.PrepareLocal(zip, target, CancellationToken.None, stage)).Version);
            Assert.Equal(ApplicationUpdate.HashFile(NewBuild), Plan(ApplicationUpdate.PrepareLocal(NewBuild, target, CancellationToken.None, stage)).NewHash);
            // The .txt copy has the same ZIP content as the accepted package, so only its name
            // sets it apart.
            File.Copy(zip, Path.ChangeExtension(zip, ".txt"));
            foreach (var refused in new[]
            {
                new[] { empty, "Paczka nie zawiera pliku KalendarzOutlook.exe." },
                new[] { Current, "Wybrany plik nie jest nowszy od uruchomionej wersji aplikacji." },
                new[] { Path.ChangeExtension(zip, ".txt"), "Wybierz paczkę ZIP lub plik EXE." },
            })
                Assert.Equal(refused[1], Assert.Throws<InvalidDataException>(() => ApplicationUpdate.PrepareLocal(refused[0], target, CancellationToken.None, stage)).Message);
            Assert.Equal(2, Directory.GetFiles(stage, "candidate.exe", SearchOption.AllDirectories).Length);
        }

        /// <summary>Plans the new build for target and runs the helper as StartHelper does, from the program's own copy.</summary>
        static Process Helper(string target, Action<UpdatePlan> change)
        {
            // The stage folder sits beside the target, inside that test's private folder.
            string planPath = ApplicationUpdate.PrepareLocal(NewBuild, target, CancellationToken.None, Path.Combine(Path.GetDirectoryName(target), "stage"));
            var plan = Plan(planPath);
            // The plan waits for the process that made it; here that is the test runner, so it
            // names one that has ended.
            using (var ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { ended.WaitForExit(); plan.ProcessId = ended.Id; }
            // The caller's change is applied after the process id is replaced, so it can alter any
            // field. The plan is then written back over the prepared one.
            change(plan);
            File.WriteAllText(planPath, new JavaScriptSerializer().Serialize(plan));
            string updater = Path.Combine(Path.GetDirectoryName(planPath), "updater.exe");
            // The program itself acts as the helper, copied next to the plan where PrepareAsync
            // also places updater.exe.
            File.Copy(Current, updater, true);
            // Started under mono with the plan path and not awaited; the caller owns and disposes
            // the process.
            return Process.Start(new ProcessStartInfo("mono", "\"" + updater + "\" --apply-update \"" + planPath + "\"") { UseShellExecute = false });
        }

        static bool Running(string target)
        {
            // pgrep -f matches against whole command lines and exits with 0 when any process
            // matches. The output is read to the end before waiting, so the redirected pipe cannot
            // fill up.
            using (var search = Process.Start(new ProcessStartInfo("pgrep", "-f \"" + target + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                search.StandardOutput.ReadToEnd();
                search.WaitForExit();
                return search.ExitCode == 0;
            }
        }

        /// <summary>
        /// Ends every process whose command line contains the target path.
        /// </summary>
        static void Stop(string target) { using (var kill = Process.Start("pkill", "-f \"" + target + "\"")) kill.WaitForExit(); }

        [Fact]
        public void HelperSwapsTheExeKeepsTheOldOneAndStartsTheNewOrRollsBack()
        {
            Ui.Reset();
            string target = Installed(), original = ApplicationUpdate.HashFile(target);
            try
            {
                // An unchanged plan must finish within a minute.
                using (var helper = Helper(target, plan => { }))
                    Assert.True(helper.WaitForExit(60000));
                Assert.Equal(ApplicationUpdate.HashFile(NewBuild), ApplicationUpdate.HashFile(target));
                // The replaced build is kept as previous.exe somewhere under the target's folder,
                // and it has the original hash.
                Assert.Equal(original, ApplicationUpdate.HashFile(Directory.GetFiles(Path.GetDirectoryName(target), "previous.exe", SearchOption.AllDirectories)[0]));
                Ui.WaitFor(() => Running(target), "the new version to start");
                Stop(target);

                // Restores the running build so the second plan starts from the same original.
                File.Copy(Current, target, true);
                // With NewHash set to the original hash, the expected hash no longer matches the
                // planned build. The test expects the old version to be running again afterwards.
                using (var helper = Helper(target, plan => plan.NewHash = plan.OriginalHash))
                {
                    Ui.WaitFor(() => Running(target), "the old version to start again");
                    Assert.Equal(original, ApplicationUpdate.HashFile(target));
                    // The helper is expected to be still running once the old version is back, so
                    // it is killed here.
                    Assert.False(helper.HasExited);
                    helper.Kill();
                }
            }
            finally { Stop(target); }
        }

        [Fact]
        public void StartupCheckAnnouncesANewerReleaseAndAManualCheckFindsTheCurrentOne()
        {
            Ui.Reset();
            // Version 1.29 is newer than the running build, so the window's start-up check
            // announces it.
            Manifest("downloads/update.json", "1.29.0.0", new string('c', 64), "KalendarzOutlook.exe");
            var form = Ui.Open();
            try
            {
                var item = (ToolStripMenuItem)Ui.Get(form, "serverUpdateItem");
                // The menu item, the tray text and the balloon flag all change once the
                // announcement arrives.
                Ui.WaitFor(() => item.Text == "Dostępna wersja v29 — pobierz…", "the announcement");
                Assert.Equal("Kalendarz Outlook — dostępna v29", Ui.Run(() => ((NotifyIcon)Ui.Get(form, "trayIcon")).Text));
                Assert.True((bool)Ui.Get(form, "updateBalloonActive"));
                // Republishing as 1.28 leaves nothing newer for the manual check to offer.
                Manifest("downloads/update.json", "1.28.0.0", new string('c', 64), "KalendarzOutlook.exe");
                // Posted rather than run, because the click opens a modal box that would keep Run
                // from returning until it closed.
                Ui.Post(() => item.PerformClick());
                var message = Ui.Dialog<Form>("Aktualizacja");
                Ui.Run(() => message.Close());
                // The item's text returning to its idle label and updatingApplication falling back
                // to false mark the end of the check.
                Ui.WaitFor(() => item.Text == "Sprawdź na serwerze" && !(bool)Ui.Get(form, "updatingApplication"), "the check to end");
                // The closed message box does not block the next check.
                Ui.Post(() => item.PerformClick());
                message = Ui.Dialog<Form>("Aktualizacja");
                Ui.Run(() => message.Close());
            }
            finally { Ui.Close(form); }
        }
    }
}
