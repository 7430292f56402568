/*
 * Test helpers that do the host's part: tick the driver while waiting, move serial bytes as hex,
 * and play the matrix switcher on a TcpListener at 127.0.0.1.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TalmeNix.Tests {
    static class Host {
        /// <summary>
        /// Ticks the driver every 20 ms until the condition holds, and fails after the deadline.
        /// </summary>
        public static void Until(MatrixDriver driver, Func<bool> done, int deadline = 9000) {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!done()) {
                Assert.True(watch.ElapsedMilliseconds < deadline, "Condition not met in time.");
                driver.Tick();
                Thread.Sleep(20);
            }
        }

        public static string Hex(string text) { return Convert.ToHexString(Encoding.Latin1.GetBytes(text)); }

        /// <summary>
        /// Waits for the next command on the serial path and returns it as text.
        /// </summary>
        public static string NextTx(MatrixDriver driver) {
            string hex = "";
            Until(driver, () => (hex = driver.PollSerialTx()) != "");
            return Encoding.ASCII.GetString(Convert.FromHexString(hex));
        }

        public static MatrixDriver Serial(ushort model) {
            var driver = new MatrixDriver();
            driver.Configure(model);
            driver.OpenSerial();
            return driver;
        }
    }

    /// <summary>
    /// Serves one connection: each command ending in "!" is recorded and answered with Answer's
    /// text (Latin-1, so telnet bytes can be sent), or left unanswered when Answer gives null.
    /// </summary>
    sealed class Device : IDisposable {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly List<string> commands = new List<string>();
        readonly StringBuilder received = new StringBuilder();
        public Func<string, string> Answer = wire => wire + "\r\nok " + wire + "\r\n";
        public volatile bool Closed;

        public Device() { listener.Start(); Task.Run(Serve); }
        public ushort Port { get { return (ushort)((IPEndPoint)listener.LocalEndpoint).Port; } }
        public string[] Commands { get { lock (commands) return commands.ToArray(); } }
        public string Received { get { lock (commands) return received.ToString(); } }

        public MatrixDriver Connect(ushort model, ushort telnetMode = 0) {
            var driver = new MatrixDriver();
            driver.Configure(model);
            driver.ConnectTcp("127.0.0.1", Port, telnetMode);
            Host.Until(driver, () => driver.Online == 1);
            return driver;
        }

        async Task Serve() {
            try {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                NetworkStream net = client.GetStream();
                byte[] buffer = new byte[4096];
                int count, start = 0;
                while ((count = await net.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                    var answers = new List<string>();
                    lock (commands) {
                        string text = received.Append(Encoding.Latin1.GetString(buffer, 0, count)).ToString();
                        for (int end; (end = text.IndexOf('!', start)) >= 0; start = end + 1) {
                            string wire = text.Substring(start, end + 1 - start);
                            commands.Add(wire);
                            answers.Add(Answer(wire));
                        }
                    }
                    foreach (string answer in answers)
                        if (answer != null) await net.WriteAsync(Encoding.Latin1.GetBytes(answer));
                }
            } catch (Exception) { }
            Closed = true;
        }

        public void Dispose() { listener.Stop(); }
    }
}
