// Stand-in for the radio itself, an NRD-545 receiver or a JST-245 transceiver. It reads commands
// ending in CR from standard input and answers on standard output with lines ending in CR LF, so
// socat can put it on a pseudo-terminal. Each command and answer is logged on standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Nrd545 {
    public sealed class StandIn {
        readonly bool jst;
        /// <summary>
        /// Each VFO's status in the 16-character layout: ATT or antenna, filter, mode, a 10-digit
        /// frequency in Hz and the 3-digit AGC field. The NRD-545 has only the first.
        /// </summary>
        readonly string[] vfos;
        int active;
        readonly Dictionary<int, string> channels = new Dictionary<int, string>();
        readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        bool remote;
        int bandwidth = 2400, meterType;
        TimeSpan clock = TimeSpan.Zero;
        readonly Random noise = new Random();
        static readonly double[] carriersKhz = { 594, 693, 909, 1008, 1215, 1440, 7050, 7100, 9500 };

        public StandIn(bool jst) {
            this.jst = jst;
            vfos = jst ? new[] { "1130007050000000", "1120014200000001" } : new[] { "0040001008000050" };
            foreach (string pair in (jst ? "N0 R0 X0 P+0000 Q0 O0 U0635 U1901 U2401" : "AA0 BB0 CC0 DD0 EE0 FF128 GG+0000 HH200 JJ080 KK128 LL000 N0 P+000 PP0 T1").Split(' '))
                settings[Key(pair)] = pair.Substring(Key(pair).Length);
            for (int u = 1; jst && u <= 26; u++) if (!settings.ContainsKey("U" + u.ToString("D2"))) settings["U" + u.ToString("D2")] = "0";
        }

        public string Status { get { return vfos[active]; } }

        /// <summary>
        /// A command's key: its leading letters, or "U" and two digits for a user setting.
        /// </summary>
        static string Key(string command) { return Regex.Match(command, @"^U\d\d|^[A-Z]+").Value; }

        /// <summary>
        /// The JST-245 sends 12 characters: the "00" pairs of the frequency and AGC fields are
        /// left out.
        /// </summary>
        string Body(string status) { return jst ? status.Substring(0, 3) + status.Substring(5, 8) + status[15] : status; }

        string Expand(string body) { return jst ? body.Substring(0, 3) + "00" + body.Substring(3, 8) + "00" + body[11] : body; }

        void Put(int index, string value) { vfos[active] = vfos[active].Substring(0, index) + value + vfos[active].Substring(index + value.Length); }

        /// <summary>
        /// A few carriers over a noise floor, so a sweep shows peaks: 0..255, or 0..40 on the
        /// JST-245.
        /// </summary>
        int Meter() {
            double khz = long.Parse(Status.Substring(3, 10)) / 1000.0, level = 18 + noise.Next(6);
            foreach (double carrier in carriersKhz) level += 210 * Math.Exp(-Math.Pow((khz - carrier) / 4, 2));
            if (Status[0] == '1' && !jst) level *= 0.7;
            int raw = (int)Math.Min(255, level);
            return jst ? raw * 40 / 255 : raw;
        }

        /// <summary>
        /// Returns the answer to one command, or null where the radio stays silent.
        /// </summary>
        public string Answer(string command) {
            string key = Key(command), rest = command.Substring(key.Length);
            switch (key) {
                case "H": if (rest == "") return "H" + (remote ? 1 : 0); remote = rest == "1"; return null;
                case "I": if (rest == "") return "I" + Body(Status); settings[key] = rest; return null;
                case "L":
                    if (rest == "" && jst) return "L" + (char)('A' + active) + Body(Status);
                    if (!Regex.IsMatch(rest, @"^\d{6}$")) return null;
                    string stored;
                    return "L" + rest.Substring(0, 3) + (channels.TryGetValue(int.Parse(rest.Substring(0, 3)), out stored) ? Body(stored) : "V");
                case "K":
                    if (rest.Length != (jst ? 15 : 19)) return null;
                    channels[int.Parse(rest.Substring(0, 3))] = Expand(rest.Substring(3));
                    return null;
                case "C":
                    if (channels.ContainsKey(int.Parse(rest))) vfos[active] = channels[int.Parse(rest)];
                    return null;
                case "FA": case "FB": if (jst) active = key[1] - 'A'; return null;
                case "F":
                    if (!jst && rest.Length == 10) Put(3, rest);
                    else if (jst && rest.Length == 9) { int target = rest[8] - 'A'; vfos[target] = vfos[target].Substring(0, 3) + "00" + rest.Substring(0, 8) + vfos[target].Substring(13); }
                    return null;
                case "A": Put(0, rest); return null;
                case "B": Put(1, rest); return null;
                case "D": Put(2, rest); return null;
                case "G": Put(13, jst ? "00" + rest : rest.Length == 4 ? rest.Substring(1) : new[] { "050", "005", "000" }[int.Parse(rest)]); return null;
                case "M":
                    if (rest == "") return "M" + (jst ? meterType + Meter().ToString("D2") : Meter().ToString("D3"));
                    if (jst) meterType = int.Parse(rest);
                    return null;
                case "W":
                    if (rest == "") return "W" + bandwidth.ToString("D4");
                    bandwidth = rest == "-" ? 10 : rest == "+" ? 9990 : int.Parse(rest) * 10;
                    return null;
                case "R":
                    if (jst) break;
                    if (rest == "0") return "R" + (DateTime.Now + clock).ToString("HH:mm:ss");
                    if (rest.StartsWith("1")) clock = DateTime.Today.AddHours(int.Parse(rest.Substring(1, 2))).AddMinutes(int.Parse(rest.Substring(3, 2))) - DateTime.Now;
                    else settings["R"] = rest;
                    return null;
                case "":
                    return null;
            }
            // Every other setting is stored, and read back with its key in the form it was sent.
            if (rest != "") { settings[key] = rest; return null; }
            string value;
            return settings.TryGetValue(key, out value) ? key + value : null;
        }

        public static void Main(string[] args) {
            StandIn radio = new StandIn(args.Length > 0 && args[0].ToLowerInvariant() == "jst");
            Stream input = Console.OpenStandardInput(), output = Console.OpenStandardOutput();
            StringBuilder line = new StringBuilder();
            for (int b; (b = input.ReadByte()) >= 0;) {
                if (b == '\n') continue;
                if (b != '\r') { line.Append((char)b); continue; }
                string command = line.ToString(), answer = null;
                line.Clear();
                // A command it cannot parse gets no answer, as a radio would.
                try { answer = radio.Answer(command); } catch (FormatException) { } catch (ArgumentException) { } catch (IndexOutOfRangeException) { }
                Console.Error.WriteLine(command + (answer != null ? "  ->  " + answer : "") + "    [" + radio.Status + "]");
                if (answer == null) continue;
                byte[] bytes = Encoding.ASCII.GetBytes(answer + "\r\n");
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            }
        }
    }
}
