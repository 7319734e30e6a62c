using Xunit;

namespace CommandSender.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartedPluginRegistersAndAKeyPressSendsItsPacket()
        {
            // The rig waits for the plugin's registration before it returns.
            using var rig = new Rig();
            rig.Appear("obravia.blackout");
            rig.Run("down k");
            Assert.Equal("tcp [Q3]", rig.Packet());
        }
    }
}
