/*
 * Updates the application in two stages: a release is either read from an HTTPS JSON manifest and
 * downloaded, or copied from a local ZIP or EXE, into a fresh per-update staging folder.
 * PreparePlan then checks the candidate, writes update-plan.json and copies the running executable
 * beside it as updater.exe. StartHelper launches that copy with the plan path, and Apply, running
 * inside the copy, waits for the old process to exit, swaps the executable with a backup and
 * relaunches it. Every failure before the swap throws and deletes the staged candidate, and a
 * failed swap restores the backup and restarts the application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace KalendarzOutlook
{
    /// <summary>
    /// Secure application update checks and a one-time executable replacement.
    /// </summary>
    internal static class ApplicationUpdate
    {
        internal const string DefaultServer = "https://updates.example/downloads/update.json";

        /// <summary>
        /// The override lives in the roaming profile, so it applies per user and survives
        /// reinstalling the executable.
        /// </summary>
        private static string ServerFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KalendarzOutlook", "update-server.txt"); }
        }

        public static string ReadServer()
        {
            try
            {
                // The stored text is trimmed but not validated here, because SaveServer validates
                // it before writing.
                return File.Exists(ServerFile) ? File.ReadAllText(ServerFile).Trim() : DefaultServer;
            }
            catch (IOException) { return DefaultServer; }
            catch (UnauthorizedAccessException) { return DefaultServer; }
        }

        public static void SaveServer(string value)
        {
            // A blank value skips the HTTPS check and is still saved. Any other value must pass
            // HttpsUri or the method throws before touching the file.
            if (!string.IsNullOrWhiteSpace(value)) HttpsUri(value, null);
            // Saving the value that is already in effect writes nothing.
            if (value == ReadServer()) return;
            Directory.CreateDirectory(Path.GetDirectoryName(ServerFile));
            // The text is written to a sibling file and then swapped in with File.Replace or
            // File.Move, so a failed write never leaves a half-written server file.
            var path = ServerFile + ".new";
            File.WriteAllText(path, value);
            if (File.Exists(ServerFile)) File.Replace(path, ServerFile, null);
            else File.Move(path, ServerFile);
        }

        internal static Uri HttpsUri(string value, Uri relativeTo)
        {
            Uri uri;
            var valid = relativeTo == null
                ? Uri.TryCreate(value, UriKind.Absolute, out uri)
                : Uri.TryCreate(relativeTo, value, out uri);
            if (!valid || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host) ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
            {
                throw new InvalidDataException(L.T("Podaj poprawny adres HTTPS pliku update.json."));
            }
            return uri;
        }

        public static async Task<UpdateRelease> CheckAsync(string server, CancellationToken cancellation)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // The linked source adds a 30-second limit on top of the caller's token. The
                // registration disposes the client on cancellation, which aborts an in-flight
                // request or read.
                linked.CancelAfter(TimeSpan.FromSeconds(30));
                using (var client = CreateClient())
                using (linked.Token.Register(() => client.Dispose()))
                using (var response = await GetAsync(client, HttpsUri(server, null), linked.Token))
                using (var source = await response.Content.ReadAsStreamAsync())
                using (var bounded = new MemoryStream())
                {
                    await source.CopyToAsync(bounded, 81920, linked.Token);
                    // RequestMessage.RequestUri is the URI of the last redirect hop, so a relative
                    // exeUrl resolves against the final manifest location rather than the
                    // configured one.
                    return ParseRelease(Encoding.UTF8.GetString(bounded.ToArray()), response.RequestMessage.RequestUri);
                }
            }
        }

        /// <summary>
        /// A manifest is accepted only with a parsable "version", a 64-character hex "sha256" and a
        /// non-blank "exeUrl" that resolves to an HTTPS address. Anything else throws
        /// InvalidDataException.
        /// </summary>
        internal static UpdateRelease ParseRelease(string text, Uri manifestUri)
        {
            var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            Version version;
            if (values == null || !Version.TryParse(MicrosoftToken.Get(values, "version"), out version))
                throw new InvalidDataException(L.T("Serwer zwrócił niepoprawny numer wersji."));
            var hash = MicrosoftToken.Get(values, "sha256");
            if (hash.Length != 64 || !System.Text.RegularExpressions.Regex.IsMatch(hash, @"\A[0-9a-fA-F]{64}\z"))
                throw new InvalidDataException(L.T("Brak poprawnej sumy SHA-256 aktualizacji."));
            var exeUrl = MicrosoftToken.Get(values, "exeUrl");
            if (string.IsNullOrWhiteSpace(exeUrl))
                throw new InvalidDataException(L.T("Brak adresu pliku EXE w aktualizacji."));
            return new UpdateRelease { Version = version, Hash = hash, Download = HttpsUri(exeUrl, manifestUri) };
        }

        private static HttpClient CreateClient()
        {
            // Automatic redirects are off so that GetAsync can check that every hop stays on
            // HTTPS.
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            client.Timeout = TimeSpan.FromMinutes(5);
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            return client;
        }

        private static async Task<HttpResponseMessage> GetAsync(HttpClient client, Uri uri, CancellationToken cancellation)
        {
            // The first request plus at most five redirects are followed. If the sixth response is
            // still a redirect, the loop ends and the "too many redirects" error is thrown.
            for (var redirects = 0; redirects <= 5; redirects++)
            {
                var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation);
                var code = (int)response.StatusCode;
                // A 3xx response without a Location header is not treated as a redirect. It falls
                // through to the status check and throws.
                if (code >= 300 && code < 400 && response.Headers.Location != null)
                {
                    // The redirect response is disposed even when the new location fails
                    // validation.
                    try { uri = HttpsUri(response.Headers.Location.ToString(), uri); }
                    finally { response.Dispose(); }
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                {
                    response.Dispose();
                    throw new IOException(L.T("Serwer aktualizacji zwrócił błąd HTTP ") + code + ".");
                }
                // The caller owns the returned response and must dispose it.
                return response;
            }
            throw new IOException(L.T("Serwer aktualizacji zwrócił zbyt wiele przekierowań."));
        }

        public static async Task<string> PrepareAsync(UpdateRelease release, string target, CancellationToken cancellation)
        {
            var folder = CreateFolder();
            var candidate = Path.Combine(folder, "candidate.exe");
            try
            {
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    // Downloads get five minutes, against 30 seconds for the manifest, and the
                    // caller's token can still cancel earlier.
                    linked.CancelAfter(TimeSpan.FromMinutes(5));
                    using (var client = CreateClient())
                    using (linked.Token.Register(() => client.Dispose()))
                    using (var response = await GetAsync(client, release.Download, linked.Token))
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write))
                    {
                        await source.CopyToAsync(output, 81920, linked.Token);
                    }
                }
                // The download must match the manifest's hash and version exactly before a plan is
                // written.
                ValidateCandidate(candidate, release.Version, release.Hash);
                return PreparePlan(candidate, target);
            }
            catch
            {
                // Only the candidate is removed on failure. The staging folder itself is left
                // behind.
                if (File.Exists(candidate)) File.Delete(candidate);
                throw;
            }
        }

        private static string CreateFolder(string stagingRoot = null)
        {
            var root = stagingRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KalendarzOutlook", "Updates");
            // Each update gets its own GUID-named folder, so concurrent or repeated preparations
            // never share files.
            var folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A local file has no manifest, so only the product name, version and write-access checks
        /// in PreparePlan apply to it. The file extension alone decides how the source is read, and
        /// any other extension throws after the empty candidate is created, which the catch then
        /// deletes.
        /// </summary>
        public static string PrepareLocal(string source, string target, CancellationToken cancellation, string stagingRoot = null)
        {
            var folder = CreateFolder(stagingRoot);
            var candidate = Path.Combine(folder, "candidate.exe");
            try
            {
                using (FileStream input = File.OpenRead(source), output = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write))
                {
                    if (Path.GetExtension(source).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        // leaveOpen is true because the outer using statement already owns input.
                        using (var archive = new ZipArchive(input, ZipArchiveMode.Read, true))
                        {
                            ZipArchiveEntry app = null;
                            foreach (var entry in archive.Entries)
                            {
                                var path = entry.FullName.Replace('\\', '/');
                                // Only an entry named KalendarzOutlook.exe at the archive root,
                                // with or without "./", is accepted, and nested copies are
                                // ignored. Backslashes are normalised first, so
                                // "KalendarzOutlook.exe" stored with either separator matches.
                                if (path != "KalendarzOutlook.exe" && path != "./KalendarzOutlook.exe") continue;
                                if (app != null) throw new InvalidDataException(L.T("Paczka zawiera więcej niż jeden plik aplikacji."));
                                app = entry;
                            }
                            if (app == null) throw new InvalidDataException(L.T("Paczka nie zawiera pliku KalendarzOutlook.exe."));
                            using (var body = app.Open()) { CopyFile(body, output, cancellation); }
                        }
                    }
                    else if (Path.GetExtension(source).Equals(".exe", StringComparison.OrdinalIgnoreCase)) CopyFile(input, output, cancellation);
                    else throw new InvalidDataException(L.T("Wybierz paczkę ZIP lub plik EXE."));
                }
                return PreparePlan(candidate, target);
            }
            catch
            {
                if (File.Exists(candidate)) File.Delete(candidate);
                throw;
            }
        }

        private static void CopyFile(Stream input, Stream output, CancellationToken cancellation)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Cancellation is checked once per chunk of up to 80 KiB, after each read and
                // before that chunk is written.
                cancellation.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);
            }
        }

        private static string PreparePlan(string candidate, string target)
        {
            var version = AssemblyName.GetAssemblyName(candidate).Version;
            // The hash is taken from the candidate itself, so this call checks only the product
            // name and that the file loads as an assembly. GetAssemblyName above already throws
            // for a file that is not a .NET assembly.
            ValidateCandidate(candidate, version, HashFile(candidate));
            // Downgrades and reinstalls of the same version are refused against the version that
            // is running now.
            if (version <= Assembly.GetExecutingAssembly().GetName().Version) throw new InvalidDataException(L.T("Wybrany plik nie jest nowszy od uruchomionej wersji aplikacji."));
            // A throwaway file in the target's directory proves write access now, so a missing
            // permission fails here rather than in the helper after the application has closed.
            var probe = Path.Combine(Path.GetDirectoryName(target), ".kalendarz-update-" + Guid.NewGuid().ToString("N"));
            using (File.Open(probe, FileMode.CreateNew, FileAccess.Write)) { }
            File.Delete(probe);
            using (var current = Process.GetCurrentProcess())
            {
                var plan = new UpdatePlan
                {
                    Target = Path.GetFullPath(target),
                    Candidate = candidate,
                    Version = version.ToString(),
                    OriginalHash = HashFile(target),
                    NewHash = HashFile(candidate),
                    ProcessId = current.Id,
                    ProcessStarted = current.StartTime.ToUniversalTime().Ticks
                };
                var folder = Path.GetDirectoryName(candidate);
                var planPath = Path.Combine(folder, "update-plan.json");
                File.WriteAllText(planPath, new JavaScriptSerializer().Serialize(plan), Encoding.UTF8);
                // The helper runs from this copy, so the target executable is never locked by the
                // process that replaces it.
                File.Copy(Application.ExecutablePath, Path.Combine(folder, "updater.exe"));
                return planPath;
            }
        }

        /// <summary>
        /// Deletion is best-effort and each file is tried independently. The staging folder itself
        /// stays, and a null or empty path does nothing.
        /// </summary>
        public static void Discard(string planPath)
        {
            if (string.IsNullOrEmpty(planPath)) return;
            var folder = Path.GetDirectoryName(planPath);
            foreach (var name in new[] { "candidate.exe", "update-plan.json", "updater.exe" })
            {
                try { File.Delete(Path.Combine(folder, name)); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        internal static string HashFile(string file)
        {
            // Produces 64 lowercase hex characters, the same format the manifest's sha256 field
            // must use. All comparisons ignore case anyway.
            using (var stream = File.OpenRead(file))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        internal static void ValidateCandidate(string file, Version expectedVersion, string expectedHash)
        {
            if (!string.Equals(HashFile(file), expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(L.T("Pobrany plik ma niepoprawną sumę kontrolną. Aktualizacja została przerwana."));
            // The product name and assembly version must both match. The version must equal
            // expectedVersion exactly, so a newer file is rejected as well.
            if (FileVersionInfo.GetVersionInfo(file).ProductName != "Kalendarz Outlook" ||
                AssemblyName.GetAssemblyName(file).Version != expectedVersion) throw new InvalidDataException(L.T("Pobrany plik nie jest oczekiwaną wersją Kalendarza Outlook."));
        }

        public static void StartHelper(string planPath)
        {
            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(Path.GetDirectoryName(planPath), "updater.exe"),
                Arguments = "--apply-update \"" + planPath + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // The helper is started and not awaited. Apply, running in the helper, waits up to 60
            // seconds for this process to exit.
            using (Process.Start(psi)) { }
        }

        public static void Apply(string planPath)
        {
            string newFile = null, backup = null;
            UpdatePlan plan = null;
            var replaced = false;
            var restartOnFailure = false;
            var launched = false;
            try
            {
                var appFolder = Path.GetDirectoryName(Application.ExecutablePath);
                // The plan must sit beside the running helper, and the candidate must be that
                // folder's candidate.exe. The target must lie outside this folder, so a plan
                // cannot point the helper at its own staging files.
                if (Path.GetFullPath(planPath) != Path.Combine(appFolder, "update-plan.json")) throw new InvalidDataException(L.T("Niepoprawny plan aktualizacji."));
                plan = new JavaScriptSerializer().Deserialize<UpdatePlan>(File.ReadAllText(planPath));
                if (plan == null || Path.GetFullPath(plan.Candidate) != Path.Combine(appFolder, "candidate.exe") ||
                    Path.GetDirectoryName(Path.GetFullPath(plan.Target)) == appFolder) throw new InvalidDataException(L.T("Niepoprawna lokalizacja aktualizacji."));
                try
                {
                    using (var previous = Process.GetProcessById(plan.ProcessId))
                    {
                        // A changed start time means the recorded process already ended and its ID
                        // was reused, so there is nothing to wait for.
                        if (previous.StartTime.ToUniversalTime().Ticks == plan.ProcessStarted && !previous.WaitForExit(60000))
                            throw new IOException(L.T("Poprzednia wersja nadal działa."));
                    }
                }
                catch (ArgumentException) { }
                if (!string.Equals(HashFile(plan.Target), plan.OriginalHash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException(L.T("Plik aplikacji został zmieniony w trakcie aktualizacji."));
                // From here on, any failure restarts the application. Earlier failures, such as
                // the old process still running or the target having changed, only show the
                // message.
                restartOnFailure = true;
                var version = Version.Parse(plan.Version);
                ValidateCandidate(plan.Candidate, version, plan.NewHash);
                if (version <= AssemblyName.GetAssemblyName(plan.Target).Version)
                    throw new InvalidDataException(L.T("Aktualizacja musi mieć nowszy numer wersji."));
                newFile = Path.Combine(Path.GetDirectoryName(plan.Target), ".kalendarz-new-" + Guid.NewGuid().ToString("N") + ".exe");
                backup = newFile + ".backup";
                File.Copy(plan.Candidate, newFile);
                // File.Replace moves the current target to backup and puts the new copy in its
                // place. The candidate itself stays in the staging folder untouched.
                File.Replace(newFile, plan.Target, backup);
                replaced = true;
                StartApplication(plan.Target);
                launched = true;
                // Keeping the old executable as previous.exe in the staging folder is optional. If
                // the move fails, the backup stays next to the target.
                try { File.Move(backup, Path.Combine(appFolder, "previous.exe")); backup = null; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            catch (Exception ex)
            {
                // Rollback applies only after the checks have passed and before a successful
                // launch. If the swap happened, the backup is copied back over the target. Either
                // way the application is started again, and any error there is swallowed so the
                // message below is still shown.
                if (!launched && restartOnFailure && plan != null)
                {
                    try
                    {
                        if (replaced && backup != null && File.Exists(backup)) File.Copy(backup, plan.Target, true);
                        StartApplication(plan.Target);
                    }
                    catch { }
                }
                MessageBox.Show(L.T("Nie udało się zakończyć aktualizacji.\n") + ex.Message, L.T("Kalendarz Outlook"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                try
                {
                    // newFile is left over only when the copy succeeded but File.Replace did not
                    // consume it.
                    if (newFile != null && File.Exists(newFile)) File.Delete(newFile);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        private static void StartApplication(string target)
        {
            // Shell execution with the target's folder as working directory starts the application
            // as a normal user launch would.
            Process.Start(new ProcessStartInfo { FileName = target, WorkingDirectory = Path.GetDirectoryName(target), UseShellExecute = true });
        }
    }
}
