/*
 * Signs in through OAuth 2.0 authorization code with PKCE, and renews access with a refresh token,
 * all inside an embedded browser. Both flows pass RunAsync a start address, the page to watch for
 * and a callback. When the browser reaches that page, the callback returns an HTML page whose
 * script requests the token from inside the browser and posts the reply back on a random channel.
 * ParseToken turns that reply into a MicrosoftToken, or into an exception whose boolean is true
 * when the error code calls for fresh user interaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace KalendarzOutlook {
  internal sealed class MicrosoftSession {
    // These are delegated OAuth scopes, including OpenID Connect. They do
    // not grant mailbox write permission.
    private const string Scope = "openid profile offline_access Calendars.Read";
    private readonly Uri redirect;
    private readonly string authority, clientId;
    private readonly EmbeddedLogin browser;
    private readonly bool darkTheme;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    public MicrosoftSession(string clientId, string tenantId, string redirectUri, EmbeddedLogin browser, bool darkTheme) {
      // The authority ends with a slash, so "authorize" and "token" are appended directly to it.
      // Escaping the tenant keeps a slash or query character in it from changing the path.
      this.clientId = clientId; authority = "https://login.microsoftonline.com/" + Uri.EscapeDataString(tenantId) + "/oauth2/v2.0/";
      redirect = new Uri(redirectUri); this.browser = browser; this.darkTheme = darkTheme;
    }
    public async Task<MicrosoftToken> SignInAsync(CancellationToken cancellation) {
      using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
        // Linking to the caller's token lets either the caller or the five-minute limit cancel the
        // browser wait.
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        // Each value is 48 random bytes, which encodes to 64 base64url characters with no padding.
        string verifier = Nonce(), state = Nonce(), channel = Nonce(); string challenge;
        // The S256 challenge is SHA-256 over the verifier's ASCII bytes. Its 32-byte hash encodes
        // to 44 characters, and trimming the one '=' leaves 43. The verifier itself goes only into
        // the later token request.
        using (SHA256 sha = SHA256.Create()) challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        Dictionary<string, string> query = new Dictionary<string, string> { {"client_id",clientId},{"response_type","code"},{"redirect_uri",redirect.AbsoluteUri},{"response_mode","query"},{"scope",Scope},{"state",state},{"code_challenge",challenge},{"code_challenge_method","S256"} };
        // This flag lets the code be redeemed only once. Later callbacks see it set and return
        // null, so no second exchange page is produced.
        bool exchanged = false;
        string result = await browser.RunAsync(new Uri(authority + "authorize?" + FormEncode(query)), redirect, address => {
          // The query is ignored when matching, so the redirect carrying ?code=...&state=... still
          // counts as the expected page.
          if (!SamePage(address, redirect) || exchanged) return null; NameValueCollection values = HttpUtility.ParseQueryString(address.Query);
          // A missing state reads as null and also fails this exact comparison.
          if (values["state"] != state) throw new MicrosoftSessionException(L.T("Nie udało się potwierdzić logowania. Ponów próbę."), true);
          if (values["error"] != null || String.IsNullOrEmpty(values["code"])) throw new MicrosoftSessionException(L.T("Microsoft nie zakończył logowania. Spróbuj ponownie."), true);
          exchanged = true; return ExchangePage(new Dictionary<string, string> { {"client_id",clientId},{"grant_type","authorization_code"},{"scope",Scope},{"redirect_uri",redirect.AbsoluteUri},{"code",values["code"]},{"code_verifier",verifier} }, channel);
        }, channel, true, darkTheme, timeout.Token);
        return ParseToken(result);
      }
    }
    public async Task<MicrosoftToken> RefreshAsync(string refreshToken, CancellationToken cancellation) {
      using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
      // A refresh gets only thirty seconds, since it needs no user input.
      timeout.CancelAfter(TimeSpan.FromSeconds(30));
      // Navigate once to a nonce endpoint on our registered site so the
      // popup has the correct https origin; then perform one token request.
      Uri page = new Uri(redirect, "/kalendarz-v28/" + Nonce() + "/");
      string channel = Nonce(); bool exchanged = false;
      string result = await browser.RunAsync(page, page, address => {
        // The check and the flag give one token request per run, even if the page is loaded again.
        if (!SamePage(address, page) || exchanged) return null; exchanged = true;
        return ExchangePage(new Dictionary<string, string> { {"client_id",clientId},{"grant_type","refresh_token"},{"scope",Scope},{"refresh_token",refreshToken} }, channel);
      },channel,false,darkTheme,timeout.Token);
      return ParseToken(result);
      }
    }
    private string ExchangePage(Dictionary<string,string> form, string channel) {
      // A fresh nonce per page means the CSP's script-src admits only this page's inline script.
      // connect-src limits fetch to the login host.
      string nonce = Nonce();
      string background = darkTheme ? "background:#181c23;color:#edf1f7;" : "background:#fff;color:#202020;";
      // replaceState clears the query, and the code with it, from the page address. A non-OK reply
      // posts token.error, or 'token_error' when that is absent. A thrown fetch or JSON failure
      // posts 'network_error'.
      return "<!doctype html><meta charset='utf-8'><meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; script-src 'nonce-" + nonce + "'; style-src 'unsafe-inline'; connect-src https://login.microsoftonline.com; base-uri 'none'\"><title>" + HttpUtility.HtmlEncode(L.T("Logowanie Microsoft")) + "</title><body style='font-family:Segoe UI;padding:24px;" + background + "'><p>" + HttpUtility.HtmlEncode(L.T("Kończenie połączenia z Microsoft…")) + "</p><script nonce='" + nonce + "'>history.replaceState(null,'',location.pathname);(async()=>{let data;try{const response=await fetch(" + JsonForScript(authority + "token") + ",{method:'POST',credentials:'omit',body:new URLSearchParams(" + JsonForScript(form) + ")});const token=await response.json();data={access_token:token.access_token,refresh_token:token.refresh_token,expires_in:token.expires_in,error:response.ok?null:(token.error||'token_error')};}catch{data={error:'network_error'};}window.chrome.webview.postMessage({channel:" + JsonForScript(channel) + ",token:data});})();</script></body>";
    }
    private MicrosoftToken ParseToken(string result) {
      Dictionary<string, object> dictionary = json.Deserialize<Dictionary<string, object>>(result);
      if (dictionary == null) throw new MicrosoftSessionException(L.T("Niepoprawna odpowiedź logowania Microsoft."), false);
      MicrosoftToken token = new MicrosoftToken(dictionary);
      string error = MicrosoftToken.Get(dictionary, "error");
      // Success needs both an empty error and a non-blank access token. A reply with neither still
      // throws, with the flag false.
      if (String.IsNullOrEmpty(error) && !String.IsNullOrWhiteSpace(token.AccessToken)) return token;
      bool interaction = error == "invalid_grant" || error == "interaction_required" || error == "login_required" || error == "consent_required";
      throw new MicrosoftSessionException(interaction ? L.T("Microsoft wymaga ponownego logowania.") : L.T("Nie udało się odnowić połączenia z Microsoft. Spróbuj ponownie."), interaction);
    }
    private static bool SamePage(Uri candidate, Uri expected) {
      // GetLeftPart(Authority) covers scheme, host and any non-default port, so http and https
      // versions of one path do not match.
      return candidate.GetLeftPart(UriPartial.Authority) == expected.GetLeftPart(UriPartial.Authority) && candidate.AbsolutePath == expected.AbsolutePath;
    }
    /// <summary>
    /// Escaping &lt;, &gt; and &amp; keeps a value such as "&lt;/script&gt;" from ending the inline
    /// script. U+2028 and U+2029 are escaped because they can end a line inside older JavaScript
    /// string literals.
    /// </summary>
    private string JsonForScript(object value) { return json.Serialize(value).Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("&", "\\u0026").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029"); }
    private static string Nonce() { byte[] bytes=new byte[48]; using(RandomNumberGenerator random=RandomNumberGenerator.Create()) random.GetBytes(bytes); return Base64Url(bytes); }
    private static string Base64Url(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_'); }
    /// <summary>
    /// Keys and values are percent-escaped separately and joined in dictionary enumeration order.
    /// An empty dictionary gives an empty string.
    /// </summary>
    private static string FormEncode(Dictionary<string,string> values){ List<string> items=new List<string>(); foreach(KeyValuePair<string,string> item in values) items.Add(Uri.EscapeDataString(item.Key)+"="+Uri.EscapeDataString(item.Value)); return String.Join("&", items.ToArray()); }
  }
}
