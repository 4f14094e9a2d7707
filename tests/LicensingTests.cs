/*
 * Checks DimIqLicenseManager: storing keys per product name, validating them and creating new
 * ones, together with the notice fields that validation fills in. Every test resets the registry
 * first, so keys from one test never reach another.
 */
using DimIQ.Licensing;
using Xunit;

namespace DimIQ.Tests
{
    /// <summary>The licence server stand-in refuses every key, so no path through validation gives a licence.</summary>
    public class LicensingTests
    {
        public LicensingTests() => Registry.Reset();

        [Fact]
        public void A_purchased_key_is_refused_and_kept_without_a_notice()
        {
            // A third argument of false stores the key as the purchased key, as the Versa Note
            // test shows through PurchKey.
            DimIqLicenseManager.SetLicenseKey("Dim IQ", "PURCH-1", false);

            var info = DimIqLicenseManager.ValidateLicenseKey(DimIqLicenseManager.GetLicenseKeys("Dim IQ"), true, "Dim IQ");

            Assert.False(info.ActivePurch);
            Assert.False(info.ActiveTrial);
            Assert.Equal("PURCH-1", info.LicenseResponseInfo.LicenseKey);
            // A refused purchased key gets no notice title, even with notify set to true.
            Assert.Equal("", info.NotifyTitle);
        }

        [Fact]
        public void A_refused_trial_key_tells_the_user_the_server_answer()
        {
            DimIqLicenseManager.SetLicenseKey("Dim IQ", "TRIAL-1", true);

            var info = DimIqLicenseManager.ValidateLicenseKey(DimIqLicenseManager.GetLicenseKeys("Dim IQ"), true, "Dim IQ");

            Assert.False(info.ActiveTrial);
            Assert.Equal("License Error", info.NotifyTitle);
            // The notice repeats the server's response message. With the notify flag false, the
            // title stays empty.
            Assert.Equal(info.LicenseResponseInfo.LicenseResponseMessage, info.NotifyMessage);
            Assert.Equal(NotifyType.Error, info.NotifyType);

            var quiet = DimIqLicenseManager.ValidateLicenseKey(DimIqLicenseManager.GetLicenseKeys("Dim IQ"), false, "Dim IQ");
            Assert.Equal("", quiet.NotifyTitle);
        }

        [Fact]
        public void The_Versa_Note_fallback_gives_no_licence_either()
        {
            DimIqLicenseManager.SetLicenseKey("Versa Note", "VN-ENT", false);

            var keys = DimIqLicenseManager.GetLicenseKeys("Versa Note");
            var info = DimIqLicenseManager.ValidateLicenseKey(keys, true, "Versa Note");

            Assert.Equal("VN-ENT", keys.PurchKey);
            // Keys are kept per product name, so storing the Versa Note key leaves the Dim IQ
            // purchased key null.
            Assert.Null(DimIqLicenseManager.GetLicenseKeys("Dim IQ").PurchKey);
            Assert.False(info.ActivePurch || info.ActiveTrial);
        }

        [Fact]
        public void No_trial_or_purchased_key_is_created()
        {
            var trial = DimIqLicenseManager.CreateTrialKey("Dim IQ", "1.2.1", "user@example.com");
            var purchased = DimIqLicenseManager.CreatePurchasedKey("Dim IQ", 365);

            Assert.False(trial.KeyCreated);
            // Each failure sets its own title, and the trial title names the product.
            Assert.Equal("Dim IQ Trial Activation Error", trial.NotifyTitle);
            Assert.False(purchased.KeyCreated);
            Assert.Equal("Purchased license could not be activated.", purchased.NotifyTitle);
            // A failed creation stores neither key.
            var keys = DimIqLicenseManager.GetLicenseKeys("Dim IQ");
            Assert.Null(keys.TrialKey);
            Assert.Null(keys.PurchKey);
        }
    }
}
