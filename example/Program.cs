/*
 * The host's part, as one short example: it creates one MatrixDriver, ticks it every 50 ms, prints
 * each new Result and maps typed commands, one a line, to the driver's public calls. For "serial",
 * a TCP connection stands in for the serial port, and each tick moves bytes between it and
 * PollSerialTx / ReceiveSerialHex as hex.
 * Usage: dotnet run --project example
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace TalmeNix.Example {
    /// <summary>
    /// Main and the timer callback share driver, port and shown, and every touch of them happens
    /// under gate, so a tick never runs in the middle of a typed command and two ticks never
    /// overlap.
    /// </summary>
    static class Program {
        /// <summary>
        /// Printed for an unrecognised command, for a wrong word count, and when parsing a number
        /// throws FormatException or OverflowException.
        /// </summary>
        const string Usage = "commands: model N | tcp HOST PORT [TELNET] | serial HOST PORT | send ACTION [ARGS] | refresh | poll SECONDS | get KEY | part OFFSET COUNT KEY | status | close | quit";
        static readonly MatrixDriver driver = new MatrixDriver();
        static readonly object gate = new object();
        /// <summary>
        /// Null until a serial command connects. Tick sets it back to null when the stream throws
        /// IOException, and that stops the moving of serial bytes.
        /// </summary>
        static TcpClient port;
        /// <summary>
        /// Holds the last Result printed. Tick prints only when Result differs from it, so each
        /// change is printed once.
        /// </summary>
        static string shown;

        static void Main() {
            // The callback runs on a thread-pool thread, starting at once and then every 50 ms.
            // The using disposes the timer when Main returns.
            using var timer = new Timer(_ => Tick(), null, 0, 50);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
                // Splitting on single spaces keeps the empty words that repeated spaces make. Rest
                // puts them back, so "send SetInputName 2  Lobby" passes "2  Lobby" with both
                // spaces.
                string[] words = line.Split(' ');
                // Joins words from index from to the end. For "part 11 3 r status!", Rest(3) gives
                // "r status!".
                string Rest(int from) { return string.Join(" ", words, from, words.Length - from); }
                lock (gate) {
                    try {
                        // Each case checks the word count in its when guard. A valid command with
                        // the wrong count falls through to default and prints Usage.
                        switch (words[0]) {
                            case "model" when words.Length == 2: driver.Configure(ushort.Parse(words[1])); break;
                            case "tcp" when words.Length == 3 || words.Length == 4:
                                // The optional fourth word is the telnet mode. Without it, 0 is
                                // passed.
                                driver.ConnectTcp(words[1], ushort.Parse(words[2]), words.Length == 4 ? ushort.Parse(words[3]) : (ushort)0); break;
                            case "serial" when words.Length == 3:
                                port?.Close();
                                // The constructor connects at once and can throw SocketException,
                                // which the catch below reports.
                                port = new TcpClient(words[1], int.Parse(words[2]));
                                driver.OpenSerial(); break;
                            case "send" when words.Length >= 2: driver.Send(words[1], Rest(2)); break;
                            case "refresh" when words.Length == 1: driver.Refresh(); break;
                            case "poll" when words.Length == 2: driver.SetPoll(ushort.Parse(words[1])); break;
                            case "get" when words.Length >= 2: Console.WriteLine(driver.Get(Rest(1))); break;
                            // KEY may contain spaces because it is rebuilt from word 3 onward.
                            // OFFSET and COUNT are passed after it.
                            case "part" when words.Length >= 4: Console.WriteLine(driver.GetPart(Rest(3), ushort.Parse(words[1]), ushort.Parse(words[2]))); break;
                            case "status" when words.Length == 1:
                                Console.WriteLine("Online: " + driver.Online + "\nQueueDepth: " + driver.QueueDepth + "\nResult: " + driver.Result +
                                    "\nLastReply: " + driver.LastReply + "\nLastAction: " + driver.LastAction + "\nLastError: " + driver.LastError +
                                    "\nLastReadKey: " + driver.LastReadKey + "\nReceiveAge: " + driver.ReceiveAge); break;
                            case "close" when words.Length == 1: driver.Close(); break;
                            default: Console.WriteLine(Usage); break;
                        }
                    } catch (FormatException) { Console.WriteLine(Usage); }
                    catch (OverflowException) { Console.WriteLine(Usage); }
                    catch (SocketException ex) { Console.WriteLine("serial port: " + ex.Message); }
                }
            }
            // Taking the gate keeps the final Close from interleaving with a tick that is already
            // running.
            lock (gate) driver.Close();
        }

        /// <summary>
        /// Ticks the driver, moves serial bytes while a port is open, and prints Result when it
        /// changes.
        /// </summary>
        static void Tick() {
            lock (gate) {
                driver.Tick();
                try {
                    if (port != null) {
                        NetworkStream net = port.GetStream();
                        // PollSerialTx returns pending outgoing bytes as hex, or "" when there are
                        // none.
                        string hex = driver.PollSerialTx();
                        if (hex != "") net.Write(Convert.FromHexString(hex));
                        // Checking DataAvailable first keeps Read from blocking the tick, which
                        // holds the gate.
                        if (net.DataAvailable) {
                            byte[] buffer = new byte[4096];
                            // Only the count that Read returned is converted, so unused buffer
                            // bytes never reach the driver.
                            driver.ReceiveSerialHex(Convert.ToHexString(buffer, 0, net.Read(buffer)));
                        }
                    }
                } catch (System.IO.IOException) { port = null; }
                // The assignment inside the expression updates shown in the same step as the
                // print.
                if (driver.Result != shown) Console.WriteLine("result: " + (shown = driver.Result));
            }
        }
    }
}
