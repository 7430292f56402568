/*
 * Named actions built from the embedded catalog: through MatrixDriver on the serial path, and the
 * argument rules of MatrixProtocol called directly.
 */
using System;
using Xunit;

namespace TalmeNix.Tests {
    public class CatalogTests {
        /// <summary>
        /// Sends one action, answers it on the serial path and waits until the driver has finished it.
        /// </summary>
        static string Exchange(MatrixDriver driver, string action, string args, string reply) {
            // Send queues the action, and NextTx keeps ticking until the driver emits it.
            driver.Send(action, args);
            string wire = Host.NextTx(driver);
            driver.ReceiveSerialHex(Host.Hex(wire + "\r\n" + reply + "\r\n"));
            // Waits for either outcome: a Result that starts with the action name and a dot, or a
            // recorded error.
            Host.Until(driver, () => driver.Result.StartsWith(action + ".") || driver.LastError != "");
            return wire;
        }

        [Fact]
        public void SendNamedAction() {
            var driver = Host.Serial(116);
            // The arguments "2 3" are output 2 and input 3, so the wire form names input 3 first.
            // The reply E01 becomes LastError with model-specific text.
            Assert.Equal("s in 3 av out 2!", Exchange(driver, "SetRoute", "2 3", "E01"));
            Assert.Equal("SetRoute returned E01 Parameter out of range", driver.LastError);
            // After the error reply, nothing stays queued.
            Assert.Equal(0, driver.QueueDepth);
            Exchange(driver, "SetRoute", "2 3", "in 3 av out 2");
            // After a successful SetRoute on model 116, the driver's next command is the bulk
            // route read.
            Assert.Equal("r switch and mute!", Host.NextTx(driver));
            driver.Send("SetRoute", "99 1");
            // Output 99 is outside 0..16, so nothing is queued and the argument message goes to
            // Result.
            Assert.Equal("Expected an integer in 0..16.", driver.Result);
            driver.Send("Fly", "");
            Assert.Equal("Unknown action for the selected matrix model.", driver.Result);
        }

        [Theory]
        [InlineData(116, "SetEdid returned E02 Input card does not support this EDID")]
        [InlineData(88, "SetEdid returned E02 EDID data error")]
        public void EdidErrorTextDependsOnModel(ushort model, string error) {
            // The same E02 reply maps to different texts: model 116 gives the input-card text and
            // model 88 gives the EDID data text.
            var driver = Host.Serial(model);
            Exchange(driver, "SetEdid", "1 5", "E02");
            Assert.Equal(error, driver.LastError);
        }

        [Fact]
        public void TargetedWritesCoalesce() {
            var driver = Host.Serial(116);
            // A second write to output 3 replaces the first, so the queue depth stays at 1.
            driver.Send("SetRoute", "3 1");
            driver.Send("SetRoute", "3 2");
            Assert.Equal(1, driver.QueueDepth);
            driver.Send("SetRoute", "4 2");
            // A write to output 0 also replaces the queued write to output 4. The one entry left
            // is the one sent.
            driver.Send("SetRoute", "0 5");
            Assert.Equal(1, driver.QueueDepth);
            Assert.Equal("s in 5 av out 0!", Host.NextTx(driver));
        }

        [Fact]
        public void StaticAddressWaitsForStaticMode() {
            var driver = Host.Serial(88);
            driver.Send("SetIpAddress", "10.0.0.5");
            // PollSerialTx drains output while waiting. The condition holds only once nothing was
            // sent, nothing is queued and an error is set.
            Host.Until(driver, () => driver.PollSerialTx() == "" && driver.QueueDepth == 0 && driver.LastError != "");
            Assert.Equal("Request static IP mode before changing a static address.", driver.LastError);
            // With SetIpMode static already queued, the address is accepted. Both commands go out
            // in queue order, the mode first.
            driver.Send("SetIpMode", "static");
            driver.Send("SetIpAddress", "10.0.0.5");
            Assert.Equal("s ip mode 0!", Host.NextTx(driver));
            Assert.Equal("s ip addr 10.0.0.5!", Host.NextTx(driver));
        }

        [Fact]
        public void RebootEndsSession() {
            var driver = Host.Serial(116);
            driver.Send("Reboot", "");
            Assert.Equal("s reboot!", Host.NextTx(driver));
            // Online drops to 0 as soon as the reboot command is taken from the driver.
            Assert.Equal(0, driver.Online);
            Assert.Equal("Reboot sent. Pending work discarded. Reconnect after the device restarts.", driver.Result);
        }

