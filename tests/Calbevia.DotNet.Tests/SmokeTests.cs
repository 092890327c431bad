using Xunit;

namespace Calbevia.DotNet.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs() { Assert.True(true); }
    }
}
