/*
 * Carries the fields of a parsed token response, with the expiry turned into an absolute UTC time,
 * and an exception for session failures that records whether a fresh sign-in is needed.
 */
using System;
using System.Collections.Generic;

namespace KalendarzOutlook
{
    internal sealed class MicrosoftToken
    {
        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public DateTime ExpiresUtc { get; private set; }

        /// <summary>
        /// Missing keys become empty strings. A missing or unparsable expires_in falls back to
        /// 3600, and the lifetime is clamped to 1..86400 seconds counted from construction.
        /// </summary>
        public MicrosoftToken(Dictionary<string, object> data)
        {
            AccessToken = Get(data, "access_token");
            RefreshToken = Get(data, "refresh_token");
            int seconds;
            if (!int.TryParse(Get(data, "expires_in"), out seconds)) seconds = 3600;
            ExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Min(86400, Math.Max(1, seconds)));
        }

        /// <summary>
        /// An absent key yields "" rather than throwing.
        /// </summary>
        public static string Get(Dictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }
    }

    internal sealed class MicrosoftSessionException : Exception
    {
        public bool LoginRequired { get; private set; }

        public MicrosoftSessionException(string message, bool loginRequired)
            : base(message)
        {
            LoginRequired = loginRequired;
        }
    }
}
