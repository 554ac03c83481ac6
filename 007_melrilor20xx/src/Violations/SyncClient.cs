/*
 * Holds the process-wide sync account and talks to the remote violation service over HTTP basic
 * authentication. Two profiles are read from configuration when the class initializes, and each
 * has a list URI, an update URI, a user-info URI and an on/off flag; ProfileIndex selects the one
 * that the network calls use. The credentials file beside the executable stores the user name, the
 * DPAPI-protected password and the profile index separated by '|'. UpdateAccountData loads it into
 * static fields that the calls without explicit credentials fall back to. While the current
 * profile's sync is off, the network calls return empty results without contacting the server.
 */
using DordaVio;
using ConfigLib;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;


namespace melrilor20xx.Violations
{
    class SyncClient
    {
        /// <summary>
        /// Index 0 is the MELRILOR profile and index 1 is the OGE profile. UpdatePpeAccount maps
        /// its radio buttons to these indexes. A missing IsSyncEnabled value defaults to "yes", and
        /// the comparison ignores case.
        /// </summary>
        private static readonly SyncClientProfile[] _profiles =
        {
            new SyncClientProfile()
            {
                CircUriListMarkers = ConfigCorewrap._CfgGet("MELRILOR/RemoteViolationsUri"),
                CircUriUpdateMarkers = ConfigCorewrap._CfgGet("MELRILOR/UpdateViolationsUri"),
                CircUriGetUserInfo = ConfigCorewrap._CfgGet("MELRILOR/GetUserInfoUri"),
                IsSyncEnabled = ConfigCorewrap._CfgGet("MELRILOR/IsSyncEnabled", "yes").ToLower() == "yes",
            },

            new SyncClientProfile()
            {
                CircUriListMarkers = ConfigCorewrap._CfgGet("OGE/RemoteViolationsUri"),
                CircUriUpdateMarkers = ConfigCorewrap._CfgGet("OGE/UpdateViolationsUri"),
                CircUriGetUserInfo = ConfigCorewrap._CfgGet("OGE/GetUserInfoUri"),
                IsSyncEnabled = ConfigCorewrap._CfgGet("OGE/IsSyncEnabled", "yes").ToLower() == "yes",
            },
        };


        /// <summary>
        /// The directory of the running executable. The credentials file is placed there.
        /// </summary>
        private static readonly string RootPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "/";

        private static int _profileIndex = 0;
        public static int ProfileIndex
        {
            get => _profileIndex;
            // Only 0 and 1 are accepted, the bounds of _profiles. Any other value throws, and
            // UpdateAccountData depends on that to reject a bad stored index.
            set
            {
                if (value < 0 || value >= _profiles.Length)
                    throw new IndexOutOfRangeException(nameof(ProfileIndex));

                _profileIndex = value;
            }
        }

        private static SyncClientProfile CurrentProfile => _profiles[ProfileIndex];

        /// <summary>
        /// Deletion errors, including a missing file, are ignored. The reload that follows then
        /// finds no readable file and resets the user name, password and profile to empty, empty
        /// and 0.
        /// </summary>
        public static void ClearAccountData()
        {
            try
            {
                File.Delete(RootPath + "\\ppe_credentials");
            }
            catch
            {
                /* ignored */
            }

            UpdateAccountData();
        }

        /// <summary>
        /// Writes "user|protected-password|profile". A '|' inside the user name would shift the
        /// fields when they are read back.
        /// </summary>
        public static void SetAccountData(string userName, string password)
        {
            File.WriteAllText(RootPath + "\\ppe_credentials", $"{userName}|{ProtectPassword(password)}|{ProfileIndex}");
        }

