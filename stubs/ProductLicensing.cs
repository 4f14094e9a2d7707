// Stand-in for ProductLicensing and WordPressLicenseManagerNETClient, the client of the licence
// server. That server cannot be reached from here, so this client always refuses: no key is
// valid, no key is created, and nothing is activated or deactivated.
using System;

namespace WordPressLicenseManagerNETClient
{
    public static class Consts
    {
        public enum Action { AddLicense, RemoveLicense, CheckLicense, CreateLicense }
    }
}

namespace ProductLicensing
{
    public class ProductLicense
    {
        public class LicenseResponseInfo
        {
            public bool LicenseValid { get; set; }
            public string LicenseKey { get; set; }
            public string LicenseResponseMessage { get; set; }
            public DateTime ExpiryDate { get; set; }
            public string TransactionID { get; set; }
        }

        private static LicenseResponseInfo Refused(string serverUrl) => new LicenseResponseInfo
        {
            LicenseValid = false,
            LicenseResponseMessage = $"The license server at {serverUrl} could not be reached."
        };

        public LicenseResponseInfo CheckLicense(string serverUrl, string verificationKey, string productName, string licenseKey) => Refused(serverUrl);

        public LicenseResponseInfo GenerateNewLicenseKey(string serverUrl, string verificationKey, string creationKey, string productName,
            string email, int expiryInDays, string transactionId, string companyMetaData) => Refused(serverUrl);

        public LicenseResponseInfo LicenseAction(WordPressLicenseManagerNETClient.Consts.Action action, string serverUrl, string verificationKey,
            string licenseKey, string registeredSite, string registeredDomain, string lastActivatedOnUtc, int maxDevices,
            string transactionId, string customerEmail, string companyMetaData) => Refused(serverUrl);
    }
}
