using HardwareLibrary;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class HatzfanaTests
    {
        [Fact]
        public void SecretsRoundTripThroughCipHatzpana()
        {
            string hidden = Hatzfana.hatzfen("s3cret-Key");
            Assert.NotEqual("s3cret-Key", hidden);
            Assert.Equal("s3cret-Key", Hatzfana.iHatzfen(hidden));
        }
    }
}
