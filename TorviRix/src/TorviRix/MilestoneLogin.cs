/*
 * Keeps credentials for a VideoOS server in the registry, AES-encrypted and Base64-encoded, and
 * logs in through the VideoOS SDK. StoreConnection writes the type, user, password and location
 * values that Login later reads back under the same application key with the same key and IV, so
 * the two must agree. EasyLogin takes credentials directly and touches no registry. After a
 * successful login Server returns the location used. The static Hashing, Encode and Decode helpers
 * share no state with an instance.
 */
using System;
using System.Security.Cryptography;
using System.Net;
using System.Text;
using System.Diagnostics;
using IPPSharpHelpers;
using VideoOS.Platform;
using VideoOS.Platform.License;
using VideoOS.Platform.SDK.Platform;
using VideoOS.Platform.Login;

namespace TorviRix
{
    public class MilestoneLogin
    {
        /// <summary>
        /// Static but set by every constructor, so the most recently constructed instance decides
        /// which registry key all instances read and write.
        /// </summary>
        public static string ApplicationProductName { get; internal set; }

        /// <summary>
        /// Optional; every write checks for null, so without a log the errors are only visible
        /// through the false return.
        /// </summary>
        private EventLog _eventLog;
        private string _location = "";

        /// <summary>
        /// Key and IV for the stored registry values. Login and StoreConnection build their helper
        /// from this same pair, so changing either one makes values that are already stored
        /// unreadable.
        /// </summary>
        readonly Guid _enc = new Guid("00000000-0000-0000-0000-000000000001");
        readonly Guid _iv = new Guid("00000000-0000-0000-0000-000000000002");

        public MilestoneLogin(string applicationName, EventLog eventLog = null)
        {
            ApplicationProductName = "Ixdalin\\" + applicationName;
            _eventLog = eventLog;
        }

        public bool Login()
        {
            string user = "";
            string password = "";
            string type = "";
            string location = "";
            try
            {
                RegistryClass r = new RegistryClass(ApplicationProductName);
                // The type value is stored as plain text; only user, password and location are
                // encrypted.
                type = r.GetRegKey("type");
                string pw = r.GetRegKey("word");
                string us = r.GetRegKey("user");
                string lo = r.GetRegKey("location");
                // A missing value, bad Base64 or a failed decrypt lands in the catch and returns
                // false before any server is added.
                byte[] pwdD = Convert.FromBase64String(pw);
                byte[] useD = Convert.FromBase64String(us);
                byte[] locD = Convert.FromBase64String(lo);
                CryptoHelper helper = new CryptoHelper(CryptoHelper.CreateSymmetricAlgorithmConfigurationXml(EncryptionAlgorithm.Aes, _enc.ToByteArray(), _iv.ToByteArray()));
                user = helper.DecryptStringData(useD);
                password = helper.DecryptStringData(pwdD);
                location = helper.DecryptStringData(locD);
            }
            catch (Exception exc)
            {
                if (_eventLog != null)
                    _eventLog.WriteEntry("Error in setup: " + exc.Message, EventLogEntryType.Error);
                return false;
            }

            // Any type other than "Basic", such as "Negotiate" or an empty one, uses a plain
            // NetworkCredential. "Basic" with an empty user and password falls back to the current
            // account's default credentials, and otherwise a Basic credential cache is built.
            if (type != "Basic")
            {
                NetworkCredential loginCredentials = new NetworkCredential(user, password);
                VideoOS.Platform.SDK.Environment.AddServer(new Uri(location), loginCredentials);
                if (_eventLog != null)
                    _eventLog.WriteEntry("Added Milestone server setup: " + user + " at " + location, EventLogEntryType.Information);
            }
            else
            {
                if (user == "" && password == "")
                {
                    NetworkCredential loginCredentials = CredentialCache.DefaultNetworkCredentials;
                    VideoOS.Platform.SDK.Environment.AddServer(new Uri(location), loginCredentials);
                    if (_eventLog != null)
                        _eventLog.WriteEntry("Added Milestone server setup: " + user + " :  at " + location, EventLogEntryType.Information);
                }
                else
                {
                    CredentialCache loginCredentials = Util.BuildCredentialCache(new Uri(location), user, password, "Basic");
                    VideoOS.Platform.SDK.Environment.AddServer(new Uri(location), loginCredentials);
                    if (_eventLog != null)
                        _eventLog.WriteEntry("Added Milestone server setup: " + user + " :  at " + location, EventLogEntryType.Information);
                }
            }
            // Only the Login call is guarded; an exception from new Uri or AddServer above leaves
            // the method instead of returning false.
            try
            {
                VideoOS.Platform.SDK.Environment.Login(new Uri(location));
            }
            catch (ServerNotFoundMIPException notfound)
            {
                if (_eventLog != null)
                    _eventLog.WriteEntry("Error: " + notfound.Message, EventLogEntryType.Error);
                return false;
            }
            catch (InvalidCredentialsMIPException inCred)
            {
                if (_eventLog != null)
                    _eventLog.WriteEntry("Error credentials: " + inCred.Message, EventLogEntryType.Error);
                return false;
            }
            catch (Exception ex)
            {
                if (_eventLog != null)
                    _eventLog.WriteEntry("Unsepcific error: " + ex.Message, EventLogEntryType.Error);
                return false;
            }
            // Recorded only after a successful login, so Server stays empty after a failure.
            _location = location;
            return true;
        }

