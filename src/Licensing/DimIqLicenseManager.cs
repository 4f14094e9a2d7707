/*
 * Manages product licensing for add-ins named by appName, using a remote license server and
 * per-user registry storage. Trial and purchased keys are generated through the server and saved
 * under the current user's vendor registry key, where GetLicenseKeys reads them back.
 * ValidateLicenseKey sends the stored keys to the server, preferring the purchased key, and
 * SetNotifyMessageBasedOnResponse turns the reply into active flags, days remaining and user
 * notifications. Trial creation first checks a central record of earlier trial activations, which
 * it keeps in a static field. It then fills in the user's email from the first source, among
 * several, that returns one.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DimIQ.Licensing
{
    public static class DimIqLicenseManager
    {
        /// <summary>
        /// Registry value names for the two keys; both values can coexist under the same app
        /// subkey, and ValidateLicenseKey decides between them.
        /// </summary>
        private const string TRIALKEY = "TrialLicenseKey";
        private const string LICENSEKEY = "LicenseKey";

        private static string licenseServerURL = "https://vendor.example/";
        private static string verificationKey = "<VERIFICATION_KEY>";
        private static string creationtKey = "<CREATION_KEY>";
        /// <summary>
        /// Shared state written by HasUserPreviouslyActivatedTrial and read by CreateTrialIfValid,
        /// so the check must finish before the field is read.
        /// </summary>
        private static bool _hasUserPreviouslyActivatedTrial = false;

        public static void ActivateLicense(string licenseKey)
        {
            // Every activation detail is sent empty or zero; only the action, server settings and
            // the key itself carry data.
            string activatedLicenseSite = ""; string activatedDomain = ""; string licenseLastActivatedOnUTC = ""; int maxDevicesAllowed = 0; string transactionId = ""; string customerEmail = ""; string companyMetaData = "";

            ProductLicensing.ProductLicense productLicense = new ProductLicensing.ProductLicense();
            // Sends the AddLicense action for the given key to the license server.
            productLicense.LicenseAction(WordPressLicenseManagerNETClient.Consts.Action.AddLicense, licenseServerURL, verificationKey, licenseKey, activatedLicenseSite, activatedDomain, licenseLastActivatedOnUTC, maxDevicesAllowed, transactionId, customerEmail, companyMetaData);
        }

        public static void DeactivateLicense(string licenseKey)
        {
            string activatedLicenseSite = ""; string activatedDomain = ""; string licenseLastActivatedOnUTC = ""; int maxDevicesAllowed = 0; string transactionId = ""; string customerEmail = ""; string companyMetaData = "";

            ProductLicensing.ProductLicense productLicense = new ProductLicensing.ProductLicense();
            // Same request as ActivateLicense but with the RemoveLicense action.
            productLicense.LicenseAction(WordPressLicenseManagerNETClient.Consts.Action.RemoveLicense, licenseServerURL, verificationKey, licenseKey, activatedLicenseSite, activatedDomain, licenseLastActivatedOnUTC, maxDevicesAllowed, transactionId, customerEmail, companyMetaData);
        }

        public static async void CreateTrialIfValid(SwAddin swAddin)
        {
            // Awaiting here ensures the static flag has been refreshed from the central check
            // before the test below reads it.
            await Task.Run(() => HasUserPreviouslyActivatedTrial()); //Check for and store local variable
            if (_hasUserPreviouslyActivatedTrial == false)
            {
                // Only users with no recorded earlier trial get one; the app's ActiveTrial flag
                // becomes true only if a key was actually created and stored.
                swAddin.DimIqLicenseInfo.ActiveTrial = CreateTrial(swAddin.APPNAME);
            }
        }

        private static bool CreateTrial(string appName)
        {
            var trialCreated = false;
            string userEmail = GetUserEmail();
            // The installed version is passed to CreateTrialKey but is not sent to the server
            // there.
            string installedVersion = CheckVersion.FindInstalledVersion(appName);
            var ni = CreateTrialKey(appName, installedVersion, userEmail);
            if (ni.KeyCreated)
            {
                // Logging is started without being awaited, so the method reports success without
                // waiting for the record to be written.
                Task.Run(() => AppSettingsDB.CloudAppSettings.LogTrialActivationAsync(appName, userEmail)); //Log in our records that trial request is active
                trialCreated = true;
            }
            return trialCreated;
        }

        public static async Task<int> HasUserPreviouslyActivatedTrial()
        {
            // The answer travels through the static field; the returned 1 is a constant and
            // carries no result.
            _hasUserPreviouslyActivatedTrial = await AppSettingsDB.CloudAppSettings.HasUserPreviouslyActivatedTrial(); //Check centrally
            return 1;
        }

        public static NewLicenseInfo CreateTrialKey(string appName, string installedVersion, string userEmail)
        {
            NewLicenseInfo ni = new NewLicenseInfo();
            try
            {
                // For a trial, the literal "TRIAL" goes in the argument slot where
                // CreatePurchasedKey passes the transaction ID.
                const int trialLengthDays = 30;
                string trialText = "TRIAL";
                string companyMetaData = "";

                ProductLicensing.ProductLicense productLicense = new ProductLicensing.ProductLicense();
                ProductLicensing.ProductLicense.LicenseResponseInfo licenseResponseInfo;
                licenseResponseInfo = productLicense.GenerateNewLicenseKey(licenseServerURL, verificationKey, creationtKey, appName, userEmail,
                    trialLengthDays, trialText, companyMetaData);

                if (licenseResponseInfo.LicenseValid)
                {
                    ni.LicenseKey = licenseResponseInfo.LicenseKey;
                    // The key is written to the registry only when the server reports it valid, so
                    // a failed request leaves any existing trial key untouched.
                    SetLicenseKey(appName, ni.LicenseKey, true); //True to set as a trial key
                    ni.KeyCreated = true;
                }
                else
                {
                    ni.NotifyTitle = $"{appName} Trial Activation Error";
                    ni.NotifyMessage = $"Contact support@vendor.example for assistance";
                }
            }
            catch (Exception)
            {
                // Exceptions from the server call or the registry write propagate unchanged to the
                // caller.
                throw;
            }

            return ni;
        }
        /// <summary>
        /// expiryInHowManyDays is sent as the key's lifetime, and uniqueTransactionID goes in the
        /// slot that holds "TRIAL" for trial keys.
        /// </summary>
        public static NewLicenseInfo CreatePurchasedKey(string appName, int expiryInHowManyDays, string uniqueTransactionID = "", string contactEmail = "", string companyInfo = "")
        {
            NewLicenseInfo ni = new NewLicenseInfo();
            try
            {
                ProductLicensing.ProductLicense productLicense = new ProductLicensing.ProductLicense();
                ProductLicensing.ProductLicense.LicenseResponseInfo licenseResponseInfo;
                licenseResponseInfo = productLicense.GenerateNewLicenseKey(licenseServerURL, verificationKey, creationtKey, appName, contactEmail,
                    expiryInHowManyDays, uniqueTransactionID, companyInfo);

                if (licenseResponseInfo.LicenseValid)
                {
                    ni.LicenseKey = licenseResponseInfo.LicenseKey;
                    // Stored under the purchased value name, which ValidateLicenseKey checks ahead
                    // of any trial key.
                    SetLicenseKey(appName, ni.LicenseKey, false); //False to set purchased key

                    string activatedLicenseSite = ""; string activatedDomain = ""; string licenseLastActivatedOnUTC = ""; int maxDevicesAllowed = 0; string transactionId = ""; string customerEmail = ""; string companyMetaData = "";
                    // After storing the new key, sends a RemoveLicense action that passes the
                    // creation key in the license-key position and empty values for every other
                    // detail.
                    productLicense.LicenseAction(WordPressLicenseManagerNETClient.Consts.Action.RemoveLicense, licenseServerURL, verificationKey, creationtKey, activatedLicenseSite,
                        activatedDomain, licenseLastActivatedOnUTC, maxDevicesAllowed, transactionId, customerEmail, companyMetaData);
                    ni.KeyCreated = true;
                }
                else
                {
                    ni.NotifyTitle = "Purchased license could not be activated.";
                    ni.NotifyMessage = $"Contact support@vendor.example for assistance";
                }

            }
            catch (Exception)
            {
                throw;
            }

            return ni;
        }

        /// <summary>
        /// Tries four sources in a fixed order and returns the first non-empty email; a missing key
        /// (a null RegistryKey) or an empty subkey list throws, and that is caught so the next
        /// source is tried.
        /// </summary>
        public static string GetUserEmail()
        {
            string userEmail = "";
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Example Vendor\Versa Note"))
                {
                    // If the value is absent, calling ToString on null throws, which drops through
                    // to the Office lookup.
                    userEmail = registryKey.GetValue("UserEmail").ToString();
                    if (userEmail != null && userEmail != "") { return userEmail; }
                }
            }
            catch (Exception)
            {
                //do nothing, try another way.
            }
            try
            {
                using (RegistryKey baseKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office"))
                {
                    // Takes the first Office version subkey and then, below, its first identity;
                    // with no identities the index throws and the next source is tried.
                    RegistryKey idkey = baseKey.OpenSubKey(baseKey.GetSubKeyNames()[0] + @"\Common\Identity\Identities");
                    userEmail = (string)idkey.OpenSubKey(idkey.GetSubKeyNames()[0]).GetValue("EmailAddress");
                }
                if (userEmail != null && userEmail != "") { return userEmail; }
            }
            catch (Exception)
            {
                //do nothing, try another way.
            }
            try
            {
                using (RegistryKey baseKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\IdentityCRL\UserExtendedProperties"))
                {
                    // Here the name of the first subkey itself is taken as the email address.
                    userEmail = baseKey.GetSubKeyNames()[0];
                }
                if (userEmail != null && userEmail != "") { return userEmail; }
            }
            catch (Exception)
            {
                //do nothing, try another way.
            }
            try
            {
                // Reads the email from the current directory user principal; this throws when no
                // directory context is available, which is caught.
                userEmail = System.DirectoryServices.AccountManagement.UserPrincipal.Current.EmailAddress;
                if (userEmail != null && userEmail != "") { return userEmail; }

            }
            catch (Exception)
            {
                //do nothing, try another way.
            }
            // An empty string means no source produced an address, and CreateTrial still sends it
            // to the server.
            return ""; //if nothing found return empty string
        }

        public static LicenseKeys GetLicenseKeys(string appName)
        {
            try
            {
                LicenseKeys licenseKeys = new LicenseKeys();
                // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same
                // location that SetLicenseKey writes.
                RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                localKey = localKey.OpenSubKey(@"SOFTWARE\Example Vendor\" + appName);

                // When the app subkey does not exist, a LicenseKeys object is returned without
                // either key being assigned.
                if (localKey != null)
                {
                    licenseKeys.TrialKey = (string)localKey.GetValue(TRIALKEY);
                    licenseKeys.PurchKey = (string)localKey.GetValue(LICENSEKEY);
                }

                return licenseKeys;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static void SetLicenseKey(string appName, string licenseKey, bool trial)
        {
            try
            {
                RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                // CreateSubKey opens the subkey or creates it if it is missing, and returns a
                // writable key for the SetValue calls.
                localKey = localKey.CreateSubKey(@"SOFTWARE\Example Vendor\" + appName);

                if (trial)
                {
                    localKey.SetValue(TRIALKEY, licenseKey);
                }
                else
                {
                    localKey.SetValue(LICENSEKEY, licenseKey);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns flags cleared to inactive with zero days unless the server confirms a key; when
        /// neither key is stored, no server call is made and LicenseResponseInfo is not assigned.
        /// </summary>
        public static DimIqLicenseInfo ValidateLicenseKey(LicenseKeys licenseKeys, bool notifyUser, string appName)
        {
            DimIqLicenseInfo dimIqNoteLicenseInfo = new DimIqLicenseInfo();

            dimIqNoteLicenseInfo.ActiveTrial = false;
            dimIqNoteLicenseInfo.TrialDaysRemaining = 0;
            dimIqNoteLicenseInfo.ActivePurch = false;
            dimIqNoteLicenseInfo.PurchDaysRemaining = 0;

            ProductLicensing.ProductLicense productLicense = new ProductLicensing.ProductLicense();
            ProductLicensing.ProductLicense.LicenseResponseInfo licenseResponse = new ProductLicensing.ProductLicense.LicenseResponseInfo();

            if (licenseKeys.PurchKey != "" && licenseKeys.PurchKey != null)
            {
                licenseResponse = productLicense.CheckLicense(licenseServerURL, verificationKey, appName, licenseKeys.PurchKey);
                // Overwrites the server's echoed key with the stored one, which also keeps
                // LicenseKey non-null for the purchased path in SetNotifyMessageBasedOnResponse.
                licenseResponse.LicenseKey = licenseKeys.PurchKey; //Sets the key here, otherwise the EPDM plugin searches for a non existent PurchaseKey property in registry
                dimIqNoteLicenseInfo.LicenseResponseInfo = licenseResponse;
            }

            //If not valid, check for a trial key
            if (!licenseResponse.LicenseValid)
            {
                //Let purchased keys take precendence and report their error message.
                if (licenseKeys.PurchKey != "" && licenseKeys.PurchKey != null)
                {
                    // An invalid purchased key stops here, so a stored trial key is never checked
                    // while a purchased key is present.
                    SetNotifyMessageBasedOnResponse(ref dimIqNoteLicenseInfo, false, notifyUser, appName); //False for non trial key
                    return dimIqNoteLicenseInfo;
                }

                if (licenseKeys.TrialKey != "" && licenseKeys.TrialKey != null)
                {
                    licenseResponse = productLicense.CheckLicense(licenseServerURL, verificationKey, appName, licenseKeys.TrialKey);
                    dimIqNoteLicenseInfo.LicenseResponseInfo = licenseResponse;

                    SetNotifyMessageBasedOnResponse(ref dimIqNoteLicenseInfo, true, notifyUser, appName); //True for trial key
                    return dimIqNoteLicenseInfo;
                }
            }

            else
            {
                //Versa Note is only licensed when the purchased key includes the ENT transaction ID
                string[] _transactionIDs = null;
                // TransactionID may be null, in which case _transactionIDs stays null and the app
                // is treated as unlicensed.
                try { _transactionIDs = dimIqNoteLicenseInfo.LicenseResponseInfo.TransactionID?.Split(','); } catch (Exception) { }
                // Matching is exact per comma-separated item: "ABC,ENT" passes, but "ABC, ENT"
                // gives " ENT" and fails, as does "ENTERPRISE".
                if (appName == "Versa Note" && (_transactionIDs == null || !_transactionIDs.Contains("ENT")))
                {
                    // Marking the response invalid sends SetNotifyMessageBasedOnResponse down its
                    // invalid branch, so ActivePurch stays false and any message depends on the
                    // server's response text.
                    dimIqNoteLicenseInfo.LicenseResponseInfo.LicenseValid = false;
                    dimIqNoteLicenseInfo.ActivePurch = false;
                }

                SetNotifyMessageBasedOnResponse(ref dimIqNoteLicenseInfo, false, notifyUser, appName); //False for non trial key
                return dimIqNoteLicenseInfo;
            }

            // Reached when no purchased key is stored and the trial key is empty or null.
            return dimIqNoteLicenseInfo;
        }

        private static void SetNotifyMessageBasedOnResponse(ref DimIqLicenseInfo dimIqNoteLicenseInfo, bool trialLicense, bool notifyUser, string appName)
        {
            // Title and message are cleared first, so on a valid key outside the warning window no
            // message is shown; NotifyType and NotifyClickDestination are not reset here.
            dimIqNoteLicenseInfo.NotifyTitle = "";
            dimIqNoteLicenseInfo.NotifyMessage = "";
            if (dimIqNoteLicenseInfo.LicenseResponseInfo.LicenseValid)
            {
                // The cast truncates toward zero: an expiry 7.9 days away gives 7 and triggers the
                // trial warning, while 8.2 gives 8 and does not; a past expiry gives zero or a
                // negative value.
                int daysRemaining = (int)(dimIqNoteLicenseInfo.LicenseResponseInfo.ExpiryDate - DateTime.Now).TotalDays;
                if (trialLicense)
                {
                    dimIqNoteLicenseInfo.ActiveTrial = true;
                    dimIqNoteLicenseInfo.TrialDaysRemaining = daysRemaining;
                    // Trials warn in their final 7 days, but the active flag and day count are set
                    // whether or not notifyUser is true.
                    if (daysRemaining <= 7)
                    {
                        if (notifyUser)
                        {
                            dimIqNoteLicenseInfo.NotifyTitle = $"Dim IQ Trial Ending Soon";
                            dimIqNoteLicenseInfo.NotifyMessage = StandardMessages.TrialExpiringMessage(daysRemaining);
                            dimIqNoteLicenseInfo.NotifyType = NotifyType.Warning;
                        }
                    }
                }
                else
                {
                    dimIqNoteLicenseInfo.ActivePurch = true;
                    dimIqNoteLicenseInfo.PurchDaysRemaining = daysRemaining;
                    // Purchased keys warn from 28 days out, four times the trial window.
                    if (daysRemaining <= 28)
                    {
                        if (notifyUser)
                        {
                            dimIqNoteLicenseInfo.NotifyTitle = $"License Expiring";
                            dimIqNoteLicenseInfo.NotifyMessage = StandardMessages.LicenseExpiringMessage(daysRemaining, appName);
                            dimIqNoteLicenseInfo.NotifyType = NotifyType.Warning;
                        }
                    }
                }

                return;
            }

            //For unvalid license responses
            if (dimIqNoteLicenseInfo.LicenseResponseInfo.LicenseResponseMessage != null)
            {
                // The server text is lowercased, so these checks ignore case; the secret-key check
                // runs before the expiry check, so a message containing both phrases is shown as a
                // server-contact problem.
                if (dimIqNoteLicenseInfo.LicenseResponseInfo.LicenseResponseMessage.ToLower().Contains("api secret key"))
                {
                    if (notifyUser)
                    {
                        dimIqNoteLicenseInfo.NotifyTitle = $"Unable to contact license server";
                        dimIqNoteLicenseInfo.NotifyMessage = $"Click here to download the latest version of {appName} from vendor.example";
                        dimIqNoteLicenseInfo.NotifyClickDestination = "https://vendor.example/";
                        dimIqNoteLicenseInfo.NotifyType = NotifyType.Warning;
                    }
                    return;
                }
                else if (dimIqNoteLicenseInfo.LicenseResponseInfo.LicenseResponseMessage.ToLower().Contains("expired"))
                {
                    if (notifyUser)
                    {
                        dimIqNoteLicenseInfo.NotifyTitle = $"Your license has expired.";
                        dimIqNoteLicenseInfo.NotifyMessage = $"Click here to visit vendor.example to purchase a license.";
                        dimIqNoteLicenseInfo.NotifyClickDestination = "https://vendor.example/";
                        dimIqNoteLicenseInfo.NotifyType = NotifyType.Error;
                    }
                    return;
                }
                else if (dimIqNoteLicenseInfo.LicenseResponseInfo.LicenseKey == null)
                {
                    if (notifyUser)
                    {
                        dimIqNoteLicenseInfo.NotifyTitle = $"License Error";
                        dimIqNoteLicenseInfo.NotifyMessage = $"{dimIqNoteLicenseInfo.LicenseResponseInfo.LicenseResponseMessage}";
                        dimIqNoteLicenseInfo.NotifyType = NotifyType.Error;
                    }
                    return;
                }
            }
        }
    }
}