        private static string ProtectPassword(string password)
        {
            // The CurrentUser scope means only the same Windows account can unprotect the value.
            // The bytes are Base64-encoded so they fit in the text file.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// If the stored text is not valid Base64 or cannot be unprotected, it is returned
        /// unchanged as the password.
        /// </summary>
        private static string UnprotectPassword(string stored)
        {
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }

        private static string _userName;
        private static string _userPassword;
        /// <summary>
        /// Missing third field or non-numeric third field: profile 0. A numeric but out-of-range
        /// index such as 5 makes the ProfileIndex setter throw, and the catch then clears the user
        /// name and password as well. A missing file or a line with no '|' also ends in the catch.
        /// </summary>
        public static void UpdateAccountData()
        {
            try
            {
                string text = File.ReadAllText(RootPath + "\\ppe_credentials");
                string[] lines = text.Split('|');
                _userName = lines[0];
                _userPassword = UnprotectPassword(lines[1]);

                if (lines.Length < 3 || !int.TryParse(lines[2], out int profileIndex))
                    profileIndex = 0;

                ProfileIndex = profileIndex;
            }
            catch
            {
                _userName = "";
                _userPassword = "";
                ProfileIndex = 0;
            }
        }

        /// <summary>
        /// Only the user name is checked; an empty password still counts as having credentials.
        /// </summary>
        public static bool HasCredentials => !string.IsNullOrEmpty(_userName);

        /// <summary>
        /// Shows the login dialog modally over the main window. Closing it without setting a result
        /// counts as false.
        /// </summary>
        public static bool UpdatePpeAccount()
        {
            Window loginWindow = new UpdatePpeAccount();
            loginWindow.Owner = MainWindow.Instance;
            loginWindow.ShowDialog();
            return loginWindow.DialogResult ?? false;
        }

        public static JObject GetRemoteViolations(string userName = null, string password = null)
        {
            return GetRemoteViolations(CurrentProfile.CircUriListMarkers,
                userName ?? _userName, password ?? _userPassword);
        }

        /// <summary>
        /// Fetches the user info with basic authentication and returns its current_user.point_code
        /// without leading zeros, so "0042" becomes "42". With sync off it returns "0" and makes no
        /// request.
        /// </summary>
        public static string GetCurrentPpe(string userName = null, string userPassword = null)
        {
            if (!CurrentProfile.IsSyncEnabled)
                return "0";

            string jsonData = HttpHelper.GetStringBasic(CurrentProfile.CircUriGetUserInfo,
                userName ?? _userName, userPassword ?? _userPassword);
            return JObject.Parse(jsonData)["current_user"]["point_code"].ToString().TrimStart('0');// возвращаем без ведущих нулей
        }

        /// <summary>
        /// Any non-JSON response makes JObject.Parse throw to the caller.
        /// </summary>
        public static JObject GetRemoteViolations(string host, string userName, string password)
        {
            if (!CurrentProfile.IsSyncEnabled)
                return new JObject();

            string jsonData = HttpHelper.GetStringBasic(host, userName, password);
            return JObject.Parse(jsonData);
        }

        /// <summary>
        /// Every "{id}" placeholder in the configured update URI is replaced with the decimal id;
        /// for id 17 the placeholder becomes "17". The saved account credentials are used.
        /// </summary>
        public static void UpdateViolation(int violationId, JObject violationObject)
        {
            if (!CurrentProfile.IsSyncEnabled)
                return;

            UpdateViolation(CurrentProfile.CircUriUpdateMarkers.Replace("{id}", violationId.ToString()),
                _userName, _userPassword, violationObject);
        }

        /// <summary>
        /// Sends the whole violation object as the JSON body of a PUT request.
        /// </summary>
        public static void UpdateViolation(string host, string userName, string password, JObject violationObject)
        {
            if (!CurrentProfile.IsSyncEnabled)
                return;

            HttpHelper.SendStringBasic(host, "PUT", violationObject.ToString(), userName, password);
        }
    }

    /// <summary>
    /// One set of service endpoints with its sync switch. SyncClient keeps one instance for each
    /// exam profile.
    /// </summary>
    class SyncClientProfile
    {
        public string CircUriListMarkers { get; set; }
        public string CircUriUpdateMarkers { get; set; }
        public string CircUriGetUserInfo { get; set; }
        public bool IsSyncEnabled { get; set; }
    }
}
