// Stand-in for the VideoOS.Platform SDK's environment and login (see README.md): logins are
// checked against the users in SiteData.xml instead of a management server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using VideoOS.Platform.Login;

namespace VideoOS.Platform.SDK
{
    public static class Environment
    {
        internal static readonly XmlDocument Site = new XmlDocument();
        private static readonly Dictionary<Uri, NetworkCredential> servers = new Dictionary<Uri, NetworkCredential>();

        public static void Initialize()
        {
            Site.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiteData.xml"));
        }

        public static void AddServer(Uri uri, ICredentials credentials, bool masterOnly)
        {
            servers[uri] = credentials.GetCredential(uri, "Basic");
        }

        public static void RemoveServer(Uri uri)
        {
            servers.Remove(uri);
        }

        public static void Login(Uri uri, bool integratedSecurity)
        {
            NetworkCredential credential;
            if (!servers.TryGetValue(uri, out credential))
            {
                throw new ArgumentException("No server added for " + uri);
            }
            bool known = Site.DocumentElement.SelectNodes("user").Cast<XmlElement>().Any(user =>
                user.GetAttribute("name") == credential.UserName && user.GetAttribute("password") == credential.Password
                && (string.IsNullOrEmpty(credential.Domain) || user.GetAttribute("domain") == credential.Domain));
            if (!known)
            {
                throw new UnauthorizedAccessException("Login failed for " + credential.UserName);
            }
            LoginSettingsCache.Settings[uri.DnsSafeHost] = new LoginSettings
            {
                Token = "TOKEN#" + Guid.NewGuid() + "#",
                TokenTimeToLive = DateTime.UtcNow.AddHours(4),
                Uri = uri,
                Guid = new Guid(Site.SelectSingleNode("site/SystemDefined/item/@id").Value)
            };
        }

        public static void Logout(Uri uri)
        {
            LoginSettingsCache.Settings.Remove(uri.DnsSafeHost);
        }

        public static void Logout()
        {
            LoginSettingsCache.Settings.Clear();
        }
    }
}

namespace VideoOS.Platform.Login
{
    public static class Util
    {
        public static CredentialCache BuildCredentialCache(Uri uri, string userName, string password, string authType)
        {
            var cache = new CredentialCache();
            cache.Add(uri, authType, new NetworkCredential(userName, password));
            return cache;
        }
    }

    public class LoginSettings
    {
        public string Token;
        public DateTime TokenTimeToLive;
        public Uri Uri;
        public Guid Guid;
    }

    public static class LoginSettingsCache
    {
        internal static readonly Dictionary<string, LoginSettings> Settings = new Dictionary<string, LoginSettings>();

        public static LoginSettings GetLoginSettings(string serverName)
        {
            LoginSettings settings;
            Settings.TryGetValue(serverName, out settings);
            return settings;
        }
    }
}
