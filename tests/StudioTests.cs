using Xunit;

namespace PelneLia.Tests
{
    [Collection("host")]
    public class StudioTests
    {
        readonly Host host;

        public StudioTests(Host host)
        {
            this.host = host;
        }

        [Fact]
        public void StudioAnswersTheAppVersion()
        {
            var r = host.Json("GET", "/v2/studio");
            // Item1 holds the status code and Item2 the response body.
            Assert.Equal(200, r.Item1);
            Assert.Equal("1.0.0.0", (string)r.Item2["collection"][0]["version"]);
        }
    }
}
