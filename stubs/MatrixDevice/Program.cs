/*
 * A plain stand-in for the matrix switcher, a device that can't be had here; it is not the device's
 * firmware. It listens on 127.0.0.1:PORT and serves one connection at a time. A command ends at
 * "!"; it is echoed back with CRLF, then a set "s X" keeps X as a state line and answers "X", a
 * read "r X" answers every state line kept so far (or "none"), and anything else answers "E00".
 * With "telnet", each connection opens with IAC DO 1 and IAC WILL 3, and the three-byte telnet
 * replies are skipped.
 * Usage: dotnet run --project stubs/MatrixDevice -- PORT [telnet]
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TalmeNix.Stubs {
    static class MatrixDevice {
        static void Main(string[] args) {
            int port = int.Parse(args[0]);
            bool telnet = args.Length > 1 && args[1] == "telnet";
            var state = new List<string>();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Matrix stand-in listening on 127.0.0.1:" + port + (telnet ? " with telnet" : ""));
            while (true) {
                using TcpClient client = listener.AcceptTcpClient();
                NetworkStream net = client.GetStream();
                try {
                    if (telnet) net.Write(new byte[] { 255, 253, 1, 255, 251, 3 });
                    var command = new StringBuilder();
                    int value, skip = 0;
                    while ((value = net.ReadByte()) >= 0) {
                        if (skip > 0) { skip--; continue; }
                        if (telnet && value == 255) { skip = 2; continue; }
                        if (value != '!') { command.Append((char)value); continue; }
                        string text = command.ToString().Trim(' ', '\r', '\n');
                        command.Clear();
                        var reply = new StringBuilder(text + "!\r\n");
                        if (text.StartsWith("s ", StringComparison.Ordinal)) {
                            string kept = text.Substring(2);
                            state.Add(kept);
                            reply.Append(kept + "\r\n");
                        } else if (text.StartsWith("r ", StringComparison.Ordinal)) {
                            foreach (string line in state) reply.Append(line + "\r\n");
                            if (state.Count == 0) reply.Append("none\r\n");
                        } else reply.Append("E00\r\n");
                        net.Write(Encoding.ASCII.GetBytes(reply.ToString()));
                    }
                } catch (System.IO.IOException) { }
            }
        }
    }
}