        [Fact]
        public void EveryModelBuildsTheReadsThatRefreshSends() {
            foreach (int model in new[] { 44, 88, 108, 116, 136 }) {
                // Each triple is action, arguments and expected wire text. Models below 100 read
                // links and av routes, and the rest read switch and port info.
                string[] reads = model < 100
                    ? new[] { "ReadStatus", "", "r status!", "ReadInputLinks", "0", "r link in 0!", "ReadOutputLinks", "0", "r link out 0!", "ReadRoutes", "0", "r av out 0!" }
                    : new[] { "ReadStatus", "", "r status!", "ReadRoutes", "", "r switch and mute!", "ReadInputs", "0", "r inport 0 info!", "ReadOutputs", "0", "r outport 0 info!" };
                for (int index = 0; index < reads.Length; index += 3) {
                    // Every read that Refresh uses must be classed as a query for the model.
                    Assert.True(MatrixProtocol.IsQuery(model, reads[index]));
                    Assert.Equal(reads[index + 2], MatrixProtocol.Build(model, reads[index], reads[index + 1]));
                }
            }
        }

        /// <summary>
        /// Shows normalisation. "on" and "1" both give 1, a leading zero in an IP octet is dropped,
        /// CEC hex is uppercased and joined, "3, 03,1" loses the duplicate 3, the control id is
        /// padded to three digits, and "pc" becomes 2.
        /// </summary>
        [Theory]
        [InlineData(116, "SetRoute", "0 1", "s in 1 av out 0!")]
        [InlineData(116, "SetInputName", "2  Lobby  Left ", "s in 2 name Lobby  Left !")]
        [InlineData(116, "SetStream", "1 on", "s out 1 stream 1!")]
        [InlineData(116, "SetStream", "1 1", "s out 1 stream 1!")]
        [InlineData(116, "SetIpAddress", "010.0.0.1", "s ip addr 10.0.0.1!")]
        [InlineData(116, "SendInputCec", "1 0a ff", "s cec in 1 0AFF!")]
        [InlineData(116, "ReadOutputs", "3, 03,1", "r outport 3,1 info!")]
        [InlineData(116, "SetControlId", "7", "s control id 007!")]
        [InlineData(116, "SetWallScreen", "3 5 15 16", "s wall 3 5 screen 15 out 16!")]
        [InlineData(116, "SetMosaic", "2 4 8 2 4", "s wall 2 4 mosaic 8 2 4!")]
        [InlineData(116, "SetResolution", "1 pc 12", "s out 1 resolution 2 12!")]
        [InlineData(44, "SetEdid", "4 21", "s edid in 4 from 21!")]
        [InlineData(88, "SetEdid", "1 31", "s edid in 1 from 31!")]
        [InlineData(116, "SetEdid", "1 36", "s edid in 1 from 36!")]
        public void ArgumentsAreNormalized(int model, string action, string args, string wire) {
            Assert.Equal(wire, MatrixProtocol.Build(model, action, args));
        }

        /// <summary>
        /// The messages are the same texts the driver puts in Result, as SendNamedAction shows for
        /// SetRoute. "!" is refused in labels, a 17-character label is too long, "ON" is refused
        /// where "on" is accepted, and the EDID upper bound is 21, 31 or 36 by model.
        /// </summary>
        [Theory]
        [InlineData(116, "SetRoute", "1 0", "Expected an integer in 1..16.")]
        [InlineData(116, "SetInputName", "2 Seventeen chars!", "Use printable ASCII without !.")]
        [InlineData(116, "SetInputName", "2 Seventeen chars..", "Matrix label length outside the allowed range.")]
        [InlineData(116, "SetStream", "1 ON", "Select a documented option.")]
        [InlineData(116, "ReadOutputs", "0,1", "Use 0 alone for all outputs.")]
        [InlineData(116, "SetWallScreen", "3 6 1 1", "Expected an integer in 1..5.")]
        [InlineData(116, "SetWallScreen", "3 5 16 1", "Expected an integer in 1..15.")]
        [InlineData(116, "SetMosaic", "2 4 1 3 1", "Expected an integer in 1..2.")]
        [InlineData(116, "SetResolution", "1 2 13", "Expected an integer in 0..12.")]
        [InlineData(44, "SetEdid", "1 22", "Expected an integer in 1..21.")]
        [InlineData(88, "SetEdid", "1 32", "Expected an integer in 1..31.")]
        [InlineData(116, "SetEdid", "1 37", "Expected an integer in 1..36.")]
        [InlineData(116, "Reboot", "now", "This action takes no arguments.")]
        public void ArgumentsAreRejected(int model, string action, string args, string error) {
            Assert.Equal(error, Assert.Throws<ArgumentException>(() => MatrixProtocol.Build(model, action, args)).Message);
        }

        /// <summary>
        /// FollowUp gives the read sent after a write, or "" when none follows. RecallPreset on
        /// model 88 re-reads every av route.
        /// </summary>
        [Theory]
        [InlineData(116, "SavePreset", "5", "r preset 5!")]
        [InlineData(88, "SetUserEdid", "2 0a", "r user edid 2!")]
        [InlineData(88, "RecallPreset", "5", "r av out 0!")]
        [InlineData(116, "SetStream", "1 on", "")]
        public void FollowUpHandsOnTarget(int model, string action, string args, string read) {
            Assert.Equal(read, MatrixProtocol.FollowUp(model, action, args));
        }
    }
}
