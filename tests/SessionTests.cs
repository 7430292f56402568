/*
 * The session jobs of MatrixDriver, called as a host calls it, with no command catalog needed.
 */
using System.Linq;
using Xunit;

namespace TalmeNix.Tests {
    public class SessionTests {
        /// <summary>
        /// Expected Result when an open is refused. TcpSession hits it with the address "1.2.3",
        /// and the telnet test hits it with model 88 in telnet mode 1.
        /// </summary>
        const string BadOpen = "Check the selected model, transport, dotted IPv4 address and TCP port.";

        [Fact]
        public void SelectModel() {
            var driver = new MatrixDriver();
            // Model 50 is refused, and opening stays refused until a supported model is
            // configured.
            driver.Configure(50);
            Assert.Equal("Select a supported matrix model.", driver.Result);
            driver.OpenSerial();
            Assert.Equal("Select a supported model before opening.", driver.Result);
            Assert.Equal(0, driver.Online);
            driver.Configure(88);
            driver.OpenSerial();
            Assert.Equal(1, driver.Online);
        }

        [Fact]
        public void TcpSession() {
            using var device = new Device();
            device.Answer = wire => wire + "\r\nPower on\r\n";
            var driver = device.Connect(116);
            Assert.Equal("TCP connected", driver.Result);
            driver.Refresh();
            Host.Until(driver, () => driver.LastReadKey != "");
            Assert.Equal("r status!", device.Commands[0]);
            Assert.Equal("r status!", driver.LastReadKey);
            // A bare key returns the stored reply as received, echo included.
            Assert.Equal("r status!\r\nPower on\r\n", driver.Get("r status!"));
            // The prefixed keys "status KEY" and "age KEY" read facts about the same stored reply.
            // The age comes back as an unsigned integer.
            Assert.Equal("Raw response captured. Attribution unverified.", driver.Get("status r status!"));
            Assert.True(uint.TryParse(driver.Get("age r status!"), out _));
            driver.ConnectTcp("1.2.3", device.Port, 0);
            Assert.Equal(BadOpen, driver.Result);
        }

        [Fact]
        public void TelnetRepliesAndFilters() {
            using var device = new Device();
            // The device sends IAC DO 1 before the echo and IAC WILL 3 inside the reply text.
            device.Answer = wire => "\xFF\xFD\x01" + wire + "\r\nTelnet text\xFF\xFB\x03\r\n";
            var driver = device.Connect(116, 1);
            driver.Refresh();
            // Waits until the driver has answered with IAC DONT 3. The next assert checks that it
            // also sent IAC WONT 1.
            Host.Until(driver, () => driver.LastReadKey != "" && device.Received.Contains("\xFF\xFE\x03"));
            Assert.Contains("\xFF\xFC\x01", device.Received);
            // The stored reply keeps the text with both telnet sequences removed.
            Assert.Equal("r status!\r\nTelnet text\r\n", driver.Get("r status!"));
            driver.Configure(88);
            driver.ConnectTcp("127.0.0.1", device.Port, 1);
            Assert.Equal(BadOpen, driver.Result);
        }

        [Fact]
        public void SerialPath() {
            var driver = Host.Serial(116);
            Assert.Equal(1, driver.Online);
            Assert.Equal("Local serial path enabled", driver.Result);
            driver.Refresh();
            string hex = "";
            Host.Until(driver, () => (hex = driver.PollSerialTx()) != "");
            // The first Refresh read, "r status!", comes out as uppercase hex with no separators.
            Assert.Equal("722073746174757321", hex);
            // Hex input may have spaces between bytes.
            driver.ReceiveSerialHex("72 20 73 74 61 74 75 73 21 0D 0A 4F 4B 0D 0A");
            Host.Until(driver, () => driver.LastReadKey != "");
            Assert.Equal("r status!\r\nOK\r\n", driver.Get("r status!"));
            // Non-hex digits and an odd digit count each set their own Result.
            driver.ReceiveSerialHex("zz");
            Assert.Equal("Invalid serial hex input.", driver.Result);
            driver.ReceiveSerialHex("414");
            Assert.Equal("Incomplete serial hex byte.", driver.Result);
        }

        [Theory]
        [InlineData(116, "r status!", "r switch and mute!", "r inport 0 info!", "r outport 0 info!")]
        [InlineData(88, "r status!", "r link in 0!", "r link out 0!", "r av out 0!")]
        public void RefreshSendsBulkReadsInOrder(ushort model, params string[] reads) {
            using var device = new Device();
            var driver = device.Connect(model);
            driver.Refresh();
            Host.Until(driver, () => driver.LastReadKey == reads[3]);
            // An exact match shows that Refresh sends only these four commands.
            Assert.Equal(reads, device.Commands);
        }

        [Fact]
        public void ReadTimeoutPausesPolling() {
            using var device = new Device();
            // Returning null leaves every command unanswered, which forces the read timeout.
            device.Answer = wire => null;
            var driver = device.Connect(116);
            driver.Refresh();
            Host.Until(driver, () => driver.LastReadKey != "");
            Assert.Equal("Read timed out. State unknown.", driver.Get("status r status!"));
            Assert.EndsWith("timed out. Polling paused until Refresh.", driver.LastError);
            // The timeout also empties the queue.
            Assert.Equal(0, driver.QueueDepth);
        }

        [Fact]
        public void StoredReads() {
            var driver = Host.Serial(116);
            driver.Refresh();
            Host.NextTx(driver);
            driver.ReceiveSerialHex(Host.Hex("r status!\r\nABCDEF\r\n"));
            Host.Until(driver, () => driver.LastReadKey != "");
            // The stored reply "r status!\r\nABCDEF\r\n" is 19 characters. Offset 11 is A, because
            // the 9-character echo plus CRLF comes first.
            Assert.Equal("ABC", driver.GetPart("r status!", 11, 3));
            // Offset 16 is F. A count of 50 is clipped to the 3 characters left.
            Assert.Equal("F\r\n", driver.GetPart("r status!", 16, 50));
            // An offset equal to the length, 19, gives "".
            Assert.Equal("", driver.GetPart("r status!", 19, 1));
            Assert.Equal("", driver.Get("r never!"));
            // An unknown key gives "" when bare and "Unknown" with any of the three prefixes.
            Assert.All(new[] { "age", "status", "time" }, field => Assert.Equal("Unknown", driver.Get(field + " r never!")));
        }

        [Fact]
        public void CloseDiscardsSession() {
            using var device = new Device();
            var driver = device.Connect(116);
            driver.Refresh();
            Host.Until(driver, () => driver.LastReadKey != "");
            driver.Close();
            Assert.Equal(0, driver.Online);
            Assert.Equal(0, driver.QueueDepth);
            Assert.Equal("Disconnected. Pending work discarded.", driver.Result);
            // Close also discards the stored reads.
            Assert.Equal("", driver.Get("r status!"));
            // The connection is dropped, so the device's read loop ends and sets Closed.
            Host.Until(driver, () => device.Closed);
        }
    }
}
