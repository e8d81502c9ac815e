/*
 * Checks that MidanixSettings stores a typed server address, and that a blank answer in a second
 * run keeps it.
 */
using Xunit;

namespace ZalnoRo.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsStoresTheTypedUrlAndABlankAnswerKeepsIt()
        {
            var host = new RhinoHost();

            var output = host.Run(null, 0, "MidanixSettings", "http://127.0.0.1:5000");
            Assert.Contains("<https://bridge-server.example>", output);
            Assert.Contains("MIDANIX: Server-URL gesetzt auf http://127.0.0.1:5000", output);
            Assert.Equal("http://127.0.0.1:5000", host.Setting("ServerUrl"));

            // The empty line becomes a blank answer; the prompt then shows the stored address as
            // its default.
            output = host.Run(null, 0, "MidanixSettings", "");
            Assert.Contains("<http://127.0.0.1:5000>", output);
            Assert.Contains("MidanixSettings: Nothing", output);
            Assert.Equal("http://127.0.0.1:5000", host.Setting("ServerUrl"));
        }
    }
}
