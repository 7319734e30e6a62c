/*
 * Tests how the plugin answers its property inspector. A refreshList request reads a list from the
 * device and replies with value/label items, a targetId and an error, and a request that cannot be
 * answered returns an error with no items. The error log is sent newest first and can be cleared.
 * Each test builds a Rig, makes an action appear, runs event lines, then checks the messages that
 * were sent.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CommandSender.Tests
{
    public class PropertyInspectorTests
    {
        /// <summary>
        /// The listKind filter separates list replies from other property-inspector messages, such
        /// as the error log.
        /// </summary>
        private static JObject ListReply(Rig rig) => rig.Sent("sendToPropertyInspector", p => p["listKind"] != null);

        /// <summary>
        /// Items are flattened to value=label and joined by " | ", so one assertion checks order,
        /// values and labels together.
        /// </summary>
        private static string Items(JObject reply) => string.Join(" | ", reply["items"].Select(i => $"{i["value"]}={i["label"]}"));

        [Fact]
        public void ListsAreReadFromTheDeviceAsItems()
        {
            using var rig = new Rig(new Dictionary<string, string>
            {
                ["A"] = "[0]Program*[1]\r\n[x]Aux",
                ["K"] = "0,Program,BG,clip.mp4*1,Aux,FG,",
                ["B"] = "a.mp4* b.mp4 \r\n",
            });
            rig.Appear("obravia.playclip");

            rig.Run("send k {\"refreshList\":\"surfaceIndex\",\"targetId\":\"surfaceIndex0\"}");
            JObject reply = ListReply(rig);
            Assert.Equal("surfaceIndex0", (string)reply["targetId"]);
            // Entries are numbered by position, so the blank second entry still gets value 1. A
            // numeric bracket prefix like [0] is dropped, but [x] stays in the label.
            Assert.Equal("0=0 — Program | 1=1 —  | 2=2 — [x]Aux", Items(reply));
            Assert.Equal(JTokenType.Null, reply["error"].Type);
            Assert.Equal("tcp [A]", rig.Packet());

            rig.Run("send k {\"refreshList\":\"surfaceName\"}");
            // Each name is both value and label, and the blank entry is left out.
            Assert.Equal("Program=Program | [x]Aux=[x]Aux", Items(ListReply(rig)));

            rig.Run("send k {\"refreshList\":\"running\"}");
            // The second entry is not listed because its last field is empty.
            Assert.Equal("0=Program · BG: clip.mp4", Items(ListReply(rig)));

            rig.Run("send k {\"refreshList\":\"clips\"}");
            // Surrounding spaces and the trailing line break are trimmed from each name.
            Assert.Equal("a.mp4=a.mp4 | b.mp4=b.mp4", Items(ListReply(rig)));
        }

        [Theory]
        [InlineData("{}", "{\"refreshList\":\"nothing\"}", "Unknown list type \"nothing\".")]
        [InlineData("{\"port0\":null}", "{\"refreshList\":\"clips\"}", "Set an IP address and port first.")]
        [InlineData("{\"communicationMode0\":\"Udp\"}", "{\"refreshList\":\"clips\"}", "Reading lists from the device needs TCP.")]
        [InlineData("{}", "{\"refreshList\":\"clips\"}", "The device returned an empty list.")]
        public void ListRequestsThatCannotBeAnsweredSayWhy(string settings, string request, string error)
        {
            // This reply trims to nothing, which gives the last case its empty-list error; the
            // other cases must fail before the device is read.
            using var rig = new Rig(new Dictionary<string, string> { ["B"] = " * \r\n" });
            rig.Appear("obravia.playclip", settings);
            rig.Run("send k " + request);
            JObject reply = ListReply(rig);
            Assert.Equal(error, (string)reply["error"]);
            Assert.Empty(reply["items"]);
        }

        [Fact]
        public void ErrorLogIsShownAndCleared()
        {
            using var rig = new Rig();
            rig.Appear("obravia.blackout", new { port0 = (int?)null, errorLog = new[] { "old" } });
            rig.Run("down k", "piappear k");
            string logged = rig.LoggedError();
            Assert.EndsWith(" - No IP address or port configured for this button.", logged);
            // The new entry comes before the stored one.
            Assert.Equal(new[] { logged, "old" }, rig.Sent("sendToPropertyInspector", p => p["errorLog"] != null)["errorLog"].Values<string>());

            rig.Run("send k {\"clearErrorLog\":\"clearErrorLog\"}");
            // Clearing both saves an empty log and pushes it to the inspector.
            Assert.Empty(rig.Sent("setSettings")["errorLog"]);
            Assert.Empty(rig.Sent("sendToPropertyInspector", p => p["errorLog"] != null)["errorLog"]);
        }
    }
}
