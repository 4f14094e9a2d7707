using System.Net.Http;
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
            var settings = CloudAppSettings.ParseSettingsResponse(Answer(
                "{\"database\":[" +
                "{\"autoCheckLimit\":9,\"manualCheckLimit\":9,\"latestVersion\":\"1.4.0\",\"annualCost\":99,\"discountCodes\":\"{'OLD': 5}\",\"timestamp\":\"2026-06-01 09:00\"}," +
                "{\"autoCheckLimit\":3,\"manualCheckLimit\":5,\"checkDelaySeconds\":2,\"latestVersion\":\"1.2.1\",\"annualCost\":49.5,\"discountCodes\":\"{'SAVE10': 10, 'HALF': 50}\",\"timestamp\":\"2026-01-01 09:00\"}]}"));

            Assert.Equal("1.4.0", settings.latestVersion);
            Assert.Equal(9, settings.manualCheckLimit);
            Assert.Equal(5, settings.discountCodes["OLD"]);
            Assert.Single(settings.discountCodes);
        }

        [Fact]
        public void ParseUserResponse_finds_no_trial_logged_from_other_computers()
        {
            Assert.False(CloudAppSettings.ParseUserResponse(Answer(
                "{\"database\":[{\"email\":\"a@example.com\",\"computer_serial\":\"SERIAL-OF-ANOTHER-PC\"}]}")));
        }
    }
}
