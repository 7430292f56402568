/*
 * Drives one matrix session at a time, over TCP or over a serial path whose bytes the host moves
 * as hex. Public calls validate input, build command strings through MatrixProtocol and put them
 * in one queue. Tick (for TCP) or PollSerialTx (for serial) takes one job at a time and writes it.
 * Incoming bytes are added to a capture buffer until the reply goes quiet or times out, and then
 * Finish records the outcome. All shared state is guarded by one lock, and a generation counter
 * stops callbacks from an old session from touching a new one.
 */
using System;
namespace TalmeNix {
    public sealed class MatrixDriver {
        /// <summary>
        /// Limits: at most 64 queued jobs, 16384 captured reply bytes per job, and 256 stored read
        /// reports.
        /// </summary>
        const int MaxPending = 64, MaxRx = 16384, MaxReports = 256;

        readonly object gate = new object();
        readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        readonly System.Collections.Generic.List<Job> queue = new System.Collections.Generic.List<Job>();
        /// <summary>
        /// Latest result of each read, keyed by the exact query string that was sent, so Get("r
        /// status!") returns the raw text of that read.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, Capture> reports = new System.Collections.Generic.Dictionary<string, Capture>(StringComparer.Ordinal);
        /// <summary>
        /// Reply bytes for the active job are gathered here, and used holds the fill count; Finish
        /// and Reset set it back to zero.
        /// </summary>
        readonly byte[] body = new byte[MaxRx];
        /// <summary>
        /// Telnet refusals waiting to be written; Tick sends them before any queued job.
        /// </summary>
        readonly System.Collections.Generic.List<byte> replies = new System.Collections.Generic.List<byte>();

        /// <summary>
        /// Reads queued by Refresh for models 44 and 88; OmniBulk below serves every other
        /// supported model.
        /// </summary>
        static readonly string[] HxBulk = { "r status!", "r link in 0!", "r link out 0!", "r av out 0!" };
        static readonly string[] OmniBulk = { "r status!", "r switch and mute!", "r inport 0 info!", "r outport 0 info!" };

        System.Net.Sockets.TcpClient socket;
        System.Net.Sockets.NetworkStream stream;
        Job active;
        int model, used, reportChars, telnetVerb, pollSeconds;
        TelnetState telnetState;
        bool online, serial, telnet, writing, pollPaused, staticRequested;
        /// <summary>
        /// generation is raised by every Reset; async callbacks that captured an older value return
        /// without changing anything.
        /// </summary>
        long generation, connectedAt, nextSend, nextPoll, writeStarted;
        /// <summary>
        /// -1 means nothing has been received since the last Reset, and ReceiveAge then reports
        /// "Unknown".
        /// </summary>
        long lastRxAt = -1;
        string result = "Disconnected", lastReply = "", lastAction = "", lastError = "", lastReadKey = "";

        long Now { get { return clock.ElapsedMilliseconds; } }
        /// <summary>
        /// Models 44 and 88 use HxBulk reads, must connect without telnet, block static address
        /// changes until static IP mode is requested, and use a different E02 text.
        /// </summary>
        bool Hx { get { return model == 44 || model == 88; } }

        /// <summary>
        /// One queued command: Wire is the exact text sent, Follow is an optional read queued after
        /// a write succeeds, and Target is the coalescing key (-1 for none). The timestamps are
        /// clock milliseconds.
        /// </summary>
        sealed class Job {
            public string Wire, Action, Follow;
            public bool Query, Written;
            public int Offset;
            public long Queued, Sent, LastByte, NextChunk;
            public int Target = -1;
        }

        /// <summary>
        /// Stored outcome of one read: At is when it finished (used for eviction), Received is the
        /// last reply byte time or -1, and Utc is that time as an ISO 8601 string.
        /// </summary>
        sealed class Capture {
            public string Raw, Status, Utc;
            public long At, Received;
        }

        /// <summary>
        /// Telnet parser states, kept between reads so a command split across two reads is still
        /// removed.
        /// </summary>
        enum TelnetState { Text, Command, Option, Sub, SubCommand }

