using Microsoft.Win32;
using Xunit;

// The tests share one registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DimIQ.Tests
{
    internal static class Registry
    {
        /// <summary>Removes the add-in's settings and licence keys, so a test starts from a new install.</summary>
        public static void Reset()
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\DordaFen", false);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Example Vendor", false);
        }

        /// <summary>Creates the Settings key, as the installer does; values missing from it then get their defaults.</summary>
        public static RegistryKey Settings() => Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AppSettings.SETTINGS_KEY_PATH);
    }
}
