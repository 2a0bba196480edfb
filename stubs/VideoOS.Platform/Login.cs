// Stand-in for the VMS SDK's sign-in (VideoOS.Platform.SDK, .Login, .SDK.Platform): a plain
// stand-in with no account database. The server is the one items.xml names (attribute Server).
using System;
using System.Collections.Generic;
using System.Net;
using VideoOS.Platform.SDK.Platform;

namespace VideoOS.Platform.Login
{
    /// <summary>How the user is signed in to a VMS.</summary>
    public class LoginSettings
    {
        public Uri Uri { get; set; }
        public NetworkCredential NetworkCredential { get; set; }
        public bool IsBasicUser { get; set; }
        public string UserName { get; set; }
        public string FullyQualifiedUserName { get; set; }
    }

    public static class Util
    {
        public static CredentialCache BuildCredentialCache(Uri uri, string user, string password, string authType)
        {
            var cache = new CredentialCache();
            cache.Add(uri, authType, new NetworkCredential(user, password));
            return cache;
        }
    }
}

namespace VideoOS.Platform.SDK
{
    public static class Environment
    {
        static readonly Dictionary<Uri, ICredentials> Servers = new Dictionary<Uri, ICredentials>();

        public static void AddServer(Uri uri, ICredentials credentials)
        {
            lock (Servers) Servers[uri] = credentials;
        }

        /// <summary>Fails when the data folder's VMS is not at uri, or no credentials were added for it.</summary>
        public static void Login(Uri uri)
        {
            string server = null;
            try { server = (string)DataFolder.Items.Attribute("Server"); }
            catch (Exception) { }
            if (server == null || new Uri(server) != uri)
                throw new ServerNotFoundMIPException("No VMS at " + uri);
            lock (Servers)
                if (!Servers.TryGetValue(uri, out var credentials) || credentials == null)
                    throw new InvalidCredentialsMIPException("No credentials for " + uri);
        }
    }
}

namespace VideoOS.Platform.SDK.Platform
{
    public class ServerNotFoundMIPException : Exception
    {
        public ServerNotFoundMIPException(string message) : base(message) { }
    }

    public class InvalidCredentialsMIPException : Exception
    {
        public InvalidCredentialsMIPException(string message) : base(message) { }
    }
}
