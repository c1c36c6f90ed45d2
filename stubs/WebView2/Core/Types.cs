/*
 * Stand-in for the WebView2 browser (Microsoft.Web.WebView2.Core): the settings, event arguments,
 * enums and exception that the calendar's sign-in uses, as plain data.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }
    public enum CoreWebView2WebResourceContext { All }
    [Flags] public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1 }
    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateIsInvalid, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, CannotConnect,
        HostNameNotResolved, OperationCanceled, RedirectFailed, UnexpectedError
    }

    /// <summary>
    /// Carries no options in this stub, unlike the library's class, which has settings such as
    /// AdditionalBrowserArguments and Language.
    /// </summary>
    public class CoreWebView2EnvironmentOptions { }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2Profile
    {
        public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method) { Uri = uri; Method = method; }
        public string Uri { get; private set; }
        public string Method { get; private set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers ?? "";
        }
        public Stream Content { get; private set; }
        public int StatusCode { get; private set; }
        public string ReasonPhrase { get; private set; }
        /// <summary>
        /// Holds the raw string given to the constructor, with null stored as empty, unlike the
        /// library, whose Headers is a CoreWebView2HttpResponseHeaders collection.
        /// </summary>
        public string Headers { get; private set; }

        internal string Header(string name)
        {
            foreach (string line in Headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId) { Uri = uri; NavigationId = navigationId; }
        public string Uri { get; private set; }
        public ulong NavigationId { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            NavigationId = navigationId; IsSuccess = isSuccess; WebErrorStatus = status;
        }
        public ulong NavigationId { get; private set; }
        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) { Request = request; }
        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Carries no details in this stub, unlike the library's arguments, which give the kind of
    /// process failure.
    /// </summary>
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }
}
