/*
 * Compares the version of an installed Windows program with a latest version and shows a clickable
 * toast when the installed one is older. The installed version is the DisplayVersion of the first
 * 64-bit uninstall registry entry whose DisplayName matches the app name, ignoring case.
 * GetVersionNumber turns both versions into comparable integers. ParseVersionResponse reads a JSON
 * body into VersionJSON and returns the version of the entry with the latest timestamp.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Win32;
using Newtonsoft.Json;
using Notification.Wpf;

namespace DimIQ
{
    public class CheckVersion
    {
        public static void NotifyIfNewVersion(string appName, string latestVersion)
        {
            var versionInstalled = FindInstalledVersion(appName);

            if (GetVersionNumber(versionInstalled) < GetVersionNumber(latestVersion))
            {
                // Clicking the toast starts the download page through Process.Start with the
                // default handler for that address.
                Action onClickAction = () => { Process.Start("https://vendor.example/downloads"); };
                HelperMethods.ShowToast(appName + " Update Available",
                    "A new version of " + appName + " is available! Click here to download.",
                    NotificationType.Information,
                    onClickAction);
            }
        }

        public static string FindInstalledVersion(string appName)
        {
            string installedVersion = null;

            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the native
                // uninstall list rather than the redirected one.
                var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                using (var regKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    var subKeyNames = regKey.GetSubKeyNames();

                    foreach (var subKeyName in subKeyNames)
                    {
                        using (var regSubKey = regKey.OpenSubKey(subKeyName))
                        {
                            var appNameObject = regSubKey.GetValue("DisplayName");
                            // Entries without a DisplayName are skipped, and the loop breaks at
                            // the first match.
                            if (appNameObject != null && appNameObject.ToString().ToLower() == appName.ToLower())
                            {
                                installedVersion = regSubKey.GetValue("DisplayVersion").ToString();
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return installedVersion;
        }

        /// <summary>
        /// Packs major, a two-digit minor and a two-digit patch into one integer. For example,
        /// "v1.2.1" gives 1 + "02" + "01" = 10201, "1.2.15" gives 10215 and "1.10.0" gives 11000,
        /// below 2.0.0's 20000. A patch longer than two digits becomes 99, so "1.2.123" gives
        /// 10299. The version needs at least three dot-separated parts.
        /// </summary>
        private static int GetVersionNumber(string version)
        {
            // A missing version maps to 999, which is below 10201. An app that is not installed
            // therefore still gets the update toast.
            if (version == null) return 999;

            var versionNumbers = version.Split(new string[] {"."}, StringSplitOptions.None);
            var major = versionNumbers[0].Replace("v", "");
            var minor = versionNumbers[1].PadLeft(2, Convert.ToChar("0"));
            var patch = versionNumbers[2].PadLeft(2, Convert.ToChar("0"));
            if (patch.Length > 2)
            {
                patch = "99";
            }

            return Convert.ToInt32(major + minor + patch);
        }

        public static string ParseVersionResponse(HttpResponseMessage response)
        {
            // Blocks on Result to read the body synchronously, then deserializes it.
            var versionJson = JsonConvert.DeserializeObject<VersionJSON>(response.Content.ReadAsStringAsync().Result);

            // Starts at DateTime.MinValue, so any parsed timestamp beats it; an empty Database
            // array returns the empty string.
            var lastRevisionDate = new DateTime();
            var version = "";

            foreach (var revision in versionJson.Database)
            {
                var timestamp = Convert.ToDateTime(revision.TimeStamp);
                
                // A strict comparison keeps the first of several entries that share the latest
                // timestamp. For example, entries 2.0.0 and then a later 2.1.0 return 2.1.0.
                if (timestamp > lastRevisionDate)
                {
                    lastRevisionDate = timestamp;
                    version = revision.version;
                }
            }

            return version;
        }
    }

    /// <summary>
    /// Shape of the JSON body: a "database" array whose entries each carry "version" and
    /// "timestamp" strings.
    /// </summary>
    public class VersionJSON
    {
        [JsonProperty("database")]
        public database[] Database { get; set; }
        
    }

    public class database
    {
        [JsonProperty("version")]
        public string version { get; set; }
        [JsonProperty("timestamp")]
        public string TimeStamp { get; set; }
    }

}