        /// <summary>
        /// Returned as 1 or 0 instead of bool so callers that only take integer signals can read
        /// it.
        /// </summary>
        public ushort Online { get { lock (gate) return (ushort)(online ? 1 : 0); } }
        public ushort QueueDepth { get { lock (gate) return (ushort)queue.Count; } }
        public string Result { get { lock (gate) return result; } }
        public string LastReply { get { lock (gate) return lastReply; } }
        public string LastAction { get { lock (gate) return lastAction; } }
        public string LastError { get { lock (gate) return lastError; } }
        public string LastReadKey { get { lock (gate) return lastReadKey; } }
        public string ReceiveAge { get { lock (gate) return lastRxAt < 0 ? "Unknown" : Age(lastRxAt); } }

        /// <summary>
        /// Whole seconds since the timestamp, rounded down; a reply 2999 ms old gives "2".
        /// </summary>
        string Age(long timestamp) {
            return ((Now - timestamp) / 1000L).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A key of the form "age X", "status X" or "time X" selects that field of the stored read
        /// X, and any other key returns the raw text. "r status!" has the prefix "r", so it returns
        /// the raw reply of that read.
        /// </summary>
        public string Get(string key) {
            lock (gate) {
                if (string.IsNullOrEmpty(key)) return "";
                int gap = key.IndexOf(' ');
                string prefix = gap < 0 ? "" : key.Substring(0, gap);
                bool valueOf = prefix == "age" || prefix == "status" || prefix == "time";
                string name = valueOf ? key.Substring(gap + 1) : key;
                // When the read is missing, field queries give "Unknown" but raw queries give an
                // empty string.
                if (!reports.TryGetValue(name, out Capture capture)) return valueOf ? "Unknown" : "";
                if (prefix == "age") return capture.Received < 0 ? "Unknown" : Age(capture.Received);
                if (prefix == "time") return capture.Utc;
                if (prefix == "status") return capture.Status;
                return capture.Raw;
            }
        }

        /// <summary>
        /// Lets callers fetch a long reply in slices; an offset at or past the end gives "" and the
        /// count is cut to what remains.
        /// </summary>
        public string GetPart(string key, ushort offset, ushort count) {
            string text = Get(key);
            if (offset >= text.Length) return "";
            return text.Substring(offset, Math.Min(count, text.Length - offset));
        }

        /// <summary>
        /// Choosing the model that is already active does nothing; any other choice drops the
        /// session, because queued strings were built for the old model. An unsupported value
        /// leaves model at 0, which blocks opening.
        /// </summary>
        public void Configure(ushort selected) {
            lock (gate) {
                if (selected == model && model != 0) return;
                Reset("Model changed. Reconnect to send.");
                model = selected;
                if (!Hx && model != 108 && model != 116 && model != 136) { model = 0; Error("Select a supported matrix model."); }
            }
        }

        void Error(string text) { result = lastError = text; }
        void Drop(string text) { Reset(text); lastError = text; }
        public void Close() { lock (gate) Reset("Disconnected. Pending work discarded."); }

        /// <summary>
        /// State is cleared before the old socket is closed, so a read or write that fails because
        /// of the close sees a new generation and does not report it.
        /// </summary>
        void Reset(string text) {
            generation++;
            var old = socket;
            socket = null; stream = null;
            online = serial = telnet = writing = pollPaused = staticRequested = false;
            active = null; queue.Clear(); reports.Clear(); reportChars = used = 0;
            replies.Clear(); telnetState = TelnetState.Text; lastRxAt = -1;
            lastReply = lastAction = lastError = lastReadKey = "";
            result = text;
            if (old != null) old.Close();
        }

        /// <summary>
        /// 0 turns polling off; any other value is raised to at least 30, so 10 becomes 30 seconds.
        /// </summary>
        public void SetPoll(ushort seconds) {
            lock (gate) {
                pollSeconds = seconds == 0 ? 0 : Math.Max(30, (int)seconds);
                nextPoll = Now + 1000L * pollSeconds;
            }
        }

        /// <summary>
        /// Clears a poll pause caused by a read timeout. Enqueue skips reads already waiting, so
        /// repeated refreshes do not stack duplicates.
        /// </summary>
        public void Refresh() {
            lock (gate) {
                if (!online) { Error("Connect before requesting a refresh."); return; }
                pollPaused = false;
                foreach (string key in Hx ? HxBulk : OmniBulk) Enqueue(key, key, true, "", -1);
                nextPoll = Now + 1000L * pollSeconds;
            }
        }

        /// <summary>
        /// The first send is held back one second after the link comes up.
        /// </summary>
        void Ready() {
            online = true;
            nextSend = Now + 1000L;
            result = serial ? "Local serial path enabled" : "TCP connected";
            if (pollSeconds > 0) Refresh();
        }

        /// <summary>
        /// Serial needs no connect step: the link is online at once, and data moves only through
        /// PollSerialTx and ReceiveSerialHex.
        /// </summary>
        public void OpenSerial() {
            lock (gate) {
                Reset("Opening serial");
                if (model == 0) { Error("Select a supported model before opening."); return; }
                serial = true;
                Ready();
            }
        }

        static System.Net.IPAddress Address(string host) {
            string[] parts = (host ?? "").Trim().Split('.');
            if (parts.Length != 4) return null;
            byte[] raw = new byte[4];
            for (int n = 0; n < 4; n++)
                if (parts[n].Length > 3 || !byte.TryParse(parts[n], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out raw[n])) return null;
            return new System.Net.IPAddress(raw);
        }

        public void ConnectTcp(string host, ushort port, ushort telnetMode) {
            lock (gate) {
                Reset("Connecting");
                System.Net.IPAddress address = Address(host);
                // telnetMode must be 0 or 1, and models 44 and 88 must use 0.
                if (model == 0 || address == null || port == 0 || telnetMode > 1 || (Hx && telnetMode != 0)) {
                    Error("Check the selected model, transport, dotted IPv4 address and TCP port.");
                    return;
                }
                telnet = telnetMode == 1;
                connectedAt = Now;
                // The session value ties the background connect to this attempt; a later Reset
                // makes it exit quietly.
                long session = generation;
                try {
                    var own = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
                    socket = own;
                    own.NoDelay = true;
                    // The connect runs on a thread pool thread so the caller's lock is not held
                    // during it; Tick reports a timeout if it takes 10 seconds.
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => RunTcp(own, address, port, session));
                } catch (Exception ex) {
                    Drop("TCP open failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Connects, then reads until the peer closes or an error occurs. Every lock block checks
        /// the session again, because Close or a reconnect may have happened during the await.
        /// </summary>
        async void RunTcp(System.Net.Sockets.TcpClient own, System.Net.IPAddress address, int port, long session) {
            try {
                await own.ConnectAsync(address, port).ConfigureAwait(false);
                System.Net.Sockets.NetworkStream net = own.GetStream();
                lock (gate) { if (generation != session) return; stream = net; Ready(); }
                byte[] buffer = new byte[4096];
                while (true) {
                    int count = await net.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    lock (gate) {
                        if (generation != session) return;
                        // A zero-length read means the peer closed the connection.
                        if (count == 0) { Drop("TCP peer closed. Pending work discarded."); return; }
                        if (telnet) count = FilterTelnet(buffer, count);
                        if (online && count > 0) Receive(buffer, count);
                        // Receive can call Drop (capture limit), which starts a new generation, so
                        // the loop must stop here.
                        if (generation != session) return;
                    }
                }
            } catch (Exception ex) {
                lock (gate) { if (generation == session) Drop("TCP failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Removes telnet commands from the buffer in place and returns how many data bytes remain;
        /// writing never gets ahead of reading, so this is sound. Per the telnet standard, 255 is
        /// IAC and a doubled IAC is a literal 255 byte. WILL (251) is answered with DONT (254) and
        /// DO (253) with WONT (252), so every option is refused. Subnegotiation between SB (250)
        /// and IAC SE (240) is thrown away.
        /// </summary>
        int FilterTelnet(byte[] bytes, int count) {
            int output = 0;
            for (int source = 0; source < count; source++) {
                byte value = bytes[source];
                switch (telnetState) {
                    case TelnetState.Text:
                        if (value == 255) telnetState = TelnetState.Command;
                        else bytes[output++] = value;
                        break;
                    case TelnetState.Command:
                        telnetState = TelnetState.Text;
                        if (value == 255) bytes[output++] = value;
                        else if (value == 250) telnetState = TelnetState.Sub;
                        else if (value >= 251 && value <= 254) { telnetVerb = value; telnetState = TelnetState.Option; }
                        break;
                    case TelnetState.Option:
                        if (telnetVerb == 251 || telnetVerb == 253) {
                            // Limits queued refusals to 8192 bytes while they wait for Tick to
                            // send them.
                            if (replies.Count + 3 > 8192) { Drop("Telnet negotiation buffer limit exceeded."); return 0; }
                            replies.Add(255);
                            replies.Add((byte)(telnetVerb == 251 ? 254 : 252));
                            replies.Add(value);
                        }
                        telnetState = TelnetState.Text;
                        break;
                    case TelnetState.Sub:
                        if (value == 255) telnetState = TelnetState.SubCommand;
                        break;
                    case TelnetState.SubCommand:
                        telnetState = value == 240 ? TelnetState.Text : TelnetState.Sub;
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Length limits are checked before MatrixProtocol is called. An empty wire string is
        /// treated as an unsupported action. Reads carry no follow-up; writes may name a read to
        /// queue after them.
        /// </summary>
        public void Send(string action, string args) {
            lock (gate) {
                if (!online) { Error("Connect before sending. Request discarded."); return; }
                if (string.IsNullOrEmpty(action) || action.Length > 80 || (args != null && args.Length > 32768)) { Error("Invalid action or argument length."); return; }
                try {
                    string wire = MatrixProtocol.Build(model, action, args ?? "");
                    if (string.IsNullOrEmpty(wire)) { Error("Unsupported action or invalid arguments."); return; }
                    bool read = MatrixProtocol.IsQuery(model, action);
                    string follow = read ? "" : MatrixProtocol.FollowUp(model, action, args ?? "");
                    Enqueue(wire, action, read, follow, CoalescibleTarget(action, args));
                } catch (ArgumentException ex) { Error(ex.Message); }
                catch (FormatException ex) { Error(ex.Message); }
                catch (OverflowException ex) { Error(ex.Message); }
            }
        }

        /// <summary>
        /// For the six setter actions, the first space-delimited token of args is the coalescing
        /// target. With "3 5" the target is 3. With "3" alone, or a signed token, the result is -1
        /// and the request is never merged.
        /// </summary>
        static int CoalescibleTarget(string action, string args) {
            string upper = action.ToUpperInvariant();
            if (upper != "SETROUTE" && upper != "SETSTREAM" && upper != "SETSCALER" &&
                upper != "SETHDCP" && upper != "SETARC" && upper != "SETEDID") return -1;
            string text = (args ?? "").TrimStart();
            int gap = text.IndexOf(' ');
            int target;
            return gap > 0 && int.TryParse(text.Substring(0, gap), System.Globalization.NumberStyles.None,
                                           System.Globalization.CultureInfo.InvariantCulture, out target) ? target : -1;
        }
        /// <summary>
        /// A read is dropped when the same read is already in the run of queries at the end of the
        /// queue. If that run covers the whole queue, it is also dropped when it matches the active
        /// query. Targeted writes replace queued ones of the same action and target, and target 0
        /// replaces every target of that action.
        /// </summary>
        void Enqueue(string wire, string action, bool read, string follow, int target = -1) {
            if (read) {
                int index = queue.Count - 1;
                for (; index >= 0 && queue[index].Query; index--)
                    if (queue[index].Wire == wire) return;
                if (index < 0 && active != null && active.Query && active.Wire == wire) return;
            } else if (target >= 0) {
                // Keep only the newest visible state request per action/target; other setup steps stay ordered.
                for (int index = queue.Count - 1; index >= 0 && queue[index].Target >= 0; index--)
                    if (string.Equals(queue[index].Action, action, StringComparison.OrdinalIgnoreCase) &&
                        (target == 0 || queue[index].Target == target)) queue.RemoveAt(index);
            }
            // The cap is applied after any merging, so a request that replaces a queued one still
            // fits into a full queue.
            if (queue.Count >= MaxPending) { Error("Queue full. Request discarded."); return; }
            queue.Add(new Job { Wire = wire, Action = action, Query = read, Follow = follow, Target = target, Queued = Now });
        }

        /// <summary>
        /// Discards jobs queued more than 360000 ms ago, and on models 44 and 88 discards address,
        /// subnet and gateway changes until static IP mode is requested. It then keeps going to the
        /// next job. The chosen job becomes active with an empty capture buffer.
        /// </summary>
        Job Take(long now) {
            while (online && active == null && now >= nextSend && queue.Count > 0) {
                Job job = queue[0]; queue.RemoveAt(0);
                if (now - job.Queued > 360000) Error("Expired unsent request discarded.");
                else if ((Hx && !staticRequested) && (job.Wire.StartsWith("s ip addr ", StringComparison.Ordinal) ||
                    job.Wire.StartsWith("s subnet ", StringComparison.Ordinal) || job.Wire.StartsWith("s gateway ", StringComparison.Ordinal)))
                    Error("Request static IP mode before changing a static address.");
                else { active = job; used = 0; return job; }
            }
            return null;
        }

        void Written(Job job) {
            // Sent starts the reply window that Advance measures.
            job.Written = true; job.Sent = Now; lastAction = job.Wire;
            result = job.Action + " sent. Awaiting response window.";
            // Only "s ip mode 0!" counts as a static mode request; any other ip mode value clears
            // it.
            if (job.Wire.StartsWith("s ip mode ", StringComparison.Ordinal)) staticRequested = job.Wire == "s ip mode 0!";
            bool baud = serial && job.Wire.StartsWith("s baud rate ", StringComparison.Ordinal);
            // After a reboot, a reset or a serial baud change the link is no longer usable, so the
            // session is dropped. lastAction is set again because Reset clears it.
            if (job.Wire == "s reboot!" || job.Wire == "s reset!" || job.Wire == "s net reboot!" || baud) {
                string required = baud ? " Match the local COM baud and reconnect." : " Reconnect after the device restarts.";
                Reset(job.Action + " sent. Pending work discarded." + required);
                lastAction = job.Wire;
            }
        }

        /// <summary>
        /// The host calls this to pull outgoing serial data as uppercase hex. The wire text goes
        /// out in pieces of up to 128 characters, and the next piece waits one piece's transmit
        /// time at 4800 baud with 10 bits per byte, rounded up: 128 bytes gives (1280000+4799)/4800
        /// = 267 ms.
        /// </summary>
        public string PollSerialTx() {
            lock (gate) {
                if (!serial) return "";
                long now = Now;
                Advance(now);
                Job job = active ?? Take(now);
                if (job == null || job.Written || now < job.NextChunk) return "";
                int count = Math.Min(128, job.Wire.Length - job.Offset);
                byte[] raw = System.Text.Encoding.ASCII.GetBytes(job.Wire.Substring(job.Offset, count));
                job.Offset += count;
                if (job.Offset == job.Wire.Length) Written(job);
                else job.NextChunk = now + (count * 10000L + 4799) / 4800;
                return BitConverter.ToString(raw).Replace("-", "");
            }
        }

        /// <summary>
        /// Whitespace is skipped anywhere, even between the two digits of a byte. Any other non-hex
        /// character, or an odd digit count, rejects the whole input before anything is received.
        /// The output array can hold every digit pair because whitespace also counts toward
        /// hex.Length.
        /// </summary>
        public void ReceiveSerialHex(string hex) {
            lock (gate) {
                if (!serial || string.IsNullOrEmpty(hex)) return;
                if (hex.Length > 98304) { Drop("Serial receive buffer limit exceeded."); return; }
                byte[] raw = new byte[Math.Min(32768, hex.Length / 2)];
                int high = -1, count = 0;
                foreach (char ch in hex) {
                    if (char.IsWhiteSpace(ch)) continue;
                    int nibble = ch >= '0' && ch <= '9' ? ch - '0' : ch >= 'A' && ch <= 'F' ? ch - 'A' + 10 : ch >= 'a' && ch <= 'f' ? ch - 'a' + 10 : -1;
                    if (nibble < 0) { Error("Invalid serial hex input."); return; }
                    if (high < 0) high = nibble;
                    else { if (count == raw.Length) { Drop("Serial receive buffer limit exceeded."); return; } raw[count++] = (byte)(high * 16 + nibble); high = -1; }
                }
                if (high >= 0) { Error("Incomplete serial hex byte."); return; }
                if (count > 0) Receive(raw, count);
            }
        }

        /// <summary>
        /// Printable ASCII, tab, LF and CR are kept; any other byte becomes \xHH, so byte 27 shows
        /// as "\x1B".
        /// </summary>
        static string Display(byte[] bytes, int count) {
            var output = new System.Text.StringBuilder(count);
            for (int n = 0; n < count; n++) {
                byte value = bytes[n];
                if (value >= 32 && value <= 126 || value == 9 || value == 10 || value == 13) output.Append((char)value);
                else { output.Append("\\x"); output.Append(value.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)); }
            }
            return output.ToString();
        }

        /// <summary>
        /// Advance runs first so a job whose quiet period has already passed is closed before these
        /// bytes arrive. Bytes with no active job are shown as an unsolicited reply and hold off
        /// the next send for at least 500 ms. Bytes that arrive while a job is active, even before
        /// its write ends, go into its capture.
        /// </summary>
        void Receive(byte[] bytes, int count) {
            long now = Now;
            Advance(now);
            lastRxAt = now;
            if (active == null) {
                lastReply = Display(bytes, count);
                nextSend = Math.Max(nextSend, now + 500);
                return;
            }
            if (used + count > MaxRx) { Drop("Response capture limit exceeded. Pending work discarded."); return; }
            Buffer.BlockCopy(bytes, 0, body, used, count);
            used += count;
            active.LastByte = now;
        }

        /// <summary>
        /// Runs the timers: a 10 s connect timeout, a 5 s write timeout, reply completion and
        /// polling. For TCP it then starts at most one write. Telnet refusals go before queued
        /// jobs, and the writing flag stops overlapping writes.
        /// </summary>
        public void Tick() {
            lock (gate) {
                long now = Now;
                if (!online) { if (socket != null && now - connectedAt >= 10000) Drop("TCP connect timeout."); return; }
                if (writing && now - writeStarted >= 5000) { Drop("TCP write timeout. Pending work discarded."); return; }
                Advance(now);
                if (pollSeconds > 0 && !pollPaused && now >= nextPoll) Refresh();
                // Serial output is pulled by PollSerialTx, so Tick writes nothing in serial mode.
                if (serial || writing) return;
                byte[] payload; Job job = null;
                if (replies.Count > 0) { payload = replies.ToArray(); replies.Clear(); }
                else {
                    job = Take(now);
                    if (job == null) return;
                    payload = System.Text.Encoding.ASCII.GetBytes(job.Wire);
                }
                writing = true; writeStarted = now;
                WriteTcp(stream, payload, job, generation);
            }
        }

        /// <summary>
        /// Marks the job as written only after the whole write finishes, so its reply window starts
        /// then. A stale session is ignored.
        /// </summary>
        async void WriteTcp(System.Net.Sockets.NetworkStream net, byte[] bytes, Job job, long session) {
            try {
                await net.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                lock (gate) { if (generation != session) return; writing = false; if (job != null) Written(job); }
            } catch (Exception ex) { lock (gate) { if (generation == session) Drop("TCP write failed: " + ex.Message); } }
        }

        /// <summary>
        /// A job ends after 500 ms with no new bytes once any have arrived, after 5000 ms in all,
        /// or after 500 ms for a write that got no reply. For example, a read sent at t=0 whose
        /// last byte comes at t=300 ends at t=800. deadline is true only when the 5 s limit ends a
        /// reply that never went quiet.
        /// </summary>
        void Advance(long now) {
            if (active == null || !active.Written) return;
            long age = now - active.Sent;
            bool complete = used > 0 && now - active.LastByte >= 500;
            if (complete || age >= 5000 || (!active.Query && used == 0 && age >= 500)) Finish(now, age >= 5000 && !complete);
        }

        /// <summary>
        /// Splits the capture into lines, skipping the echo of the command itself, and checks the
        /// rest for E00, E01 or E02 (with a trailing "!" removed); when several appear, the last
        /// one wins.
        /// </summary>
        void Finish(long now, bool deadline) {
            Job job = active; active = null;
            lastReply = Display(body, used);
            bool matched = false;
            string matrixError = "";
            foreach (string raw in lastReply.Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries)) {
                string line = raw.Trim();
                if (line.Length == 0 || line == job.Wire) continue;
                matched = true;
                if (line.EndsWith("!", StringComparison.Ordinal)) line = line.Substring(0, line.Length - 1).TrimEnd();
                if (line == "E00" || line == "E01" || line == "E02") matrixError = line;
            }
            used = 0;
            bool timeout = job.Query && deadline;
            // After a read times out the next send waits 1500 ms; otherwise it waits 250 ms.
            nextSend = now + (timeout ? 1500 : 250);
            string status;
            if (matrixError != "") {
                status = matrixError + (matrixError == "E00" ? " Unknown command" : matrixError == "E01" ? " Parameter out of range" : (Hx ? " EDID data error" : " Input card does not support this EDID"));
                Error(job.Action + " returned " + status);
                // A rejected ip mode change means static mode is no longer assumed.
                if (job.Wire.StartsWith("s ip mode ", StringComparison.Ordinal)) staticRequested = false;
            } else if (timeout) {
                status = "Read timed out. State unknown.";
                Error(job.Action + " timed out. Polling paused until Refresh.");
            } else {
                status = matched ? "Raw response captured. Attribution unverified." : lastReply.Length > 0 ? "Echo or whitespace only. State unknown." : "Sent only. State unknown.";
                result = job.Action + ". " + status;
            }
            // Every read stores a capture, even an empty or timed-out one. The UTC time is the
            // current time moved back by how long ago the last byte arrived.
            if (job.Query) {
                lastReadKey = job.Wire;
                bool replyWasReceived = lastReply.Length > 0;
                var capture = new Capture { Raw = lastReply, Status = status, At = now,
                                            Received = replyWasReceived ? job.LastByte : -1,
                                            Utc = replyWasReceived ? DateTime.UtcNow.AddMilliseconds(job.LastByte - now).ToString("o", System.Globalization.CultureInfo.InvariantCulture) : "Unknown" };
                SaveCapture(job.Wire, capture);
                // A read timeout pauses polling and removes queued reads, so no more reads pile up
                // until Refresh is called.
                if (timeout) { pollPaused = true; queue.RemoveAll(item => item.Query); }
            } else if (matrixError == "" && !pollPaused && !string.IsNullOrEmpty(job.Follow)) Enqueue(job.Follow, job.Follow, true, "", -1);
        }

        /// <summary>
        /// Replacing a key first takes away the old entry's size. Then the entry with the oldest
        /// finish time is removed until there are fewer than 256 entries and the total raw text,
        /// including the new value, fits within 1048576 characters.
        /// </summary>
        void SaveCapture(string key, Capture value) {
            if (reports.TryGetValue(key, out Capture old)) { reportChars -= old.Raw.Length; reports.Remove(key); }
            while (reports.Count >= MaxReports || reportChars + value.Raw.Length > 1048576) {
                string oldest = null; long oldestTime = long.MaxValue;
                foreach (var item in reports)
                    if (item.Value.At < oldestTime) { oldest = item.Key; oldestTime = item.Value.At; }
                reportChars -= reports[oldest].Raw.Length; reports.Remove(oldest);
            }
            reports[key] = value; reportChars += value.Raw.Length;
        }
    }
}
