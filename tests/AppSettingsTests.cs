/*
 * Checks how AppSettings reads and writes its registry values: boolean switches, per-check
 * severity levels and the stored tolerance table. Each test starts from Registry.Reset() in the
 * constructor. Several assertions rely on earlier calls in the same test having written values
 * back, so the order of steps within a test matters.
 */
using System.Linq;
using DimIQ.Models;
using Xunit;

namespace DimIQ.Tests
{
    public class AppSettingsTests
    {
        public AppSettingsTests() => Registry.Reset();

        [Fact]
        public void A_missing_check_setting_reads_as_its_default_and_is_written_back()
        {
            Assert.False(AppSettings.GetRegValueBool("SpellCheck")); // no Settings key yet: nothing is created
            Assert.Null(Registry.Settings().GetValue("SpellCheck"));

            // Once the Settings key exists, a missing SpellCheck reads true and is stored as 1. A
            // missing DebugMode reads false and is stored as 0. ADMIN_LOCK reads false and is not
            // stored at all, as the asserts below check.
            Assert.True(AppSettings.GetRegValueBool("SpellCheck"));
            Assert.False(AppSettings.GetRegValueBool("DebugMode", true));
            Assert.False(AppSettings.GetRegValueBool(AppSettings.ADMIN_LOCK));

            var settings = Registry.Settings();
            Assert.Equal(1, System.Convert.ToInt32(settings.GetValue("SpellCheck")));
            Assert.Equal(0, System.Convert.ToInt32(settings.GetValue("DebugMode")));
            Assert.Null(settings.GetValue(AppSettings.ADMIN_LOCK));

            AppSettings.SetRegValue("SpellCheck", 0);
            Assert.False(AppSettings.GetRegValueBool("SpellCheck"));
        }

        [Fact]
        public void Severity_defaults_to_medium_except_spelling_and_tolerance_which_default_to_none()
        {
            // The Settings key is opened before any level is read, as in the first test.
            Registry.Settings();
            Assert.Equal(CriticalityLevel_e.Medium, AppSettings.GetCritFromRegistry("DanglingDims"));
            Assert.Equal(CriticalityLevel_e.None, AppSettings.GetCritFromRegistry("Tolerance"));
            AppSettings.SetRegValue("DanglingDims_LVL", (int)CriticalityLevel_e.High);
            // A stored 9 is not taken as a level: HiddenDims reads back as the Medium default.
            AppSettings.SetRegValue("HiddenDims_LVL", 9);
            AppSettings.SetRegValue("SpellCheck_LVL", (int)CriticalityLevel_e.High);

            Assert.Equal(CriticalityLevel_e.High, AppSettings.GetCritFromRegistry("DanglingDims"));
            Assert.Equal(CriticalityLevel_e.Medium, AppSettings.GetCritFromRegistry("HiddenDims"));
            Assert.Equal(CriticalityLevel_e.High, AppSettings.GetCritFromRegistry("SpellCheck")); // the user's choice is kept

            // Language is stored as a string. The level map below has exactly four entries, so
            // this value is not among them.
            AppSettings.SetRegValue("Language", "en_US", true);
            var levels = AppSettings.GetAllSeverityLevelSettings();
            Assert.Equal(CriticalityLevel_e.High, levels["DanglingDims_LVL"]);
            Assert.Equal(CriticalityLevel_e.High, levels["SpellCheck_LVL"]);
            Assert.Equal(CriticalityLevel_e.None, levels["Tolerance_LVL"]);
            Assert.Equal(4, levels.Count);
        }

        [Fact]
        public void Stored_tolerances_are_read_only_with_a_purchase_and_reset_to_the_defaults()
        {
            // ReadTols(false) returns the default table without creating TOLERANCE_KEY_PATH.
            var defaults = ToleranceModel.InitializeDefaultTolerances().ToList();
            Assert.Equal(defaults.Count, AppSettings.ReadTols(false).Count);
            Assert.Null(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AppSettings.TOLERANCE_KEY_PATH));

            AppSettings.WriteTols(defaults);
            // The one-row table written after the full default table replaces it rather than
            // merging with it, as the single row read back shows.
            AppSettings.WriteTols(new[] { new ToleranceModel { MinSize = 1, MaxSize = 50, Fine = 0.01, Medium = 0.02, Coarse = 0.03, VeryCoarse = 0.04 } });

            var purchased = AppSettings.ReadTols(true);
            Assert.Equal(0.02, purchased.Single().Medium); // the longer table's rows are gone
            Assert.Equal(50, purchased.Single().MaxSize);
            // Without a purchase the stored row is passed over, and the default first band comes
            // back.
            Assert.Equal(defaults[0].Fine, AppSettings.ReadTols(false)[0].Fine);

            // A second argument of true gives the default table back and stores it again.
            var reset = AppSettings.ReadTols(true, true);
            Assert.Equal(defaults.Count, reset.Count);
            Assert.Equal(defaults.Count, AppSettings.ReadTols(true).Count); // the defaults were stored again
        }
    }
}
