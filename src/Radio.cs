/*
 * Drives a receiver over a 4800-baud serial port, or, when no port is open, simulates one with
 * in-memory state so the same calls work offline. Radio state travels as a 16-character status
 * string: mode, width and demodulation characters, ten frequency digits and three trailing digits.
 * The JST variant uses a 12-character wire form that Decode and Wire convert to and from this
 * string. Connect must succeed before any live query; Dispose hands control back to the radio.
 * Replies arrive either through a blocking Query or through Request callbacks that PollReplies
 * resolves, and both paths share one line buffer.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Nrd545 {
    public sealed class Radio : IDisposable {
        public const int MinHz = 100000, MaxHz = 1999999999;
        public readonly bool Jst;
        public string Model { get { return Jst ? "JST-245" : "NRD-545"; } }
        public int Last { get { return Jst ? 200 : 999; } }
        public int First { get { return Jst ? 1 : 0; } }
        public int Ceiling { get { return Jst ? 53999998 : MaxHz; } }
        public static readonly string[] Modes = new[] { "RTTY", "CW", "USB", "LSB", "AM", "FM", "AMS", "ECSS USB", "ECSS LSB", "WFM" };
        public static readonly string[] Widths = new[] { "Wide", "Inter", "Narrow" };
        public char Vfo = 'A';
        private string input = "";
        /// <summary>
        /// Holds the callback for one Request and the time after which PollReplies gives it null.
        /// </summary>
        private sealed class PendingReply { public Action<string> Receive; public DateTime Deadline; }
        private readonly Dictionary<string, PendingReply> pending = new Dictionary<string, PendingReply>();
        /// <summary>
        /// Simulated status string for the selected VFO; Send patches it and State returns it while
        /// offline.
        /// </summary>
        private string demo = "0040001008000050";
        private readonly Dictionary<int, string> bank = new Dictionary<int, string>();
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private string otherVfo = "1120014200000001";
        /// <summary>
        /// Seeds the simulated memory bank so the first channel (0, or 1 on the JST) reads back the
        /// starting state.
        /// </summary>
        public Radio(bool jst = false) { Jst = jst; if (Jst) demo = "1130007050000000"; bank[First] = demo; }
        public void SelectVfo(char target) {
            if (target != 'A' && target != 'B') throw new ArgumentException();
            if (Live) WriteCommand("F" + target);
            else if (target != Vfo) { string tmp = demo; demo = otherVfo; otherVfo = tmp; }
            Vfo = target;
        }
        public bool Valid(string data) {
            // Both patterns require exactly 16 characters. On the JST the frequency's two leading
            // digits and the two digits after it must be zero, because Decode pads its
            // 12-character form with those zeros.
            if (data == null || !Regex.IsMatch(data, Jst ? @"\A[1-3][0-2][0-5][0-9]{10}00[0-2]\z" : @"\A[01][0-2][0-9][0-9]{13}\z")) return false;
            long f = long.Parse(data.Substring(3, 10));
            if (f < MinHz || f > Ceiling || (Jst && f % 2 != 0)) return false;
            // The last three digits must fit a byte, so "256" at the end fails even though the
            // pattern accepts it.
            return int.Parse(data.Substring(13)) <= 255;
        }
        public static string Frequency(long hz) {
            if (hz < MinHz || hz > MaxHz) throw new ArgumentOutOfRangeException("hz");
            return hz.ToString("D10");
        }
        public bool Awaiting(string command) { return pending.ContainsKey(command); }
        /// <summary>
        /// A second request for a command that is still pending is dropped, and its callback is
        /// never called.
        /// </summary>
        public void Request(string command, Action<string> receive) {
            if (Awaiting(command)) return;
            WriteCommand(command);
            pending.Add(command, new PendingReply { Receive = receive, Deadline = DateTime.UtcNow.AddMilliseconds(850) });
        }
        /// <summary>
        /// Only single-letter pending keys can match, since the key is the reply's first character;
        /// a second character that is not a digit means the line is not treated as a reply.
        /// </summary>
        private bool Route(string line) {
            if (line.Length < 2 || !char.IsDigit(line[1])) return false;
            string key = line.Substring(0, 1);
            PendingReply request;
            if (!pending.TryGetValue(key, out request)) return false;
            pending.Remove(key); request.Receive(line); return true;
        }
        // Never assume that one ReadExisting() call delivered a whole radio response.
        private string NextLine() {
            int end = input.IndexOf('\r');
            if (end < 0) return null;
            // Keeps any text after the carriage return in the buffer, so a reply split across
            // reads is completed by later input.
            string line = input.Substring(0, end).Trim('\n');
            input = input.Substring(end + 1); return line;
        }
        /// <summary>
        /// Reads only while requests are outstanding. Each complete line is offered to Route, and
        /// lines no request claims are discarded.
        /// </summary>
        public void PollReplies() {
            if (!Live || pending.Count == 0) return;
            input += port.ReadExisting();
            for (string line; (line = NextLine()) != null; Route(line)) {}
            // Iterates over a copy of the keys because entries are removed during the loop. A
            // request past its 850 ms deadline is removed before its callback runs with null, so
            // the callback may issue the same request again.
            foreach (string key in new List<string>(pending.Keys)) {
                PendingReply request = pending[key];
                if (DateTime.UtcNow < request.Deadline) continue;
                pending.Remove(key); request.Receive(null);
            }
        }
        private SerialPort port;
        private bool remoteRequested;
        private bool statusOutputEnabled;
        public bool Live { get { return port != null; } }
        public void Connect(string name) {
            if (Live) throw new InvalidOperationException();
            port = new SerialPort(name, 4800, Parity.None, 8, StopBits.One) { NewLine = "\r", ReadTimeout = 850, WriteTimeout = 500 };
            try {
                port.Open();
                // Any reply other than H0 or H1 means the device on this port is not answering as
                // expected, and the catch below closes the port.
                string q = Query("H", "H"); if (q != "H0" && q != "H1") throw new IOException("Unexpected remote control status: " + q);
                // Set before sending H1 so that Dispose releases remote control even if the
                // confirmation below fails.
                remoteRequested = true;
                Send("H1"); if (Query("H", "H") != "H1") throw new IOException("The radio did not confirm remote control.");
                // Only the NRD gets I1, and the flag makes Dispose send I0 to undo it.
                if (!Jst) { statusOutputEnabled = true; Send("I1"); }
                State();
                // On the JST the VFO is read from the second character of a 14-character L reply.
                if (Jst) { string l = Query("L", "L"); if (l.Length != 14 || (l[1] != 'A' && l[1] != 'B')) throw new IOException("Select VFO A or B on the JST-245 first."); Vfo = l[1]; }
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Resets state even when no port was ever opened. The nested finally blocks make sure H0
        /// is sent even if I0 fails, and that the port is disposed and the flags are cleared even
        /// if either write fails.
        /// </summary>
        public void Dispose() {
            pending.Clear(); input = "";
            if (port == null) return;
            try {
                if (port.IsOpen && remoteRequested) {
                    try { if (statusOutputEnabled) WriteCommand("I0"); } finally { WriteCommand("H0"); }
                }
            } finally {
                try { port.Dispose(); } finally { port = null; remoteRequested = false; statusOutputEnabled = false; }
            }
        }
        public void Send(string cmd) {
            string wire = Wire(cmd);
            if (Live) { WriteCommand(wire); return; }
            // The command key is its leading capital letters, except that a U command keys on its
            // first three characters. Only single-letter keys change the simulated status string.
            string k = Regex.Match(cmd, @"^[A-Z]+").Value; if (k == "U") k = cmd.Substring(0, 3);
            settings[k] = cmd.Substring(k.Length); if (k.Length != 1) return;
            switch (cmd[0]) {
                case 'F': demo = demo.Substring(0, 3) + cmd.Substring(1) + demo.Substring(13); break;
                case 'D': demo = demo.Substring(0, 2) + cmd[1] + demo.Substring(3); break;
                case 'B': demo = demo.Substring(0, 1) + cmd[1] + demo.Substring(2); break;
                case 'A': demo = cmd.Substring(1) + demo.Substring(1); break;
                // On the NRD, a five-character command such as "G1123" stores its last three
                // digits. A shorter one picks a preset by its digit, so "G1" stores "005".
                case 'G': demo = demo.Substring(0, 13) + (Jst ? "00" + cmd[1] : cmd.Length == 5 ? cmd.Substring(2) : new[] { "050", "005", "000" }[cmd[1]-'0']); break;
                // Expects K, a three-digit channel number and then a full 16-character status
                // string.
                case 'K': bank[int.Parse(cmd.Substring(1, 3))] = cmd.Substring(4); break;
            }
        }
        public string Setting(string key, string demoDefault) {
            // The R0 query's reply begins with R, so that single letter is stripped.
            if (Live) { string prefix = key == "R0" ? "R" : key; return Query(key, prefix).Substring(prefix.Length); }
            // Offline, P and W are stored in units of 10 Hz and are returned in the four-digit
            // form a live reply would have, so a stored P of -5 gives "-0050".
            if (key == "P" && !Jst && settings.ContainsKey(key)) return (int.Parse(settings[key]) * 10).ToString("+0000;-0000;+0000");
            if (key == "W" && !Jst && settings.ContainsKey(key)) return (int.Parse(settings[key]) * 10).ToString("D4");
            string value; return settings.TryGetValue(key, out value) ? value : demoDefault;
        }
        public static int NrdBandwidthHz(string reply) {
            if (reply == null || !Regex.IsMatch(reply, @"\AW[0-9]{3,4}\z")) return -1;
            // A three-digit value is taken to be in tens of hertz, so "W240" and "W2400" both give
            // 2400.
            int value = int.Parse(reply.Substring(1)) * (reply.Length == 4 ? 10 : 1);
            if (value < 10 || value > 9990 || value % 10 != 0) return -1;
            return value;
        }
        public static int NrdPassbandHz(string value) {
            if (!Regex.IsMatch(value, @"\A[+-][0-9]{3,4}\z")) throw new InvalidDataException("Invalid PBS reply: " + value);
            // Three digits are taken to be in tens of hertz, so "-123" gives -1230; the result
            // must stay within ±2550 and be a multiple of 10.
            int offset = int.Parse(value) * (value.Length == 4 ? 10 : 1);
            if (Math.Abs(offset) > 2550 || offset % 10 != 0) throw new InvalidDataException("Invalid PBS offset: " + value);
            return offset;
        }
        private string Query(string cmd, string prefix) {
            WriteCommand(cmd); Stopwatch timer = Stopwatch.StartNew();
            // Lines already buffered are used first. Otherwise the rest of the line is read and
            // joined to any partial text left in the buffer.
            while (timer.ElapsedMilliseconds < 850) { string line = NextLine(); try { if (line == null) { line = (input + port.ReadLine()).Trim('\n'); input = ""; } } catch (TimeoutException) { break; }
                // Every line, matching or not, is offered to Route, so pending Request callbacks
                // can be answered while a query waits.
                bool match = line.StartsWith(prefix, StringComparison.Ordinal); Route(line); if (match) return line; }
            throw new TimeoutException(Model + " on " + port.PortName + ": no complete " + prefix + " reply to " + cmd + " (" + timer.ElapsedMilliseconds + " ms).");
        }
        private void WriteCommand(string cmd) { try { port.Write(cmd + "\r"); } catch (TimeoutException ex) { throw new TimeoutException("Could not send " + cmd + " to " + Model + " on " + port.PortName + " within " + port.WriteTimeout + " ms.", ex); } }
        public string State() { string data = Live ? Decode(Query("I", "I").Substring(1)) : demo; if (!Valid(data)) throw new InvalidDataException("Invalid radio status."); return data; }
        public string Wire(string cmd) {
            // Frequencies are checked against the model's range before sending. The JST takes
            // eight digits and the VFO letter, so 7050000 becomes "F07050000A".
            if (cmd[0] == 'F' && cmd.Length == 11) { long f = long.Parse(cmd.Substring(1)); if (f < MinHz || f > Ceiling || (Jst && f % 2 != 0)) throw new ArgumentException("Frequency outside the supported range or tuning resolution."); if (Jst) return "F" + f.ToString("D8") + Vfo; }
            // Strips the zero padding from the 16-character status string inside a K command,
            // leaving the JST's 12-character form; Decode does the reverse.
            if (Jst && cmd[0] == 'K') return cmd.Substring(0, 7) + cmd.Substring(9, 8) + cmd[19];
            return cmd;
        }
        private string Decode(string s) {
            if (!Jst) return s;
            if (s.Length != 12) throw new InvalidDataException("Unexpected response from the JST-245.");
            return s.Substring(0, 3) + "00" + s.Substring(3, 8) + "00" + s[11];
        }
        private static readonly int[] meterRaw = { 0, 36, 42, 48, 55, 60, 67, 72, 78, 87, 107, 126, 146, 164, 186, 255 };
        private static readonly int[] meterDb = { -60, -48, -42, -36, -30, -24, -18, -12, -6, 0, 10, 20, 30, 40, 50, 60 };
        public static int NrdMeterDb(int raw) {
            // Finds the table segment around raw and interpolates linearly between its end points.
            // Raw 97 lies between 87 and 107, so the result is 0 + 0.5 × 10 = 5 dB. Values above
            // 186 use the last segment.
            int i = 1; while (i < meterRaw.Length - 1 && raw > meterRaw[i]) ++i;
            double fraction = (double)(raw - meterRaw[i - 1]) / (meterRaw[i] - meterRaw[i - 1]);
            return (int)Math.Round(meterDb[i - 1] + fraction * (meterDb[i] - meterDb[i - 1]));
        }
        public static string NrdMeterText(int raw) {
            // Readings up to 0 dB map to S-units at 6 dB each, so -30 dB gives S4 and anything
            // below about S0 stays S0. Higher readings are shown as dB over S9.
            int db = NrdMeterDb(raw); return db <= 0 ? "S" + Math.Max(0, 9 + (int)Math.Round(db / 6.0)) : "S9 +" + db + " dB";
        }
        public int Meter() {
            // The factor 40/255 scales the simulated reading into the JST range of 0 to 40.
            if (!Live) { double f = int.Parse(demo.Substring(3, 10)) / 1000.0; return (int)((18 + 170 * Math.Pow(Math.Cos(f / 17.3), 12) + 33 * Math.Pow(Math.Sin(f / 5.2), 4)) * (Jst ? 40 / 255.0 : 1)); }
            return ParseMeter(Query("M", "M"));
        }
        public int ParseMeter(string reply) {
            byte raw;
            // A JST reply is M, a digit from 0 to 6 and a two-digit reading of at most 40.
            if (Jst && reply.Length == 4 && reply[1] >= '0' && reply[1] <= '6' && byte.TryParse(reply.Substring(2), out raw) && raw <= 40) return raw;
            if (Jst) throw new InvalidDataException("Invalid JST meter response.");
            if (reply.Length != 4 || !byte.TryParse(reply.Substring(1), out raw)) throw new InvalidDataException("Invalid S-meter reading.");
            return raw;
        }
        public string ReadChannel(int n) {
            string id = n.ToString("D3");
            if (!Live) { string v; return bank.TryGetValue(n, out v) ? v : null; }
            // The channel number is sent twice and the echoed "L" plus the three digits is
            // removed. A remaining body of exactly "V" yields null.
            string r = Query("L" + id + id, "L" + id).Substring(4);
            if (r == "V") return null; r = Decode(r);
            if (!Valid(r)) throw new InvalidDataException("Invalid memory channel " + id);
            return r;
        }
        /// <summary>
        /// The frequency is sent first, then the three leading status characters, and on the JST
        /// also the final digit.
        /// </summary>
        public void Tune(string data) {
            if (!Valid(data)) throw new InvalidDataException();
            Send("F" + data.Substring(3, 10)); Send("D" + data[2]);
            Send("B" + data[1]); Send("A" + data[0]);
            if (Jst) Send("G" + data[15]);
        }
    }
}
