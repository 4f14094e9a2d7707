/*
 * Checks how CloudAppSettings reads records from the settings store. Some tests parse app settings
 * and user records from canned answers. Others make round trips against a
 * CloudSettingsServer.Server run on a loopback port. StartStore points the CLOUD_SETTINGS_URL
 * setting at that server so the calls in those tests go there, and each such test disposes the
 * server when it is done.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using DimIQ.AppSettingsDB;
using Xunit;

namespace DimIQ.Tests
{
    public class CloudAppSettingsTests
    {
        private static HttpResponseMessage Answer(string json) => new HttpResponseMessage { Content = new StringContent(json) };

        [Fact]
        public void ParseSettingsResponse_takes_the_latest_record_with_its_discount_codes()
        {
            // The first record is also the latest one. Its values win, and only its discount
            // codes, given as a single-quoted string, end up in the dictionary.
            var settings = CloudAppSettings.ParseSettingsResponse(Answer(
                "{\"database\":[" +
                "{\"autoCheckLimit\":9,\"manualCheckLimit\":9,\"latestVersion\":\"1.4.0\",\"annualCost\":99,\"discountCodes\":\"{'OLD': 5}\",\"timestamp\":\"2026-06-01 09:00\"}," +
                "{\"autoCheckLimit\":3,\"manualCheckLimit\":5,\"checkDelaySeconds\":2,\"latestVersion\":\"1.2.1\",\"annualCost\":49.5,\"discountCodes\":\"{'SAVE10': 10, 'HALF': 50}\",\"timestamp\":\"2026-01-01 09:00\"}]}"));

            Assert.Equal("1.4.0", settings.latestVersion);
            Assert.Equal(9, settings.manualCheckLimit);
            Assert.Equal(5, settings.discountCodes["OLD"]);
            Assert.Single(settings.discountCodes);

            // An empty body gives a settings object with no version instead of an exception.
            Assert.Null(CloudAppSettings.ParseSettingsResponse(Answer("")).latestVersion); // an empty answer has no records
        }

        [Fact]
        public void ParseUserResponse_finds_no_trial_logged_from_other_computers()
        {
            // The only record belongs to another computer serial, so no earlier trial is found for
            // this computer.
            Assert.False(CloudAppSettings.ParseUserResponse(Answer(
                "{\"database\":[{\"email\":\"a@example.com\",\"computer_serial\":\"SERIAL-OF-ANOTHER-PC\"}]}")));
        }
    
        /// <summary>Starts the replacement store on a free loopback port and points the CloudSettingsUrl setting at it.</summary>
        private static CloudSettingsServer.Server StartStore()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // server can bind that same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new CloudSettingsServer.Server(port);
            server.Start();
            // The registry is reset before the URL is stored, so the reset does not wipe the
            // setting the tests depend on.
            Registry.Reset();
            // Every Windows has the uninstall key that the trial log reads the installed version from.
            Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            AppSettings.SetRegValue(AppSettings.CLOUD_SETTINGS_URL, server.BaseUrl, true);
            return server;
        }

        [Fact]
        public void A_trial_logged_for_this_computer_is_found_afterwards()
        {
            using (StartStore())
            {
                // Against a fresh store nothing is logged yet. After LogTrialActivationAsync
                // succeeds, the same query finds the trial for this computer.
                Assert.False(CloudAppSettings.HasUserPreviouslyActivatedTrial().Result);

                var logged = CloudAppSettings.LogTrialActivationAsync("Dim IQ", "user@example.com").Result;

                Assert.True(logged.IsSuccessStatusCode);
                Assert.True(CloudAppSettings.HasUserPreviouslyActivatedTrial().Result);
            }
        }

        [Fact]
        public void App_settings_stored_in_the_store_are_read_back_latest_first()
        {
            using (var server = StartStore())
            using (var client = new HttpClient())
            {
                // The older record is posted first, so reading back 1.3.0 shows that the newer
                // record is the one returned, not the first one stored.
                foreach (var record in new[]
                {
                    "{\"manualCheckLimit\":2,\"latestVersion\":\"1.2.0\",\"annualCost\":40,\"discountCodes\":\"{'A': 1}\",\"timestamp\":\"2026-01-01 09:00\"}",
                    "{\"manualCheckLimit\":5,\"latestVersion\":\"1.3.0\",\"annualCost\":49.5,\"discountCodes\":\"{'SAVE10': 10, 'HALF': 50}\",\"timestamp\":\"2026-03-01 09:00\"}"
                })
                    client.PostAsync(server.BaseUrl + "new?collection=dimiq_app_settings", new StringContent(record, Encoding.UTF8, "application/json")).Wait();

                var settings = CloudAppSettings.ParseSettingsResponse(client.GetAsync(server.BaseUrl + "read?collection=dimiq_app_settings").Result);

                Assert.Equal("1.3.0", settings.latestVersion);
                Assert.Equal(5, settings.manualCheckLimit);
                // annualCost keeps its fraction, and the discount codes parse from the same
                // single-quoted form used in the canned answer above.
                Assert.Equal(49.5, settings.annualCost);
                Assert.Equal(50, settings.discountCodes["HALF"]);
            }
        }
    }
}
