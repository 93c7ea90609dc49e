using System.Collections.Generic;
using Xunit;

namespace IxdeVio.Tests
{
    public class JsonMiniTests
    {
        [Fact]
        public void Smoke() { Assert.Equal(1, JsonMini.Int(JsonMini.AsObj(JsonMini.Parse("{\"a\":1}")), "a", 0)); }
    }
}
