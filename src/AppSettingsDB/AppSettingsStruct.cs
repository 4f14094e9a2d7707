using System.Collections.Generic;

namespace DimIQ.AppSettingsDB
{
    /// <summary>The app settings kept in the cloud settings store.</summary>
    public struct AppSettingsStruct
    {
        public int autoCheckLimit;
        public int manualCheckLimit;
        public int checkDelaySeconds;
        public string latestVersion;
        public double annualCost;
        public Dictionary<string, int> discountCodes;
    }
}
