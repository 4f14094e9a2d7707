/*
 * Reads and writes records in a remote settings store over HTTP, sending a basic-authentication
 * header with every request. RetrieveAppSettings fetches the settings collection, keeps the newest
 * record by timestamp through ParseSettingsResponse, and copies it onto the add-in.
 * HasUserPreviouslyActivatedTrial reads the trial-users collection and looks for this machine's
 * BIOS serial. The two logging methods gather facts about the machine (public IP, newest
 * SolidWorks registry key, installed app version, serial) into an ActivationJSON and post it
 * through SendLogAsync. Every address is built by StoreUrl, so a CloudSettingsUrl registry value
 * sends all reads and writes to another base address.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Net;
using System.Threading.Tasks;
using System.Management;
using System.Collections.Generic;
using System.Dynamic;
using System.Text.RegularExpressions;
using System.Linq;
using SolidWorksTools;

namespace DimIQ.AppSettingsDB
{
    public static class CloudAppSettings
    {
        /// <summary>
        /// Both fixed addresses end in the collection query key, so callers append a collection
        /// name directly; they are used only while the CloudSettingsUrl setting is empty.
        /// </summary>
        public const string ANALYTICS_URL = "https://cloud.settings-store.example/new?collection=";
        private const string DB_DOWNLOAD_URL="https://cloud.settings-store.example/read?collection=";

        /// <summary>
        /// The address of an action of the settings store: the fixed one, or the one under the base address
        /// that the CloudSettingsUrl setting names.
        /// </summary>
        private static string StoreUrl(string fixedUrl, string action)
        {
            string baseUrl = AppSettings.GetRegValueString(AppSettings.CLOUD_SETTINGS_URL, true);
            // The trailing slash is trimmed first so it is never doubled: a setting of "B/" with
            // the read action gives "B/read?collection=". An empty setting keeps the fixed
            // address.
            return baseUrl == "" ? fixedUrl : baseUrl.TrimEnd('/') + "/" + action + "?collection=";
        }

        /// <summary>
        /// Retrieve app settings data from APP SETTINGS DB
        /// </summary>
        public static async Task<AppSettingsStruct> RetrieveAppSettings(SwAddin swAddin)
        {
            // Create an HTTP client
            HttpClient appSettingsClient = new HttpClient();

            // Request data from API           
            appSettingsClient.BaseAddress = new Uri(StoreUrl(DB_DOWNLOAD_URL, "read") + "dimiq_app_settings");
            // The same basic-authentication header is built for every request in this class.
            var authenticationBytes = System.Text.Encoding.ASCII.GetBytes("API:API");
            appSettingsClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authenticationBytes));

            // set default appsettings
            AppSettingsStruct defaultAppSettings = new AppSettingsStruct();
            // Only autoCheckLimit gets a fallback value; every other field keeps its type default
            // when the store cannot be reached.
            defaultAppSettings.autoCheckLimit = 3;

            // return default settings or something in case server is down
            HttpResponseMessage respone = null;
            // Any exception from the request is swallowed and leaves the response null, which the
            // next check turns into the default settings.
            try { respone = await appSettingsClient.GetAsync(appSettingsClient.BaseAddress.ToString()); }
            catch (Exception ex)
            {
            }

            // An error answer keeps the settings as they are, as when the server is down.
            if(respone == null || !respone.IsSuccessStatusCode) return defaultAppSettings;


            // Parse response
            AppSettingsStruct settings = ParseSettingsResponse(respone);


            // Assign values to SW app setting object
            swAddin.AppSettingsFromCloud = new AppSettingsStruct
            {
                autoCheckLimit = settings.autoCheckLimit,
                manualCheckLimit = settings.manualCheckLimit,
                checkDelaySeconds = settings.checkDelaySeconds,
                latestVersion = settings.latestVersion,
                annualCost = settings.annualCost,
                discountCodes = settings.discountCodes
            };


            // Callers get the same values that were copied onto swAddin.AppSettingsFromCloud; the
            // failure path above returns the defaults without touching that property.
            return settings;
        }

        /// <summary>
        /// Reads the body synchronously through .Result and keeps the record with the latest
        /// timestamp. With records stamped T2 then T1, where T1 is earlier, T2 is taken first and
        /// T1 is not greater, so T2's values remain. Because the comparison is strict, the first of
        /// two records with equal timestamps wins.
        /// </summary>
        public static AppSettingsStruct ParseSettingsResponse(HttpResponseMessage respone)
        {
            AppSettingsStruct settings = new AppSettingsStruct();


            // Parse the JSON and extract every settings parameter
            var jsonResponse = JsonConvert.DeserializeObject<AppSettingsJSON>(respone.Content.ReadAsStringAsync().Result);


            // Get the last update version of the json database; an empty answer has no records
            DateTime maxTimeStamp = default(DateTime);
            foreach (var version in jsonResponse?.Database ?? new database[0])
            {
                // Convert.ToDateTime throws on text it cannot parse, which ends the parse. A null
                // timestamp converts to DateTime.MinValue, which equals the starting value, so
                // that record is never chosen.
                DateTime thisTimeStamp = Convert.ToDateTime(version.TimeStamp);
                if (thisTimeStamp > maxTimeStamp)
                {
                    maxTimeStamp = thisTimeStamp;

                    // Assign values from json database
                    settings.autoCheckLimit = version.autoCheckLimit;
                    settings.manualCheckLimit = version.manualCheckLimit;
                    settings.checkDelaySeconds = version.checkDelaySeconds;
                    settings.latestVersion = version.latestVersion;
                    settings.annualCost = version.annualCost;
                    settings.discountCodes = version.discountCodes;
                }
            }

            // If no record was taken, every field is at its type default, not the autoCheckLimit
            // of 3 used when the server is unreachable.
            return settings;
        }

        /// <summary>
        /// Check if a user email has been logged into the permanent user DB
        /// </summary>
        public static async Task<bool> HasUserPreviouslyActivatedTrial()
        {
            // Create an HTTP client
            HttpClient dbClient = new HttpClient();

            // Request data from API           
            dbClient.BaseAddress = new Uri(StoreUrl(DB_DOWNLOAD_URL, "read") + "dimiq_trial_users");
            var authenticationBytes = System.Text.Encoding.ASCII.GetBytes("API:API");
            dbClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authenticationBytes));

            AppSettingsStruct settings = new AppSettingsStruct();
            settings.autoCheckLimit = 3;

            // return default settings or something in case server is down
            HttpResponseMessage respone = null;
            // A failed request gives false, while a response with any status code, error codes
            // included, is passed on for parsing.
            try { respone = await dbClient.GetAsync(dbClient.BaseAddress.ToString()); }
            catch (Exception ex)
            {
            }

            if (respone == null) return false;

            return ParseUserResponse(respone);
        }

        ///<summary>
        ///Check the reponse from cloud to see if a previous trial has been activated with this user email
        ///</summary>
        public static bool ParseUserResponse(HttpResponseMessage respone)
        {
            // Parse the JSON and get all credentials in the table

            var jsonResponse = JsonConvert.DeserializeObject<Trial.TrialUsersJSON>(respone.Content.ReadAsStringAsync().Result);

            // The local BIOS serial is read once and compared by exact string equality with each
            // record's computer_serial. The first match returns true, and no match returns false.
            var thisComputerSerial = GetComputerSerial();
            foreach (var version in jsonResponse.Database)
            {
                if(version.computer_serial == thisComputerSerial) 
                    return true;
            }

            return false;                      
        }

        ///<summary>
        ///Creates analytics log to record a trial activation
        ///</summary>
        public static Task<HttpResponseMessage> LogTrialActivationAsync(string appName, string userEmail)
        {
            // Same payload as LogActivationAsync plus computer_serial, the field that
            // HasUserPreviouslyActivatedTrial later matches against this machine. log_date is the
            // local time.
            var jsonContent = new StringContent(JsonConvert.SerializeObject(new ActivationJSON
                                                                            {
                                                                                log_date=DateTime.Now,
                                                                                email = userEmail, 
                                                                                ip_address = GetIPaddress(), 
                                                                                solidworks_version = GetSWxVersion(), 
                                                                                dim_iq_version = FindInstalledVersion(appName), 
                                                                                computer_serial = GetComputerSerial()
                                                                            }, 
                                                                            Formatting.Indented
                                                                            ), 
                                                 Encoding.UTF8, "application/json");

            // The post is started and its task returned without being awaited here, so the caller
            // decides whether to wait for the response.
            return SendLogAsync(jsonContent, "dimiq_trial_users");
        }

        ///<summary>
        ///Send http request to post log for analytics
        ///</summary>
        private static Task<HttpResponseMessage> SendLogAsync(StringContent jsonContent, string endpoint)
        {

            var client = new HttpClient();
            // The endpoint is appended after the query key: a StoreUrl result of
            // "B/new?collection=" with dimiq_activation gives "B/new?collection=dimiq_activation".
            client.BaseAddress = new Uri(StoreUrl(ANALYTICS_URL, "new") + endpoint);
            var authenticationBytes = System.Text.Encoding.ASCII.GetBytes("API:API");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authenticationBytes));

            return client.PostAsync(client.BaseAddress.ToString(), jsonContent);
        }

        public static Task<HttpResponseMessage> LogActivationAsync(string appName, string userEmail)
        {
            // computer_serial is left unset, so it is serialized as null, and these records go to
            // a different collection from trial activations.
            var jsonContent = new StringContent(JsonConvert.SerializeObject(new ActivationJSON { 
                log_date=DateTime.Now,
                email = userEmail, 
                ip_address = GetIPaddress(), 
                solidworks_version = GetSWxVersion(), 
                dim_iq_version = FindInstalledVersion(appName) }, 
                Newtonsoft.Json.Formatting.Indented), 
                Encoding.UTF8, "application/json");

            return SendLogAsync(jsonContent, "dimiq_activation");
        }

        /// <summary>
        /// Searches only the 64-bit view of the machine-wide Uninstall key for a subkey whose
        /// DisplayName equals appName, ignoring case, and returns that subkey's DisplayVersion.
        /// Returns null when nothing matches.
        /// </summary>
        private static string FindInstalledVersion(string appName)
        {
            string installedVersion = null;

            try
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                string registryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

                using (var uninstallKey = rk.OpenSubKey(registryKey))
                {
                    foreach (string skName in uninstallKey.GetSubKeyNames())
                    {
                        using (var tempKey = uninstallKey.OpenSubKey(skName))
                        {
                            if (tempKey.GetValue("DisplayName") != null && tempKey.GetValue("DisplayName").ToString().ToLower() == appName.ToLower())
                            {
                                // The first matching subkey wins, and the scan stops there.
                                installedVersion = tempKey.GetValue("DisplayVersion").ToString();
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are rethrown unchanged, so a failure here ends the logging call that
                // is building its payload, before any request is sent.
                throw;
            }
            return installedVersion;
        }

        private static string GetIPaddress()
        {
            string externalip = "";
            // The verbatim patterns match a literal backslash followed by r or n, not a line
            // break; real line breaks around the address are removed by Trim.
            try { externalip = new WebClient().DownloadString("https://ipinfo.io/ip").Replace(@"\r\n", "").Replace(@"\n", "").Trim(); } catch(Exception ex) { }
            // A failed download, or text that is not an IP address, gives an empty string;
            // otherwise the parsed address is written back out by IPAddress.
            return IPAddress.TryParse(externalip, out IPAddress address) ? address.ToString() : "";
        }

        private static string GetComputerSerial()
        {
            string computerSerial = "";

            try
            {
                var motherboard = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
                // When several BIOS objects are returned, the serial of the last one is kept; any
                // failure leaves the empty string.
                foreach (ManagementObject wmi in motherboard.Get())
                    computerSerial = wmi.GetPropertyValue("SerialNumber").ToString();
            }
            catch (Exception ex)
            { }

            return computerSerial;

        }

        /// <summary>
        /// Returns the full registry key name of the highest SolidWorks version found, or an empty
        /// string.
        /// </summary>
        private static string GetSWxVersion()
        {

            string SWxVersion = "";

            try
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                rk = rk.OpenSubKey(@"SOFTWARE\SolidWorks");

                if (rk != null)
                {
                    string[] keyNames = rk.GetSubKeyNames();

                    // The pattern is not anchored and ignores case, so any key name containing the
                    // word followed by a space and four digits matches.
                    string patternMatch = "SolidWorks \\d{4}";
                    RegexOptions options = RegexOptions.IgnoreCase;
                    int max_swx_version = 0;
                    foreach (var keyName in keyNames)
                    {
                        // use regex to get version number
                        if (Regex.Match(keyName, patternMatch, options).Success)
                        {
                            // Versions are ranked by the last two characters of the name:
                            // "SolidWorks 2022" gives 22 and "SolidWorks 2024" gives 24, so the
                            // second name is returned. A name that does not end in two digits
                            // throws, which ends the scan and returns the best name found before
                            // it.
                            string swx_version = keyName.Substring(keyName.Length - 2, 2);
                            if (Convert.ToInt32(swx_version) > max_swx_version)
                            {
                                max_swx_version = Convert.ToInt32(swx_version);
                                SWxVersion = keyName;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            { }

            return SWxVersion;
        }
    }

    /// <summary>
    /// Shape of the store's read answer: a top-level "database" array of records.
    /// </summary>
    public class AppSettingsJSON
    {
        [JsonProperty("database")]
        public database[] Database { get; set; }
    }

    /// <summary>
    /// One settings record. A read may return several, and only the newest by TimeStamp is used.
    /// </summary>
    public class database
    {
        [JsonProperty("autoCheckLimit")]
        public int autoCheckLimit { get; set; }

        [JsonProperty("manualCheckLimit")]
        public int manualCheckLimit { get; set; }

        [JsonProperty("checkDelaySeconds")]
        public int checkDelaySeconds { get; set; }

        [JsonProperty("latestVersion")]
        public string latestVersion { get; set; }

        [JsonProperty("annualCost")]
        public double annualCost { get; set; }

        /// <summary>
        /// There is no JsonProperty here, so the member binds by its own name. Its value arrives as
        /// a string, which the converter below turns into a dictionary.
        /// </summary>
        [JsonConverter(typeof(SingleQuotedDictConverter))]
        public Dictionary<string, int> discountCodes { get; set; }

        [JsonProperty("timestamp")]
        public string TimeStamp { get; set; }
    }

    /// <summary>
    /// Posted with member names exactly as written, since no attributes rename them.
    /// </summary>
    public class ActivationJSON
    {
        public DateTime log_date { get; set; }
        public string email { get; set; }
        public string ip_address { get; set; }
        public string solidworks_version { get; set; }
        public string dim_iq_version { get; set; }
        public string computer_serial { get; set; }
    }

    public class SingleQuotedDictConverter : JsonConverter<Dictionary<string, int>>
    {
        public override Dictionary<string, int> ReadJson(JsonReader reader, Type objectType, Dictionary<string, int> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // The token must be a string, since reader.Value is cast to one. For example, "{'A':
            // 10}" becomes {"A": 10} and then a dictionary that maps A to 10.
            var doubleQuotedJsonString = ((string)reader.Value).Replace("'", "\"");
            return JsonConvert.DeserializeObject<Dictionary<string, int>>(doubleQuotedJsonString);
        }

        public override void WriteJson(JsonWriter writer, Dictionary<string, int> value, JsonSerializer serializer)
        {
            // Writes the same format back as a single string value; A mapped to 10 and B mapped to
            // 5 give "{'A': 10, 'B': 5}".
            var singleQuotedJsonString = "{" + string.Join(", ", value.Select(kvp => $"'{kvp.Key}': {kvp.Value}")) + "}";
            writer.WriteValue(singleQuotedJsonString);
        }
    }
}
