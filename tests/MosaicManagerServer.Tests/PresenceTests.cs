using Xunit;

namespace MosaicManagerServer.Tests
{
    [Collection("server")]
    public class PresenceTests
    {
        private readonly ServerFixture server;
        public PresenceTests(ServerFixture server) { this.server = server; }

        [Fact]
        public void AreYouHereAnswersYes()
        {
            Assert.Equal("yes", server.Get("areYouHere/"));
        }
    }
}
