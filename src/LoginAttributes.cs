using System;

namespace XProtectBridge
{
    /// <summary>
    /// All attributes required by XProtectBridge plugin for a successful login
    /// </summary>
    public class LoginAttributes
    {
        public string Token;
        /// <summary>
        /// Milliseconds left until the token expires, as text. An expiry 90 s away gives "90000".
        /// </summary>
        public string TokenTimeToLive;
        public Uri uri;
        public string serverid;
    }
}
