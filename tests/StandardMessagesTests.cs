/*
 * Checks the exact texts StandardMessages builds for found issues, licence expiry and the about
 * box.
 */
using Xunit;

namespace DimIQ.Tests
{
    public class StandardMessagesTests
    {
        [Fact]
        public void FoundIssuesMessage_lists_only_the_kinds_found_in_order()
        {
            string nl = System.Environment.NewLine;
            // Counts of zero are left out, and the remaining kinds keep a fixed order. Spelling is
            // passed as a flag, so it gets a line with no count.
            Assert.Equal("The following drawing issues were detected:" + nl + nl + "- Table Issues: 2" + nl + "- Dimension Issues: 3"
                + nl + "- Spelling Errors" + nl + "- View Issues: 1", StandardMessages.FoundIssuesMessage(2, 0, 3, true, 1));
            // With nothing found, only the heading and one newline remain.
            Assert.Equal("The following drawing issues were detected:" + nl, StandardMessages.FoundIssuesMessage(0, 0, 0, false, 0));
        }

        [Fact]
        public void Licence_and_about_texts_put_the_name_and_days_in_place()
        {
            Assert.Equal("Your X license will expire in 5 days. Click here to visit dordafen.ca to continue enjoying this product.",
                StandardMessages.LicenseExpiringMessage(5, "X"));
            Assert.StartsWith("Your free trial of Dim IQ expires in 3 days.", StandardMessages.TrialExpiringMessage(3));
            Assert.StartsWith("Dim IQ would not be possible", StandardMessages.GetAboutInfo("Dim IQ"));
        }
    }
}
