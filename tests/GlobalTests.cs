using Xunit;

namespace Common.Tests
{
    public class GlobalTests
    {
        [Fact]
        public void StoredClientComesBackBySteamId()
        {
            HttpClass http = new HttpClass();
            Global.httpDictionary["76561198000000001"] = http;
            Assert.Same(http, Global.getHttpClassBySteamId("76561198000000001"));
            Assert.Null(Global.getHttpClassBySteamId("76561198000000002"));
            Assert.Null(Global.getHttpClassBySteamId(null));
        }
    }
}
