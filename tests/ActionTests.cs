/*
 * Drives each button action with Rig: a key appears with some settings, command lines in the form
 * StreamDeckHost.RunAsync reads (down, up, wait, title) press it, and each test then checks what
 * came out. That is a packet in the "tcp "/"udp " form LaunchpadDevice prints, an error that was
 * logged, or a setSettings, setState or setTitle message with its payload. Every test makes its
 * own Rig and disposes it at the end, and NoPacket closes the tests where an extra packet would be
 * wrong.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace CommandSender.Tests
{
    public class ActionTests
    {
        [Fact]
        public void PlayClipSendsCommand0WithResizeOnlyWhenSet()
        {
            using var rig = new Rig();
            // The file name is given with spaces around it and goes out trimmed; with only file
            // and surface set, the fields after the surface default to BG, CUT, F, T, T and no
            // resize field follows.
            rig.Appear("obravia.playclip", new { fileName0 = " clip.mp4 ", surfaceIndex0 = "1" });
            rig.Run("down k");
            Assert.Equal("tcp [0clip.mp4*1*BG*CUT*F*T*T*]", rig.Packet());

            // Setting every option moves the values into place: layer FG, transition FADE, loop T,
            // auto-close F, and the resize value S is appended as one more field before the
            // closing star.
            rig.Settings(new { fileName0 = "clip.mp4", surfaceIndex0 = "1", layer0 = "FG", transition0 = "FADE", loop0 = true, autoClose0 = false, resize0 = "S" });
            rig.Run("down k");
            Assert.Equal("tcp [0clip.mp4*1*FG*FADE*T*F*T*S*]", rig.Packet());
        }

        /// <summary>
        /// Each case leaves out or spoils one setting: a link name of one space counts as missing,
        /// 65 is one past the highest variable number, and a value holding * is refused because *
        /// separates the packet's fields.
        /// </summary>
        [Theory]
        [InlineData("obravia.playclip", "{}", "No file name configured for this button.")]
        [InlineData("obravia.playclip", "{'fileName0':'clip.mp4'}", "No output surface configured for this button.")]
        [InlineData("obravia.playbug", "{}", "No overlay file configured for this button.")]
        [InlineData("obravia.playaudio", "{}", "No audio file configured for this button.")]
        [InlineData("obravia.playplaylist", "{}", "No playlist configured for this button.")]
        [InlineData("obravia.playlinkitem", "{'linkName0':' '}", "No link item configured for this button.")]
        [InlineData("obravia.toggleliveinput", "{}", "No output surface configured for this button.")]
        [InlineData("obravia.setvariable", "{'variableNumber0':'65'}", "Variable number must be 0-64, not \"65\".")]
        [InlineData("obravia.setvariable", "{'variableValue0':'a*b'}", "The variable value cannot contain *, [ or ] - the protocol has no way to escape them.")]
        [InlineData("obravia.setvariable", "{'pressMode0':'inc','variableValue0':'x'}", "Cannot step \"x\" - Increment and Decrement need a numeric value.")]
        public void MissingOrInvalidInputIsLoggedAndNothingSent(string action, string settings, string error)
        {
            using var rig = new Rig();
            rig.Appear(action, settings);
            rig.Run("down k");
            // Only the end of the logged line is checked, after its " - " separator, and no packet
            // may reach the device.
            Assert.EndsWith(" - " + error, rig.LoggedError());
            rig.NoPacket();
        }

        [Fact]
        public void PlayBugSendsCommand1()
        {
            using var rig = new Rig();
            rig.Appear("obravia.playbug", new { fileName0 = "bug.png" });
            rig.Run("down k");
            Assert.Equal("tcp [1bug.png*0*CUT*FG]", rig.Packet());
        }

        [Fact]
        public void PlayAudioSendsCommand2WithFadeAndLoop()
        {
            using var rig = new Rig();
            rig.Appear("obravia.playaudio", new { fileName0 = "song.mp3", fade0 = true });
            rig.Run("down k");
            // Only fade0 is set, so the fade field is T and the loop field F.
            Assert.Equal("tcp [2song.mp3*T*F*]", rig.Packet());
        }

        [Fact]
        public void PlayPlaylistSendsTheFormOfItsType()
        {
            using var rig = new Rig();
            rig.Appear("obravia.playplaylist", new { fileName0 = "list" });
            rig.Run("down k");
            // With no type the playlist goes out as command 3; types 4 and 5 each send a different
            // list of fields under their own number, so the type chooses the whole form and not
            // only the leading digit.
            Assert.Equal("tcp [3list*0*BG*CUT*F*S]", rig.Packet());

            rig.Settings(new { fileName0 = "list", playlistType0 = "4" });
            rig.Run("down k");
            Assert.Equal("tcp [4list*0*CUT*F*T*BG]", rig.Packet());

            rig.Settings(new { fileName0 = "list", playlistType0 = "5" });
            rig.Run("down k");
            Assert.Equal("tcp [5list*CUT*F*T]", rig.Packet());
        }

        [Fact]
        public void StopSendsItsTargetsAndAllInOrder()
        {
            using var rig = new Rig();
            rig.Appear("obravia.stop", new { surfaceName0 = "Main" });
            rig.Run("down k");
            // With no stop target the command is 6, and while allSurfaces0 is not given, _ALL_ is
            // sent in place of the name Main.
            Assert.Equal("tcp [6_ALL_*BG*]", rig.Packet());

            rig.Settings(new { stopTarget0 = "7", surfaceName0 = " Main ", allSurfaces0 = false });
            rig.Run("down k");
            // Target 7 with allSurfaces0 false sends the surface name, trimmed of its spaces.
            Assert.Equal("tcp [7Main*BG*]", rig.Packet());

            rig.Settings(new { stopTarget0 = "8" });
            rig.Run("down k");
            // Target 8 carries no fields at all.
            Assert.Equal("tcp [8]", rig.Packet());

            // Target all sends 6, 7 and 8 in that order; an empty surface name falls back to _ALL_
            // even with allSurfaces0 false, and layer FG reaches both 6 and 7.
            rig.Settings(new { stopTarget0 = "all", surfaceName0 = "", allSurfaces0 = false, layer0 = "FG" });
            rig.Run("down k");
            Assert.Equal("tcp [6_ALL_*FG*]", rig.Packet());
            Assert.Equal("tcp [7_ALL_*FG*]", rig.Packet());
            Assert.Equal("tcp [8]", rig.Packet());
        }

        [Fact]
        public void PlayLinkItemAddsTheMissingExtension()
        {
            using var rig = new Rig();
            rig.Appear("obravia.playlinkitem", new { linkName0 = "Show" });
            rig.Run("down k");
            // .lnk is appended to a name with no extension; an existing .LNK is kept as typed, so
            // the extension check ignores case.
            Assert.Equal("tcp [JShow.lnk*]", rig.Packet());

            rig.Settings(new { linkName0 = "Show.LNK" });
            rig.Run("down k");
            Assert.Equal("tcp [JShow.LNK*]", rig.Packet());
        }

        [Fact]
        public void ToggleLiveInputSwitchesStateOnEachSentPress()
        {
            using var rig = new Rig();
            rig.Appear("obravia.toggleliveinput", new { surfaceIndex0 = "2" });
            // The key starts at state 0, so the first press shows and saves state 1 and the second
            // goes back to 0, while the packet [T2] stays the same each time.
            foreach (int state in new[] { 1, 0 })
            {
                rig.Run("down k");
                Assert.Equal("tcp [T2]", rig.Packet());
                Assert.Equal(state, (int)rig.Sent("setState", p => (int)p["state"] == state)["state"]);
                Assert.Equal(state, (int)rig.Sent("setSettings")["currentState"]);
            }
        }

        [Fact]
        public void ToggleLiveInputKeepsItsStateWhenTheSendFails()
        {
            using var rig = new Rig();
            // Nothing listens on a Rig.FreePort port (the last test relies on this), so the press
            // fails: currentState stays 0 and the saved settings hold exactly one errorLog entry.
            rig.Appear("obravia.toggleliveinput", new { surfaceIndex0 = "2", port0 = Rig.FreePort() });
            rig.Run("down k");
            rig.LoggedError();
            JObject saved = rig.Sent("setSettings");
            Assert.Equal(0, (int)saved["currentState"]);
            Assert.Single(saved["errorLog"]);
        }

        [Fact]
        public void BrightnessSendsItsFixedModeOrCyclesThroughTheStates()
        {
            using var rig = new Rig();
            rig.Appear("obravia.brightness");
            // A fixed mode of 2 sends Q2 and shows state 1, one less than the mode.
            rig.Settings(new { brightnessMode0 = "2" });
            rig.Run("down k");
            Assert.Equal("tcp [Q2]", rig.Packet());
            rig.Sent("setState", p => (int)p["state"] == 1);

            // Cycling from currentState 1 steps to states 2, 0 and 1 and each time sends Q
            // followed by state + 1, so after state 2 the cycle wraps to 0.
            rig.Settings(new { cycleModes0 = true, currentState = 1 });
            foreach (int state in new[] { 2, 0, 1 })
            {
                rig.Run("down k");
                Assert.Equal($"tcp [Q{state + 1}]", rig.Packet());
                rig.Sent("setState", p => (int)p["state"] == state);
            }
        }

        [Fact]
        public void SetVariableSendsTheValueWithItsDescription()
        {
            using var rig = new Rig();
            rig.Appear("obravia.setvariable", new { variableNumber0 = " 7 ", variableValue0 = "on", variableDescription0 = "Lights" });
            rig.Run("down k");
            Assert.Equal("tcp [P7*on*Lights*]", rig.Packet());
        }

        [Fact]
        public void SetVariableStepsAndSavesOnlyAfterASentPress()
        {
            using var rig = new Rig();
            // inc adds 1 to the numeric value: 1.5 becomes 2.5, which is sent with variable number
            // 0 and an empty description and then saved as the new value.
            rig.Appear("obravia.setvariable", new { pressMode0 = "inc", variableValue0 = "1.5" });
            rig.Run("down k");
            Assert.Equal("tcp [P0*2.5**]", rig.Packet());
            Assert.Equal("2.5", (string)rig.Sent("setSettings")["variableValue0"]);

            // dec takes the value back from 2.5 to 1.5.
            rig.Settings(new { pressMode0 = "dec", variableValue0 = "2.5" });
            rig.Run("down k");
            Assert.Equal("tcp [P0*1.5**]", rig.Packet());
            Assert.Equal("1.5", (string)rig.Sent("setSettings", p => (string)p["variableValue0"] == "1.5")["variableValue0"]);

            // When the send fails the stored value stays 1.5, which the setSettings carrying the
            // error log shows.
            rig.Settings(new { pressMode0 = "dec", variableValue0 = "1.5", port0 = Rig.FreePort() });
            rig.Run("down k");
            rig.LoggedError();
            Assert.Equal("1.5", (string)rig.Sent("setSettings", p => p["errorLog"].HasValues)["variableValue0"]);
        }

        [Fact]
        public void SetVariableLongPressSendsTheResetValueButNotInAMultiAction()
        {
            // longPressMs0 is 300, so the 700 ms hold below counts as a long press.
            var settings = new { pressMode0 = "inc", variableValue0 = "5", longPressReset0 = true, longPressMs0 = 300, resetValue0 = "0" };
            using (var rig = new Rig())
            {
                rig.Appear("obravia.setvariable", settings);
                // On release after a long hold the reset value 0 is sent instead of a stepped
                // value; a short press then steps from 0 to 1, which shows the reset was stored,
                // and NoPacket checks that nothing else was sent.
                rig.Run("down k", "wait 700", "up k");
                Assert.Equal("tcp [P0*0**]", rig.Packet());
                rig.Run("down k", "up k");
                Assert.Equal("tcp [P0*1**]", rig.Packet());
                rig.NoPacket();
            }

            using (var rig = new Rig())
            {
                // In a multi-action the step from 5 to 6 is sent at once on key down, and
                // releasing after a long hold sends nothing.
                rig.Appear("obravia.setvariable", settings, "appearmulti");
                rig.Run("down k");
                Assert.Equal("tcp [P0*6**]", rig.Packet());
                rig.Run("wait 700", "up k");
                rig.NoPacket();
            }
        }

        [Fact]
        public void SetVariableShowsTheUserTitleAndTheValueOnTheKey()
        {
            using var rig = new Rig();
            // Before any title is typed, the key shows the value 5 alone.
            rig.Appear("obravia.setvariable", new { variableValue0 = "5", showValueOnKey0 = true, valueSeparator0 = "space" });
            Assert.Equal("5", (string)rig.Sent("setTitle")["title"]);
            // A typed title is saved as userTitle and joined to the value by a space for the
            // separator space; the separator newline joins them with \n instead.
            rig.Run("title k Score");
            Assert.Equal("Score", (string)rig.Sent("setSettings")["userTitle"]);
            Assert.Equal("Score 5", (string)rig.Sent("setTitle")["title"]);

            rig.Settings(new { variableValue0 = "5", showValueOnKey0 = true, valueSeparator0 = "newline", userTitle = "Score" });
            rig.Sent("setTitle", p => (string)p["title"] == "Score\n5");
        }

        [Theory]
        [InlineData("Tcp")]
        [InlineData("Udp")]
        public void EveryAddressGetsThePacket(string mode)
        {
            using var rig = new Rig();
            // Two addresses separated by a semicolon and a space: each must receive the same [Q3],
            // printed with the mode in lower case.
            rig.Appear("obravia.blackout", new { communicationMode0 = mode, ipAddress0 = "127.0.0.1; 127.0.0.2" });
            rig.Run("down k");
            string expected = mode.ToLowerInvariant() + " [Q3]";
            Assert.Equal(expected, rig.Packet());
            Assert.Equal(expected, rig.Packet());
        }

        [Fact]
        public void AnAddressWhereNothingListensIsLogged()
        {
            using var rig = new Rig();
            // Nothing listens on this port, so the error names the address, the port and the mode,
            // and the same text is saved as the first errorLog entry.
            int closed = Rig.FreePort();
            rig.Appear("obravia.blackout", new { port0 = closed });
            rig.Run("down k");
            string error = rig.LoggedError();
            Assert.Contains($"Could not send to 127.0.0.1:{closed} over Tcp", error);
            Assert.Equal(error, (string)rig.Sent("setSettings")["errorLog"][0]);
        }
    }
}