        /// <summary>
        /// The mode is "Negotiate" unless isBasic is set. The credentials are not saved, so
        /// StoreConnection must be called separately for Login to find them later.
        /// </summary>
        public bool EasyLogin(string location, string user, string pw, bool isBasic)
        {
            string mode = "Negotiate";
            if (isBasic)
            {
                mode = "Basic";
            }
            CredentialCache loginCredentials = Util.BuildCredentialCache(new Uri(location), user, pw, mode);
            VideoOS.Platform.SDK.Environment.AddServer(new Uri(location), loginCredentials);
            try
            {
                VideoOS.Platform.SDK.Environment.Login(new Uri(location));
            }
            catch (ServerNotFoundMIPException notfound)
            {
                if (_eventLog != null)
                    _eventLog.WriteEntry("Error: " + notfound.Message, EventLogEntryType.Error);
                return false;
            }
            catch (InvalidCredentialsMIPException inCred)
            {
                if (_eventLog != null)
                    _eventLog.WriteEntry("Error credentials: " + inCred.Message, EventLogEntryType.Error);
                return false;
            }
            catch (Exception ex)
            {
                if (_eventLog != null)
                    _eventLog.WriteEntry("Unsepcific error: " + ex.Message, EventLogEntryType.Error);
                return false;
            }
            _location = location;
            return true;
        }

        /// <summary>
        /// Pass mode "Basic" to get Login's Basic branch. Errors are logged and swallowed, and a
        /// failure partway leaves any keys already written updated.
        /// </summary>
        public void StoreConnection(string user, string pw, string mode, string location)
        {
            try
            {
                RegistryClass r = new RegistryClass(ApplicationProductName);
                r.SetRegKey("type", mode);
                CryptoHelper helper = new CryptoHelper(CryptoHelper.CreateSymmetricAlgorithmConfigurationXml(EncryptionAlgorithm.Aes, _enc.ToByteArray(), _iv.ToByteArray()));
                byte[] useD = helper.EncryptStringData(user);
                byte[] pwdD = helper.EncryptStringData(pw);
                byte[] locD = helper.EncryptStringData(location);

                string pwd = Convert.ToBase64String(pwdD);
                string usr = Convert.ToBase64String(useD);
                string loc = Convert.ToBase64String(locD);
                r.SetRegKey("word", pwd);
                r.SetRegKey("user", usr);
                r.SetRegKey("location", loc);
            }
            catch (Exception ex)
            {
                if (_eventLog != null)
                    _eventLog.WriteEntry("Unsepcific error: " + ex.Message, EventLogEntryType.Error);
            }
        }

        public string Server()
        {
            return _location;
        }

        /// <summary>
        /// Gives the same hash for any seed in the same ten-second window once the fixed tick
        /// offset is applied. The date and time strings follow the current culture, so both sides
        /// must share it.
        /// </summary>
        public static byte[] Hashing(string salt, DateTime seed)
        {
            DateTime convert = seed;
            convert = convert.AddTicks(-872409264145L);
            // After the offset, a time of 12:00:37.450 gives z = 7, drops to 12:00:30.450, and
            // then to 12:00:30.000.
            int z = convert.Second % 10;
            convert = convert.AddSeconds(-z);
            convert = convert.AddMilliseconds(-convert.Millisecond);

            MD5 md5 = System.Security.Cryptography.MD5.Create();
            string baseForhash = convert.ToLongDateString() + salt + convert.ToLongTimeString();
            return md5.ComputeHash(Encoding.Unicode.GetBytes(baseForhash));
        }

        /// <summary>
        /// A type of "u" selects one fixed key and any other value the other; salt is passed as the
        /// IV. Decode needs the same type and salt, and any failure returns null.
        /// </summary>
        public static byte[] Encode(string uName, byte[] salt, string type)
        {
            byte[] key = null;
            if (type == "u")
                key = new Guid("00000000-0000-0000-0000-000000000003").ToByteArray();
            else
                key = new Guid("00000000-0000-0000-0000-000000000004").ToByteArray();
            try
            {
                CryptoHelper ch = new CryptoHelper(CryptoHelper.CreateSymmetricAlgorithmConfigurationXml(EncryptionAlgorithm.Aes, key, salt));
                return ch.EncryptStringData(uName);
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Mirror of Encode. A null result means the data, salt or type did not match what was used
        /// to encode it.
        /// </summary>
        public static string Decode(byte[] encoded, byte[] salt, string type)
        {
            byte[] key = null;
            if (type == "u")
                key = new Guid("00000000-0000-0000-0000-000000000003").ToByteArray();
            else
                key = new Guid("00000000-0000-0000-0000-000000000004").ToByteArray();
            try
            {
                CryptoHelper ch = new CryptoHelper(CryptoHelper.CreateSymmetricAlgorithmConfigurationXml(EncryptionAlgorithm.Aes, key, salt));
                return ch.DecryptStringData(encoded);
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
