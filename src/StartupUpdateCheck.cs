/*
 * Runs a newer-release check at most once and passes the result to a callback only if it is still
 * relevant when the fetch finishes. The caller supplies how the server address is read, how a
 * release is fetched and how it is announced. Suppress or the closing token can stop the
 * notification at any point before it happens.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace KalendarzOutlook
{
    internal sealed class StartupUpdateCheck
    {
        private readonly Version currentVersion;
        private readonly Func<string> readServer;
        private readonly Func<string, CancellationToken, Task<UpdateRelease>> check;
        private readonly Action<UpdateRelease> notify;
        private readonly CancellationToken closing;
        private bool started;
        private bool suppressed;

        public StartupUpdateCheck(Version currentVersion, Func<string> readServer,
                                  Func<string, CancellationToken, Task<UpdateRelease>> check,
                                  Action<UpdateRelease> notify, CancellationToken closing)
        {
            this.currentVersion = currentVersion;
            this.readServer = readServer;
            this.check = check;
            this.notify = notify;
            this.closing = closing;
        }

        public void Suppress()
        {
            suppressed = true;
        }

        public async Task CheckAsync()
        {
            // The started flag makes the check one-shot, so a later call returns at once even if
            // the first attempt failed.
            if (started || suppressed || closing.IsCancellationRequested) return;
            started = true;
            try
            {
                string server = readServer();
                if (string.IsNullOrWhiteSpace(server)) return;
                UpdateRelease release = await check(server, closing);
                // These conditions are checked again after the await because suppression, closing
                // or a change of server may have happened during the fetch. A release fetched from
                // a server that is no longer configured is dropped, and only a strictly higher
                // version triggers notify.
                if (suppressed || closing.IsCancellationRequested ||
                    !string.Equals(server, readServer(), StringComparison.Ordinal) ||
                    release == null || release.Version == null || release.Version <= currentVersion) return;
                notify(release);
            }
            catch (Exception)
            {
            }
        }
    }
}
