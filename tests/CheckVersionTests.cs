/*
 * Checks the update check against the 64-bit local machine uninstall key and the version service's
 * answer. The first test builds its own uninstall entries. FindInstalledVersion finds the version
 * there by DisplayName, and NotifyIfNewVersion compares it with the offered version; toasts are
 * counted through NotificationManager.Shown.
 */
using System.Linq;
using System.Net.Http;
using Microsoft.Win32;
using Notification.Wpf;
using Xunit;

namespace DimIQ.Tests
{
    public class CheckVersionTests
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        [Fact]
        public void The_installed_version_comes_from_the_uninstall_key_and_a_newer_one_is_announced()
        {
            var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // Removing the whole tree first keeps entries left from earlier runs out of the
            // search.
            hklm.DeleteSubKeyTree(Uninstall, false);
            hklm.CreateSubKey(Uninstall + @"\{OTHER}").SetValue("DisplayName", "Other App");
            var key = hklm.CreateSubKey(Uninstall + @"\{DIMIQ}");
            key.SetValue("DisplayName", "Dim IQ");
            key.SetValue("DisplayVersion", "1.2.1");

            // The name matches regardless of case, and a name with no entry gives null.
            Assert.Equal("1.2.1", CheckVersion.FindInstalledVersion("dim iq"));
            Assert.Null(CheckVersion.FindInstalledVersion("Versa Note"));

            NotificationManager.ClearShown();
            // A leading v is ignored, and an equal version raises no toast. 1.2.10 counts as newer
            // than 1.2.1, so the parts are compared as numbers, not as text.
            CheckVersion.NotifyIfNewVersion("Dim IQ", "v1.2.1");
            Assert.Empty(NotificationManager.Shown);
            CheckVersion.NotifyIfNewVersion("Dim IQ", "1.2.10");
            Assert.Equal("Dim IQ Update Available", NotificationManager.Shown.Single().Content.Title);

            key.SetValue("DisplayVersion", "1.10.2"); // a two-digit minor is still older than 2.0.0
            NotificationManager.ClearShown();
            CheckVersion.NotifyIfNewVersion("Dim IQ", "2.0.0");
            Assert.Single(NotificationManager.Shown);
        }

        [Fact]
        public void ParseVersionResponse_takes_the_latest_record()
        {
            var response = new HttpResponseMessage { Content = new StringContent(
                "{\"database\":[{\"version\":\"1.3.0\",\"timestamp\":\"2026-05-01 10:00\"},{\"version\":\"1.2.0\",\"timestamp\":\"2026-01-01 10:00\"}]}") };
            Assert.Equal("1.3.0", CheckVersion.ParseVersionResponse(response));
        }
    }
}
