using ProductLicensing;

namespace DimIQ.Licensing
{
    /// <summary>The licence state of the add-in and what to tell the user about it.</summary>
    public class DimIqLicenseInfo
    {
        public bool ActiveTrial;
        public int TrialDaysRemaining;
        public bool ActivePurch;
        public int PurchDaysRemaining;
        public ProductLicense.LicenseResponseInfo LicenseResponseInfo = new ProductLicense.LicenseResponseInfo();
        public string NotifyTitle;
        public string NotifyMessage;
        public string NotifyClickDestination;
        public NotifyType NotifyType;
    }

    /// <summary>The keys stored in the registry for one product.</summary>
    public class LicenseKeys
    {
        public string TrialKey;
        public string PurchKey;
    }

    /// <summary>The result of asking the licence server for a new key.</summary>
    public class NewLicenseInfo
    {
        public bool KeyCreated;
        public string LicenseKey;
        public string NotifyTitle;
        public string NotifyMessage;
    }
}
