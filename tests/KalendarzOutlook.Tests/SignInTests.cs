/*
 * Drives sign-in at the session level on the shared Windows Forms thread. Each test builds an
 * EmbeddedLogin on a shown owner form and runs MicrosoftSession, or the login's own RunAsync,
 * through Ui.RunAsync so their awaits resume on that thread. Both are disposed in finally. The
 * first test checks that sign-in yields a token and that a refresh token works only once. It also
 * checks that a callback with another state, or a refused authorize request, ends in
 * MicrosoftSessionException with its own message. The second covers a page that fails to load,
 * plain HTTP, and a user cancel.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace KalendarzOutlook.Tests
{
    /// <summary>Job 3 and 5 at the session level: MicrosoftSession through EmbeddedLogin and the stand-ins.</summary>
    public class SignInTests
    {
        static readonly Uri Callback = new Uri("https://127.0.0.1:4174/callback/");

        /// <summary>
        /// Resets the settings folder first, since the browser's data folder lives inside it. The
        /// owner is copied into the local form because a lambda cannot capture an out parameter.
        /// </summary>
        static EmbeddedLogin Browser(out Form owner)
        {
            Ui.Reset();
            var form = owner = Ui.Run(() => { var f = new Form(); f.Show(); return f; });
            return Ui.Run(() => new EmbeddedLogin(form, Path.Combine(Ui.Settings, "browser")));
        }

        /// <summary>
        /// Disposes the login before its owner form, on the thread that created both.
        /// </summary>
        static void Close(EmbeddedLogin login, Form owner) { Ui.Run(() => { login.Dispose(); owner.Dispose(); }); }

        [Fact]
        public async Task SignInIssuesTokensAndRenewalRefusesASpentRefreshToken()
        {
            Form owner;
            var login = Browser(out owner);
            try
            {
                var session = new MicrosoftSession("11111111-2222-3333-4444-555555555555", "common", Callback.AbsoluteUri, login, false);
                var token = await Ui.RunAsync(() => session.SignInAsync(CancellationToken.None));
                Assert.False(string.IsNullOrEmpty(token.AccessToken));
                // The expiry is expected about an hour ahead, with a minute's margin either side
                // for the time the sign-in took.
                Assert.InRange(token.ExpiresUtc, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
                var renewed = await Ui.RunAsync(() => session.RefreshAsync(token.RefreshToken, CancellationToken.None));
                Assert.NotEqual(token.AccessToken, renewed.AccessToken);
                // Reusing the refresh token that the renewal above already spent must fail and ask
                // for a new sign-in.
                var spent = await Assert.ThrowsAsync<MicrosoftSessionException>(() => Ui.RunAsync(() => session.RefreshAsync(token.RefreshToken, CancellationToken.None)));
                Assert.True(spent.LoginRequired);
                Assert.Equal("Microsoft wymaga ponownego logowania.", spent.Message);
                // A callback that carries another state (a forged or replayed answer) is refused.
                var forged = await Assert.ThrowsAsync<MicrosoftSessionException>(() => Ui.RunAsync(() =>
                {
                    // The sign-in is started before the navigation, so it is already waiting for
                    // the callback when the forged address loads. Both steps happen inside one
                    // UI-thread delegate.
                    var run = session.SignInAsync(CancellationToken.None);
                    Ui.Call(Ui.Get(Ui.Get(login, "view"), "CoreWebView2"), "Navigate", Callback.AbsoluteUri + "?code=stolen&state=forged");
                    return run;
                }));
                Assert.Equal("Nie udało się potwierdzić logowania. Ponów próbę.", forged.Message);
                // An authorize request the server refuses comes back with an error, not a code.
                var refused = new MicrosoftSession("", "common", Callback.AbsoluteUri, login, false);
                var error = await Assert.ThrowsAsync<MicrosoftSessionException>(() => Ui.RunAsync(() => refused.SignInAsync(CancellationToken.None)));
                Assert.True(error.LoginRequired);
                Assert.Equal("Microsoft nie zakończył logowania. Spróbuj ponownie.", error.Message);
            }
            finally { Close(login, owner); }
        }

        [Fact]
        public async Task BrowserRunFailsOnARefusedOrPlainHttpPageAndEndsOnCancel()
        {
            Form owner;
            var login = Browser(out owner);
            try
            {
                // Nothing answers HTTPS on this port, so the page cannot load and the connection
                // message is expected.
                var down = await Assert.ThrowsAsync<MicrosoftSessionException>(() => Ui.RunAsync(() =>
                    login.RunAsync(new Uri("https://127.0.0.1:9/authorize"), Callback, address => null, "c", true, false, CancellationToken.None)));
                Assert.Equal("Nie udało się wczytać logowania Microsoft. Sprawdź połączenie i ponów próbę.", down.Message);
                // The same address over plain HTTP gets a different refusal than the load failure
                // above.
                var plain = await Assert.ThrowsAsync<MicrosoftSessionException>(() => Ui.RunAsync(() =>
                    login.RunAsync(new Uri("http://127.0.0.1:9/authorize"), Callback, address => null, "c", true, false, CancellationToken.None)));
                Assert.Equal("Ten sposób logowania wymaga obsługi przez administratora Microsoft.", plain.Message);
                // A page that never posts a token waits for the user, who cancels.
                var run = Ui.RunAsync(() => login.RunAsync(Callback, Callback, address => "<p>…</p>", "c", true, false, CancellationToken.None));
                // The cancel button is looked for only once the login reports that it is
                // interactive.
                Ui.WaitFor(() => login.IsInteractive, "the sign-in panel");
                // Single() fails the test unless exactly one button sits in a panel nested in a
                // panel of the owner. Clicking that button is the user's cancel.
                Ui.Run(() => owner.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Panel>()).SelectMany(p => p.Controls.OfType<Button>()).Single().PerformClick());
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
                // After the cancel, the login must no longer report an interactive panel.
                Assert.False(Ui.Run(() => login.IsInteractive));
            }
            finally { Close(login, owner); }
        }
    }
}
