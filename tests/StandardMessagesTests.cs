using Xunit;

namespace DimIQ.Tests
{
    public class StandardMessagesTests
    {
        [Fact]
        public void FoundIssuesMessage_lists_only_the_kinds_found_in_order()
        {
            string nl = System.Environment.NewLine;
            Assert.Equal("The following drawing issues were detected:" + nl + nl + "- Table Issues: 2" + nl + "- Dimension Issues: 3"
                + nl + "- Spelling Errors" + nl + "- View Issues: 1", StandardMessages.FoundIssuesMessage(2, 0, 3, true, 1));
        }
    }
}
