using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Resources;

namespace App
{
    /// <summary>
    /// Windows-only encrypted secret store. Values are wrapped with DPAPI
    /// (CurrentUser scope) into a JSON file in the application data directory and can only be
    /// decrypted on the same machine under the same Windows account.
    /// </summary>
    internal static class CredentialStore
    {
        private static readonly object Lock = new object();
        /// <summary>
        /// Protect and Unprotect must get the same entropy, or every saved entry fails to decrypt
        /// and Retrieve returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(Messages.gI());

        private static string FilePath
        {
            get { return Path.Combine(Program.DataDir, Messages.gh()); }
        }

        public static string Retrieve(string service, string account)
        {
            lock (Lock)
            {
                // The file is reread under the lock on every call, so each write saves what was
                // loaded plus one change.
                var store = Load();
                var node = store[Key(service, account)] as JsonValue;
                if (node == null || !node.TryGetValue(out string protectedBase64))
                    return null;
                try
                {
                    var clear = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(clear);
                }
                catch
                {
                    return null; // corrupt entry or DPAPI scope mismatch
                }
            }
        }

        public static void Store(string service, string account, string value)
        {
            lock (Lock)
            {
                var store = Load();
                var clear = Encoding.UTF8.GetBytes(value);
                var protectedBytes = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
                store[Key(service, account)] = Convert.ToBase64String(protectedBytes);
                File.WriteAllText(FilePath, store.ToJsonString());
            }
        }

        public static void Remove(string service, string account)
        {
            lock (Lock)
            {
                var store = Load();
                if (store.Remove(Key(service, account)))
                    File.WriteAllText(FilePath, store.ToJsonString());
            }
        }

        public static bool Exists(string service, string account)
        {
            // An entry that fails to decrypt counts as absent here.
            return Retrieve(service, account) != null;
        }

        private static string Key(string service, string account)
        {
            // Service is trimmed and lower-cased but account is only trimmed, so service names
            // match in any case and account names do not. Null parts are replaced before trimming.
            return (service ?? Messages.aF()).Trim().ToLowerInvariant() + Messages.cM() + (account ?? Messages.aF()).Trim();
        }

        private static JsonObject Load()
        {
            try
            {
                // A missing file, unparsable text or non-object JSON all give an empty store. A
                // file that can't be read throws, so Store and Remove never write over it.
                return File.Exists(FilePath)
                    ? (JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject())
                    : new JsonObject();
            }
            catch (JsonException)
            {
                return new JsonObject();
            }
        }
    }
}
