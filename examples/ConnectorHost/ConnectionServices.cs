/*
 * Parses a sectioned text file once, in the constructor, into case-insensitive maps of connection
 * id to keys and values, and answers every lookup from them. The typed getters all read through
 * GetString, so a null or unknown id or a missing key gives null, or false from GetOAuth2Enabled,
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Qualeto.Connector;

namespace ConnectorHost
{
    /// <summary>
    /// The host's named connections, read from a file of sections:
    /// <code>
    /// [connection id]
    /// name=Shown name
    /// AccessKey=...
    /// Credentials.UserName=...
    /// </code>
    /// </summary>
    public class ConnectionServices : IConnectionServices
    {
        private readonly Dictionary<string, Dictionary<string, string>> _connections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public ConnectionServices(string path)
        {
            Dictionary<string, string> current = null;
            // Lines are trimmed, and blank ones and those starting with # are skipped. Key lines
            // before the first header are dropped because current is still null.
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                // A header "[ a ]" gives the id " a ", since the text inside the brackets is not
                // trimmed. A repeated header starts a fresh section that replaces the earlier one.
                // A key line splits at its first '=', so "UserName = x=y" gives the key "UserName"
                // and the value "x=y".
                if (line.StartsWith("[") && line.EndsWith("]"))
                    _connections[line.Substring(1, line.Length - 2)] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                else if (current != null && line.Contains("="))
                    current[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public void RegisterCaller(object caller)
        {
        }

        public IReadOnlyDictionary<string, string> GetConnections() =>
            _connections.ToDictionary(c => c.Key, c => GetString(c.Key, "name") ?? c.Key);

        /// <summary>
        /// The null check matters because TryGetValue throws on a null key.
        /// </summary>
        public string GetString(string connectionId, string propertyName) =>
            connectionId != null && _connections.TryGetValue(connectionId, out var c) && c.TryGetValue(propertyName, out var v) ? v : null;

        public bool? GetBoolean(string connectionId, string propertyName) =>
            bool.TryParse(GetString(connectionId, propertyName), out var v) ? v : (bool?)null;

        /// <summary>
        /// With propertyName "Credentials" this reads Credentials.UserName, Credentials.Password
        /// and Credentials.Domain. Without a user name there is no credential, while a missing
        /// password or domain is left null.
        /// </summary>
        public Credential GetCredential(string connectionId, string propertyName)
        {
            var userName = GetString(connectionId, propertyName + ".UserName");
            return userName == null ? null : new Credential
            {
                UserName = userName,
                Password = GetString(connectionId, propertyName + ".Password"),
                Domain = GetString(connectionId, propertyName + ".Domain")
            };
        }

        public bool GetOAuth2Enabled(string connectionId, string propertyName) =>
            !string.IsNullOrEmpty(GetString(connectionId, propertyName));

        public string GetOAuth2AccessToken(string connectionId, string propertyName, bool refresh) =>
            GetString(connectionId, propertyName);
    }
}
