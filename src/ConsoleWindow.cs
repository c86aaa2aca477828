/*
 * Builds and runs a Windows Forms console that controls a serial-connected receiver of one of two
 * models, or a demo receiver when no port is open. The constructor lays out tabs for a drawn front
 * panel, tuning, a memory list, a meter sweep chart, settings and an audio view. It routes every
 * button through Run, which shows errors in the status bar and drops the link on I/O failures. A
 * 250 ms timer drives background work from Tick: one memory channel read or one half of a sweep
 * point per tick, and otherwise a throttled meter poll. The sweep and the bank read share the
 * savedFrequency and nextChannel flags, which Busy and JobControls use to lock manual controls;
 * StopJobs clears the flags and retunes the saved frequency. Receiver state arrives as a
 * fixed-layout string, and Sync copies its characters into the controls and the front panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace Nrd545
{
    public class ConsoleWindow : Form
    {
        /// <summary>
        /// Every command, state read and meter read goes through this one object, whether or not a
        /// port is open; its Live flag tells the two cases apart.
        /// </summary>
        readonly Radio radio;
        readonly ComboBox ports, mode, width;
        readonly CheckBox att;
        readonly Label display, status, markers;
        readonly ProgressBar meter;
        readonly Label meterReading;
        readonly NumericUpDown hz, step, start, end, channel;
        readonly ListView memories;
        /// <summary>
        /// Memory records by channel number, in the same character layout as the radio state
        /// (attenuator or antenna, width, mode, then a 10-digit frequency). Sorting keeps the list
        /// and the saved file in channel order.
        /// </summary>
        readonly SortedDictionary<int, string> rows = new SortedDictionary<int, string>();
        readonly Chart plot;
        readonly CheckBox rfHistory;
        readonly PictureBox rfImage;
        /// <summary>
        /// Waterfall image with one column per sweep point and 100 rows. Row 0 is the sweep in
        /// progress and older sweeps move down one row per pass.
        /// </summary>
        Bitmap history;
        long firstScanHz;
        /// <summary>
        /// pointIndex is the next waterfall column to paint, and sweepCount counts completed passes
        /// for the status text.
        /// </summary>
        int pointIndex, sweepCount;
        readonly TabControl tabs;
        /// <summary>
        /// Drives Tick, so one bank-read channel or one half of a sweep point costs 250 ms.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 250 };
        /// <summary>
        /// Polls at a shorter interval, and only while a bandwidth ("W") reply is outstanding, so
        /// the BWC knob answers faster than the main tick would allow.
        /// </summary>
        readonly System.Windows.Forms.Timer replies = new System.Windows.Forms.Timer { Interval = 30 };
        /// <summary>
        /// Controls that JobControls disables while a sweep or bank read runs.
        /// </summary>
        readonly List<Control> manual = new List<Control>();
        Button connect, sweep, readBank;
        /// <summary>
        /// Non-null exactly while a sweep runs. It holds the 10 frequency digits to send back when
        /// the sweep ends.
        /// </summary>
        string savedFrequency;
        /// <summary>
        /// scanHz is the next frequency to measure. It climbs by scanStep until it passes scanEnd.
        /// </summary>
        long scanHz, scanEnd, scanStep;
        /// <summary>
        /// Splits each sweep point over two ticks: false means the next tick sends the frequency,
        /// true means the next tick reads the meter.
        /// </summary>
        bool waiting;
        /// <summary>
        /// Next channel of a bank read, or -1 when no bank read runs.
        /// </summary>
        int nextChannel = -1;
        /// <summary>
        /// Marker A is index 0 and marker B is index 1, both in Hz; null means the marker is not
        /// placed.
        /// </summary>
        readonly double?[] markerHz = new double?[2];
        /// <summary>
        /// While a live meter request gets no reply, Tick skips idle meter polls until this time.
        /// </summary>
        DateTime nextMeterPoll;
        FrontPanel front;
    /// <summary>
    /// Set by the model selector before the window closes. Main reopens the window for this model,
    /// and the default -1 ends the program.
    /// </summary>
    internal int NextModel = -1;

        /// <summary>
        /// One popup is reused for every value or choice editor. ShowEditor empties it before
        /// filling it again.
        /// </summary>
        readonly ToolStripDropDown editor = new ToolStripDropDown();
        FlowLayoutPanel settingsList;
        /// <summary>
        /// Last positions sent for switches whose position is not in the state string, keyed by
        /// command prefix.
        /// </summary>
        readonly Dictionary<string, int> switchPositions = new Dictionary<string, int>();
        /// <summary>
        /// Digits typed on the front-panel keypad, waiting for MHz, kHz or the dial center to give
        /// them a unit.
        /// </summary>
        string digits = "";
        /// <summary>
        /// Set by the model-specific builders. refreshSelectedBandwidth stays null for the model
        /// that has no BWC knob.
        /// </summary>
        Action functionKey, refreshSelectedBandwidth;

        /// <summary>
        /// Minimum and Maximum are set before Value in the initializer, so a value inside min..max
        /// is accepted; outside that range NumericUpDown throws.
        /// </summary>
        static NumericUpDown Number(int min, int max, int value)
        {
            NumericUpDown box = new NumericUpDown { Minimum = min, Maximum = max, Value = value, ThousandsSeparator = true, Width = 140 };
            // A key is the user's edit. Mono leaves ChangingText set when a re-format keeps the
            // text as it was, and would take the key's change for its own and never parse it.
            System.Reflection.PropertyInfo changing = typeof(UpDownBase).GetProperty("ChangingText", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            box.KeyDown += delegate { changing.SetValue(box, false); };
            return box;
        }

        /// <summary>
        /// Docking is laid out from the back of the z-order to the front. Bringing each new
        /// Top-docked row to the front places it below the rows added before it.
        /// </summary>
        static FlowLayoutPanel Row(Control parent)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(6), WrapContents = true };
            parent.Controls.Add(row);
            row.BringToFront();
            return row;
        }

        static void Labelled(Control row, string title, Control c)
        {
            row.Controls.Add(new Label { Text = title, AutoSize = true, Margin = new Padding(7, 7, 3, 3) });
            row.Controls.Add(c);
        }

        /// <summary>
        /// Clicks pass through Run, so failures become status text. Only buttons with
        /// availableDuringJob (connect, sweep and bank-read toggles) stay enabled while a job runs.
        /// </summary>
        Button Action(Control parent, string title, Action callback, bool availableDuringJob = false)
        {
            Button button = new Button { Text = title, AutoSize = true, FlatStyle = FlatStyle.System };
            button.Click += delegate { Run(callback); };
            parent.Controls.Add(button);
            if (!availableDuringJob) manual.Add(button);
            return button;
        }

        /// <summary>
        /// Central error handler for user actions and timer work. It cancels any knob turn in
        /// progress and stops jobs so a swept frequency is restored, collecting secondary failures
        /// into one message.
        /// </summary>
        void Run(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                if (front != null) front.CancelTurn();
                string message = ex.Message;
                try { StopJobs(); }
                catch (Exception exception) { message = message + " | Restore: " + exception.Message; }
                // Only port-type failures on a live link close the port. ResetView then shows demo
                // mode. Data and argument errors keep the connection open.
                if (radio.Live && (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException))
                {
                    try { radio.Dispose(); }
                    catch (Exception exception) { message = message + " | COM: " + exception.Message; }
                    ResetView();
                }
                status.Text = "Error: " + message;
            }
        }

        TabPage Tab(string name)
        {
            TabPage p = new TabPage(name) { Padding = new Padding(8), UseVisualStyleBackColor = true };
            tabs.TabPages.Add(p);
            return p;
        }

        /// <summary>
        /// jst selects the second model. It changes the mode list, ranges, meter scale, memory
        /// column and which front panel and settings get built.
        /// </summary>
        public ConsoleWindow(bool jst = false)
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            radio = new Radio(jst);
            ports = new ComboBox();
            mode = new ComboBox();
            width = new ComboBox();
            att = new CheckBox { Text = "Attenuator", AutoSize = true };
            display = new Label();
            status = new Label();
            markers = new Label();
            meter = new ProgressBar { Maximum = 255, Width = 200 };
            meterReading = new Label { AutoSize = true };
            hz = Number(Radio.MinHz, Radio.MaxHz, 1008000);
            step = Number(1, 1000000, 9000);
            start = Number(Radio.MinHz, Radio.MaxHz, 531000);
            end = Number(Radio.MinHz, Radio.MaxHz, 1602000);
            channel = Number(0, 999, 0);
            memories = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, Dock = DockStyle.Fill };
            plot = new Chart { Dock = DockStyle.Fill };
            rfHistory = new CheckBox { Text = "RF waterfall (repeat sweep)", AutoSize = true };
            rfImage = new PictureBox { Dock = DockStyle.Bottom, Height = 140, SizeMode = PictureBoxSizeMode.StretchImage, BackColor = Color.Black, Visible = false };
            tabs = new TabControl { Dock = DockStyle.Fill };
            Text = "NRD-545 Control";
            Font = new Font("Segoe UI", 10f);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(800, 580);
            Size = new Size(1100, 700);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(tabs);

            TabPage frontTab = Tab("Front panel"), tuning = Tab("Tuning"), memory = Tab("Memory");
            TabPage spectrum = Tab("Radio spectrum (COM)");
            TabPage setup = Tab("Settings");
            TabPage audio = Tab("Audio input (optional)");
            audio.Controls.Add(new AudioWaterfall { Dock = DockStyle.Fill });
            FlowLayoutPanel controls = Row(tuning);
            Labelled(controls, jst ? "Meter  0 - 40" : "S-meter", meter);
            controls.Controls.Add(meterReading);
            FlowLayoutPanel receiver = Row(tuning);
            // The second model offers only the first six entries of the shared mode list.
            SetupChoice(mode, jst ? Radio.Modes.Take(6).ToArray() : Radio.Modes);
            SetupChoice(width, Radio.Widths);
            Labelled(receiver, "Mode", mode);
            Labelled(receiver, "IF filter", width);
            if (!jst) receiver.Controls.Add(att);
            // Mode, filter and (first model only) attenuator are sent in that order. Sync then
            // reads the state back, so the controls show what the radio accepted.
            Action(receiver, "Apply", () =>
            {
                radio.Send("D" + mode.SelectedIndex);
                radio.Send("B" + width.SelectedIndex);
                if (!jst) radio.Send(att.Checked ? "A1" : "A0");
                Sync();
            });
            FlowLayoutPanel frequencyRow = Row(tuning);
            Labelled(frequencyRow, "Frequency (Hz)", hz);
            Action(frequencyRow, "Tune", () => Tune((long)hz.Value));
            Labelled(frequencyRow, "Step (Hz)", step);
            Action(frequencyRow, "- step", () => Tune(Current() - (long)step.Value));
            Action(frequencyRow, "+ step", () => Tune(Current() + (long)step.Value));
            Panel frequencyPanel = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(22, 44, 52) };
            display.ForeColor = Color.FromArgb(154, 237, 202);
            display.Font = new Font("Consolas", 27f, FontStyle.Bold);
            display.Dock = DockStyle.Fill;
            display.TextAlign = ContentAlignment.MiddleCenter;
            frequencyPanel.Controls.Add(display);
            Controls.Add(frequencyPanel);
            FlowLayoutPanel connection = Row(this);
            ports.DropDownStyle = ComboBoxStyle.DropDownList;
            ComboBox selectModel = new ComboBox();
            SetupChoice(selectModel, new string[] { "NRD-545", "JST-245" });
            selectModel.SelectedIndex = jst ? 1 : 0;
            Labelled(connection, "Radio", selectModel);
            // Changing the model needs a new window: NextModel records the choice and Close lets
            // Main build the other model.
            selectModel.SelectionChangeCommitted += delegate
            {
                NextModel = selectModel.SelectedIndex;
                Close();
            };
            Labelled(connection, "COM port", ports);
            Action(connection, "Refresh", RefreshPorts);
            connect = Action(connection, "Connect", ToggleConnection, true);
            status.Dock = DockStyle.Bottom;
            status.Height = 38;
            status.Padding = new Padding(8);
            Controls.Add(status);

            memories.Columns.Add("Channel", 90);
            memories.Columns.Add("Frequency (Hz)", 175);
            memories.Columns.Add("Mode", 100);
            memories.Columns.Add("IF", 100);
            memories.Columns.Add("ATT", 70);
            memory.Controls.Add(memories);
            FlowLayoutPanel fileRow = Row(memory);
            Action(fileRow, "Open memory file", () => MemoryFile(false));
            Action(fileRow, "Save memory file", () => MemoryFile(true));
            Action(fileRow, "Tune to selection", Recall);
            // Sends the list row, loaded from the radio or from a file, back to its channel. Store
            // then checks it by reading it again.
            Action(fileRow, "Write selected channel", () =>
            {
                if (memories.SelectedItems.Count == 0) { status.Text = "Select a memory channel."; return; }
                int n = (int)memories.SelectedItems[0].Tag;
                Store(n, rows[n]);
            });
            // A double-click does not pass through a disabled button, so Busy is checked here
            // directly.
            memories.DoubleClick += delegate { if (!Busy) Run(Recall); };
            FlowLayoutPanel channelRow = Row(memory);
            Labelled(channelRow, "Channel", channel);
            Action(channelRow, "Read channel", () => { ReadOne((int)channel.Value); RenderRows(); });
            Action(channelRow, "Store current settings", WriteChannel);
            readBank = Action(channelRow, "Read all 1000", () =>
            {
                // Ignored during a sweep. A second press during a bank read stops it, and
                // otherwise the list is cleared and Tick starts reading from the first channel.
                if (savedFrequency != null) return;
                if (nextChannel >= 0) StopJobs();
                else { rows.Clear(); RenderRows(); nextChannel = radio.First; JobControls(); }
            }, true);

            plot.MinimumSize = new Size(40, 40);
            ChartArea area = new ChartArea();
            area.AxisX.Title = "Frequency (kHz)";
            area.AxisX.IsStartedFromZero = false;
            area.AxisY.Title = "S-meter";
            area.AxisY.Minimum = 0;
            area.AxisY.Maximum = 255;
            plot.ChartAreas.Add(area);
            plot.Series.Add(new Series { ChartType = SeriesChartType.Line, BorderWidth = 2, Color = Color.Teal });
            spectrum.Controls.Add(plot);
            FlowLayoutPanel markerReadout = Row(spectrum);
            markers.AutoSize = true;
            markerReadout.Controls.Add(markers);
            FlowLayoutPanel spectrumControls = Row(spectrum);
            Labelled(spectrumControls, "Start (Hz)", start);
            Labelled(spectrumControls, "Stop (Hz)", end);
            sweep = Action(spectrumControls, "Start sweep", ToggleSweep, true);
            spectrumControls.Controls.Add(rfHistory);
            manual.Add(rfHistory);
            spectrum.Controls.Add(rfImage);
            rfHistory.CheckedChanged += delegate { rfImage.Visible = rfHistory.Checked; };
            rfImage.Disposed += delegate { if (history != null) history.Dispose(); };
            // Both click and double-click go to PickMarker. Only the event that reports two clicks
            // tunes the radio.
            plot.MouseClick += (sender, e) => Run(() => PickMarker(e));
            plot.MouseDoubleClick += (sender, e) => Run(() => PickMarker(e));

            if (!jst)
            {
                FlowLayoutPanel expert = Row(setup);
                ComboBox choices = new ComboBox();
                SetupChoice(choices, new string[] { "S-meter: single segment", "S-meter: bar", "S-meter: peak hold", "Key beep off", "Key beep on", "Skip empty channels", "Scan all channels" });
                choices.Width = 230;
                Labelled(expert, "User setting", choices);
                Action(expert, "Apply", () =>
                {
                    // Indexed in the same order as the choice list above, so entry i sends
                    // commands[i].
                    string[] commands = { "U090", "U091", "U092", "U100", "U101", "U121", "U120" };
                    radio.Send(commands[choices.SelectedIndex]);
                    status.Text = radio.Live ? "Setting sent." : "Demo mode - " + commands[choices.SelectedIndex];
                });
            }

            // front must exist before the code below brings it forward and before ResetView and
            // Sync write to it.
            BuildFront(frontTab, setup);
            // The static ranges used above are narrowed to this model's channels and frequency
            // ceiling. The second model needs an even step, because its tuning uses 2 Hz units.
            channel.Minimum = radio.First;
            channel.Maximum = radio.Last;
            hz.Maximum = start.Maximum = end.Maximum = radio.Ceiling;
            step.Minimum = jst ? 2 : 1;
            meter.Maximum = jst ? 40 : 255;
            plot.ChartAreas[0].AxisY.Maximum = meter.Maximum;
            // The first model's sweep plots an estimated dB value from NrdMeterDb rather than the
            // raw meter, so the axis covers -60 to +60.
            if (!jst)
            {
                area.AxisY.Minimum = -60;
                area.AxisY.Maximum = 60;
                area.AxisY.Title = "dB relative to S9 (estimated)";
            }
            memories.Columns[4].Text = jst ? "ANT" : "ATT";
            // Fill controls are brought to the front after their docked rows and panels, so each
            // fills only the space the rows leave.
            JobControls();
            tabs.BringToFront();
            front.BringToFront();
            memories.BringToFront();
            plot.BringToFront();
            settingsList.BringToFront();
            RefreshPorts();
            ResetView();
            timer.Tick += delegate { Run(Tick); };
            timer.Start();
            // Replies are polled here only while a bandwidth request waits. Tick polls on every
            // tick anyway.
            replies.Tick += delegate { if (radio.Awaiting("W")) Run(radio.PollReplies); };
            replies.Start();
            // Jobs are stopped before the port is disposed, so a swept frequency is restored while
            // the link is still open. If the restore throws, the window still closes and the
            // finally closes the port.
            FormClosing += delegate
            {
                replies.Dispose();
                timer.Stop();
                try { StopJobs(); }
                catch { }
                finally { try { radio.Dispose(); } catch { } }
            };
            // The popup editor is no child of the window, so it is disposed with it here. Left to
            // the finalizer, Mono disposes its controls off the UI thread and crashes.
            Disposed += delegate { editor.Dispose(); };
        }

        /// <summary>
        /// Selects the first item so a choice is never empty. Callers may override this, as Select
        /// does with -1.
        /// </summary>
        static void SetupChoice(ComboBox box, string[] values)
        {
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.Items.AddRange(values);
            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Keeps the previously selected port if it still exists. Otherwise it picks the first name
        /// in sorted order.
        /// </summary>
        void RefreshPorts()
        {
            string selected = ports.Text;
            ports.Items.Clear();
            ports.Items.AddRange(SerialPort.GetPortNames().OrderBy(n => n).ToArray());
            if (ports.Items.Contains(selected)) ports.SelectedItem = selected;
            else if (ports.Items.Count > 0) ports.SelectedIndex = 0;
        }

        /// <summary>
        /// Jobs stop before the link changes, so a swept frequency is sent back over the port that
        /// was used for the sweep.
        /// </summary>
        void ToggleConnection()
        {
            StopJobs();
            if (radio.Live) radio.Dispose();
            else
            {
                if (ports.SelectedIndex < 0)
                {
                    status.Text = "Select a COM port. After plugging in the adapter, click Refresh.";
                    return;
                }
                radio.Connect(ports.Text);
            }
            ResetView();
        }

        /// <summary>
        /// Brings every view back in line with the radio after connect, disconnect or a failure. It
        /// clears lamps, switch memory, the memory list and the plot, then resyncs.
        /// </summary>
        void ResetView()
        {
            front.PassbandHz = null;
            front.BandwidthHz = null;
            // Lamp states come from the radio's stored settings only in demo mode. A live link
            // starts them at 0, because the code does not read them back here.
            front.NoiseReductionLamp = radio.Live || radio.Jst ? 0 : int.Parse(radio.Setting("BB", "0"));
            switchPositions.Clear();
            front.LockLamp = radio.Live ? 0 : int.Parse(radio.Setting("DD", "0"));
            front.NotchLamp = radio.Live ? 0 : int.Parse(radio.Setting("EE", "0"));
            // Seeding the remembered lock and notch positions from the lamps makes the first LOCK
            // or NOTCH press cycle on from the lamp shown.
            switchPositions["DD"] = front.LockLamp;
            switchPositions["EE"] = front.NotchLamp;
            front.NoiseBlankerLamp = radio.Jst ? 0 : int.Parse(radio.Setting("N", "0"));
            connect.Text = radio.Live ? "Disconnect" : "Connect";
            ports.Enabled = !radio.Live;
            rows.Clear();
            RenderRows();
            ClearPlot();
            Sync();
            status.Text = radio.Live ? "Connected via " + ports.Text + "  |  4800 baud" : "Demo mode  |  Simulated receiver and signal meter";
            Text = radio.Model + " Control  |  " + (radio.Live ? ports.Text : "Demo");
        }

        /// <summary>
        /// Characters 3 to 12 of the state hold the frequency in Hz as 10 digits.
        /// </summary>
        long Current() { return long.Parse(radio.State().Substring(3, 10)); }

        /// <summary>
        /// Copies the state string into the controls: character 0 is the attenuator, 1 the filter
        /// index, 2 the mode index and 3 to 12 the frequency.
        /// </summary>
        void Sync()
        {
            string state = radio.State();
            hz.Value = long.Parse(state.Substring(3, 10));
            mode.SelectedIndex = state[2] - '0';
            width.SelectedIndex = state[1] - '0';
            att.Checked = state[0] == '1';
            if (front != null)
            {
                // A front state that is not yet 16 characters counts as a mode change. When the
                // mode changes, a selected BWC knob reads the bandwidth again, because
                // FixedBandwidth depends on the mode.
                bool modeChanged = front.State.Length != 16 || front.State[2] != state[2];
                front.Remote = radio.Live;
                front.State = state;
                front.Vfo = radio.Vfo;
                front.Invalidate();
                if (modeChanged && refreshSelectedBandwidth != null) refreshSelectedBandwidth();
            }
            // For example, 1008000 Hz is shown as "1.008000 MHz" followed by the mode name.
            display.Text = (hz.Value / 1000000m).ToString("0.000000") + " MHz   " + mode.Text;
        }

        void Tune(long value)
        {
            // Radio.Frequency formats the value for the "F" command. Sync then shows the frequency
            // the radio reports, which may differ from the request.
            radio.Send("F" + Radio.Frequency(value));
            Sync();
        }

        void ReadOne(int n)
        {
            // A null record means the channel is empty, so it is removed from the list instead of
            // being stored.
            string memory = radio.ReadChannel(n);
            if (memory == null) rows.Remove(n);
            else rows[n] = memory;
        }

        void RenderRows()
        {
            memories.BeginUpdate();
            memories.Items.Clear();
            foreach (KeyValuePair<int, string> pair in rows)
            {
                string row = pair.Value;
                // Columns: three-digit channel, frequency with group separators, mode and filter
                // names from characters 2 and 1, then the antenna character for the second model
                // or On/Off from the attenuator flag.
                ListViewItem item = new ListViewItem(new[] { pair.Key.ToString("D3"), long.Parse(row.Substring(3, 10)).ToString("N0"), Radio.Modes[row[2] - '0'], Radio.Widths[row[1] - '0'], radio.Jst ? row.Substring(0, 1) : row[0] == '1' ? "On" : "Off" });
                item.Tag = pair.Key;
                memories.Items.Add(item);
            }
            memories.EndUpdate();
        }

        /// <summary>
        /// Tunes the whole stored record, not only its frequency, and switches to the front-panel
        /// tab.
        /// </summary>
        void Recall()
        {
            if (memories.SelectedItems.Count == 0) { status.Text = "Select a memory channel."; return; }
            int n = (int)memories.SelectedItems[0].Tag;
            channel.Value = n;
            radio.Tune(rows[n]);
            Sync();
            tabs.SelectedIndex = 0;
        }

        void WriteChannel() { Store((int)channel.Value, radio.State()); }

        /// <summary>
        /// On a live link the user confirms first. After writing, the channel is read back and
        /// compared with the sent record; a mismatch throws, so Run shows it as an error.
        /// </summary>
        void Store(int n, string data)
        {
            if (radio.Live && MessageBox.Show(this, "Overwrite radio channel " + n + " with " + long.Parse(data.Substring(3, 10)).ToString("N0") + " Hz?", "Write channel", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            radio.Send("K" + n.ToString("D3") + data);
            ReadOne(n);
            RenderRows();
            if (!rows.ContainsKey(n) || rows[n] != data) throw new InvalidDataException("Channel verification failed. The radio returned different settings.");
            status.Text = "Channel " + n + " saved and verified.";
        }

        /// <summary>
        /// Format: a signature line for the model, then one "NNN,record" line per stored channel in
        /// channel order.
        /// </summary>
        void MemoryFile(bool save)
        {
            using (FileDialog dialog = save ? (FileDialog)new SaveFileDialog() : new OpenFileDialog())
            {
                string signature = radio.Jst ? "JST245/1" : "NRD545/1";
                dialog.Filter = radio.Jst ? "JST-245 memory (*.j245)|*.j245" : "NRD-545 memory (*.n545)|*.n545";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (save)
                {
                    File.WriteAllLines(dialog.FileName, new[] { signature }.Concat(rows.Select(p => p.Key.ToString("D3") + "," + p.Value)));
                }
                else
                {
                    string[] lines = File.ReadAllLines(dialog.FileName);
                    // More than 1001 lines would be more records than the 1000 channels allowed
                    // beside the signature.
                    if (lines.Length == 0 || lines[0] != signature || lines.Length > 1001) throw new InvalidDataException("Unrecognized memory file format.");
                    SortedDictionary<int, string> loaded = new SortedDictionary<int, string>();
                    foreach (string row in lines.Skip(1))
                    {
                        int n;
                        // Each record must be exactly 20 characters: three digits, a comma and a
                        // 16-character record. The channel must be in range, the record valid for
                        // this model, and not a duplicate.
                        if (row.Length != 20 || row[3] != ',' || !int.TryParse(row.Substring(0, 3), out n) || n < radio.First || n > radio.Last || !radio.Valid(row.Substring(4)) || loaded.ContainsKey(n)) throw new InvalidDataException("Invalid channel record.");
                        loaded.Add(n, row.Substring(4));
                    }
                    // The list is replaced only after every line has passed, so a bad file leaves
                    // the current list unchanged.
                    rows.Clear();
                    foreach (KeyValuePair<int, string> p in loaded) rows.Add(p.Key, p.Value);
                    RenderRows();
                }
                status.Text = rows.Count + " channels " + (save ? "saved." : "loaded into the list.");
            }
        }

        /// <summary>
        /// True while a sweep or a bank read runs. The two are exclusive, because each start button
        /// is disabled while the other job runs.
        /// </summary>
        bool Busy { get { return savedFrequency != null || nextChannel >= 0; } }

        /// <summary>
        /// Each job's toggle stays usable to stop its own job and is disabled during the other job.
        /// All controls in the manual list are locked during either job.
        /// </summary>
        void JobControls()
        {
            foreach (Control item in manual) item.Enabled = !Busy;
            readBank.Enabled = savedFrequency == null;
            sweep.Enabled = nextChannel < 0;
            readBank.Text = nextChannel < 0 ? "Read all " + (radio.Last - radio.First + 1) : "Stop reading";
            sweep.Text = savedFrequency == null ? "Start sweep" : "Stop sweep";
        }

        /// <summary>
        /// Shows the partial list of an interrupted bank read. Flags are cleared before the restore
        /// is sent, so a failing send leaves no job running and a repeated call does not resend the
        /// frequency.
        /// </summary>
        void StopJobs()
        {
            if (nextChannel >= 0) RenderRows();
            string restore = savedFrequency;
            savedFrequency = null;
            nextChannel = -1;
            waiting = false;
            JobControls();
            if (restore != null) { radio.Send("F" + restore); Sync(); }
        }

        /// <summary>
        /// Also removes the markers, since their frequencies belong to the plot being cleared.
        /// </summary>
        void ClearPlot()
        {
            rfImage.Image = null;
            if (history != null) { history.Dispose(); history = null; }
            plot.Series[0].Points.Clear();
            plot.ChartAreas[0].AxisX.StripLines.Clear();
            markerHz[0] = markerHz[1] = null;
            markers.Text = "Click for marker A, right-click for B. Double-click to tune.";
        }

        /// <summary>
        /// A second press stops the sweep. Otherwise it checks the range, saves the current
        /// frequency and resets the plot and counters; Tick does the measuring.
        /// </summary>
        void ToggleSweep()
        {
            if (savedFrequency != null) { StopJobs(); status.Text = "Sweep stopped."; return; }
            scanHz = (long)start.Value; scanEnd = (long)end.Value; scanStep = (long)step.Value;
            // For example, 531000 to 1602000 Hz in 9000 Hz steps gives 119 intervals and 120
            // points, which take 240 ticks, about one minute.
            if (scanEnd <= scanHz || (scanEnd - scanHz) / scanStep > 4000) throw new ArgumentException("Choose an ascending range with up to 4,001 points. Set the step on the Tuning tab.");
            savedFrequency = radio.State().Substring(3, 10);
            ClearPlot();
            JobControls();
            firstScanHz = scanHz;
            pointIndex = 0;
            sweepCount = 0;
            if (rfHistory.Checked)
            {
                // Width is the point count from the check above, for example 120 columns for the
                // default band.
                history = new Bitmap((int)((scanEnd - scanHz) / scanStep) + 1, 100);
                using (Graphics graphics = Graphics.FromImage(history)) graphics.Clear(Color.Black);
            }
            status.Text = "Sweeping in steps of " + scanStep + " Hz.";
        }

        /// <summary>
        /// Places marker A with a left (or other non-right) click and marker B with a right click,
        /// snapping each to the nearest plotted point. A double-click with A stops any job and
        /// tunes there.
        /// </summary>
        void PickMarker(MouseEventArgs e)
        {
            DataPointCollection points = plot.Series[0].Points;
            if (points.Count == 0) return;
            // Clicks on axes, titles or outside the plot are ignored, because PixelPositionToValue
            // is only meaningful over the plotting area.
            if (plot.HitTest(e.X, e.Y).ChartElementType != ChartElementType.PlottingArea && plot.HitTest(e.X, e.Y).ChartElementType != ChartElementType.DataPoint) return;
            double value = plot.ChartAreas[0].AxisX.PixelPositionToValue(e.X);
            DataPoint nearest = points.OrderBy(p => Math.Abs(value - p.XValue)).First();
            int marker = e.Button == MouseButtons.Right ? 1 : 0;
            // The X values are kHz, so they are scaled back to Hz for the markers.
            markerHz[marker] = nearest.XValue * 1000;
            StripLinesCollection stripLines = plot.ChartAreas[0].AxisX.StripLines;
            stripLines.Clear();
            for (int index = 0; index < 2; index++)
                if (markerHz[index].HasValue) stripLines.Add(new StripLine { IntervalOffset = markerHz[index].Value / 1000, BorderColor = index == 0 ? Color.Teal : Color.OrangeRed, BorderWidth = 2 });
            // For example, A at 1008000 Hz and B at 1017000 Hz show a difference of 9000 Hz. Until
            // both are set, the next line shows only the marker just placed.
            markers.Text = "A  " + markerHz[0] + " Hz      B  " + markerHz[1] + " Hz      Difference  " + Math.Abs(markerHz[0].GetValueOrDefault() - markerHz[1].GetValueOrDefault()) + " Hz";
            if (!markerHz.All(v => v.HasValue)) markers.Text = (marker == 0 ? "A" : "B") + "  " + markerHz[marker] + " Hz";
            if (e.Clicks == 2 && marker == 0)
            {
                StopJobs();
                Tune((long)Math.Round(nearest.XValue * 1000));
            }
        }

        /// <summary>
        /// One step of background work per tick, in order of priority: bank read, then sweep, then
        /// the idle meter poll.
        /// </summary>
        void Tick()
        {
            radio.PollReplies();
            if (nextChannel >= 0)
            {
                ReadOne(nextChannel++);
                status.Text = "Reading memory channel  " + (nextChannel - 1) + " / " + radio.Last;
                // The list is redrawn every 25 channels, not on every tick, to save redrawing work
                // during a long read.
                if (nextChannel % 25 == 0) RenderRows();
                if (nextChannel > radio.Last) StopJobs();
                return;
            }
            if (savedFrequency != null)
            {
                // First half of a sweep point: send the frequency and read the meter on the next
                // tick.
                if (!waiting)
                {
                    radio.Send("F" + Radio.Frequency(scanHz));
                    waiting = true;
                    return;
                }
                // Second half: the meter is read one tick after tuning, then the point is plotted
                // and the frequency advances.
                int raw = radio.Meter();
                plot.Series[0].Points.AddXY(scanHz / 1000.0, radio.Jst ? raw : Radio.NrdMeterDb(raw));
                meter.Value = raw;
                if (rfHistory.Checked)
                {
                    // Scales the reading to 0 to 255 for either meter range. For example, a
                    // reading of 20 on a 40-point meter gives 127 and the color (127, 254, 255).
                    int value = 255 * raw / meter.Maximum;
                    history.SetPixel(pointIndex++, 0, Color.FromArgb(value, Math.Min(255, value * 2), Math.Min(255, value * 3)));
                    rfImage.Image = history;
                    rfImage.Invalidate();
                }
                scanHz += scanStep;
                waiting = false;
                // In waterfall mode, passing the end starts a new pass from the first frequency
                // instead of stopping. The saved frequency is restored only when the user stops.
                if (scanHz > scanEnd && rfHistory.Checked)
                {
                    // Copies all rows but the bottom one and draws them one row lower, then clears
                    // row 0 for the next pass, so the oldest row drops off the bottom.
                    using (Bitmap shifted = (Bitmap)history.Clone(new Rectangle(0, 0, history.Width, history.Height - 1), history.PixelFormat))
                    using (Graphics graphics = Graphics.FromImage(history))
                    {
                        graphics.DrawImageUnscaled(shifted, 0, 1);
                        graphics.FillRectangle(Brushes.Black, 0, 0, history.Width, 1);
                    }
                    status.Text = "RF waterfall: " + ++sweepCount + " sweeps. Stop to return to the original frequency.";
                    scanHz = firstScanHz;
                    pointIndex = 0;
                    plot.Series[0].Points.Clear();
                }
                else if (scanHz > scanEnd)
                {
                    StopJobs();
                    status.Text = "Sweep complete. Original frequency restored.";
                }
            }
            else
            {
                // Idle meter polling is skipped while a failed live request is backing off.
                if (DateTime.UtcNow < nextMeterPoll) return;
                if (radio.Live)
                {
                    // The reply is handled in the callback, which updates the display itself. The
                    // return skips the update below, which would show a stale value.
                    radio.Request("M", reply =>
                    {
                        if (reply == null) { nextMeterPoll = DateTime.UtcNow.AddSeconds(3); return; }
                        meter.Value = radio.ParseMeter(reply);
                        DisplayMeter();
                    });
                    return;
                }
                meter.Value = radio.Meter();
            }
            DisplayMeter();
        }

        /// <summary>
        /// Feeds the same reading to the front-panel meter and to the text, which is raw for the
        /// second model and converted by NrdMeterText for the first.
        /// </summary>
        void DisplayMeter()
        {
            front.Level = meter.Value;
            front.Invalidate();
            meterReading.Text = radio.Jst ? meter.Value.ToString() : Radio.NrdMeterText(meter.Value) + "  (raw " + meter.Value + ")";
        }

        [STAThread]
        public static void Main()
        {
            // A fixed culture keeps number formats such as "N0" and the decimal point the same on
            // every system.
            CultureInfo culture = CultureInfo.GetCultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            int jst = 0;
            // Each pass builds a window for the chosen model. A window closed without choosing
            // another model leaves NextModel at -1 and ends the loop.
            while (jst >= 0) using (ConsoleWindow window = new ConsoleWindow(jst == 1)) { Application.Run(window); jst = window.NextModel; }
        }

        /// <summary>
        /// Creates the drawn panel and its hint and tuning callbacks, builds the model's keys, then
        /// mirrors every panel key as a button on the settings tab.
        /// </summary>
        void BuildFront(TabPage page, TabPage setup)
        {
            front = new FrontPanel(radio.Jst) { Dock = DockStyle.Fill };
            page.Controls.Add(front);
            manual.Add(front);
            // Leaving the window ends a held knob turn, which would otherwise keep turning without
            // a mouse release.
            Deactivate += delegate { front.CancelTurn(); };
            FlowLayoutPanel appearance = Row(page);
            CheckBox outline = new CheckBox { Text = "Show control outlines", AutoSize = true };
            appearance.Controls.Add(outline);
            outline.CheckedChanged += delegate { front.ShowKeys = outline.Checked; front.Invalidate(); };
            Label hint = new Label { Text = "Hold clockwise of the pointer to increase, counterclockwise to decrease. Release to stop.", AutoSize = true, Padding = new Padding(5) };
            appearance.Controls.Add(hint);
            front.Hint = t => hint.Text = t;
            // One turn step moves the frequency by the Step box value. The nudge keys use the same
            // callback.
            front.Turn = n => Run(() => Tune(Current() + n * (long)step.Value));
            settingsList = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(8) };
            setup.Controls.Add(settingsList);
            settingsList.SendToBack();
            if (radio.Jst) BuildJst(); else BuildNrd();
            // The buttons call the same Press as the panel, so each key can also be used from a
            // plain list.
            foreach (PanelKey key in front.KeysOnPanel)
            {
                Button settingButton = Action(settingsList, key.Name, () => key.Press());
                settingButton.AccessibleDescription = key.Help;
            }
            ExtraSettings();
        }

        /// <summary>
        /// x and y are the key's center in panel coordinates. Press passes through Run, so key
        /// errors reach the status bar.
        /// </summary>
        PanelKey Key(int x, int y, int w, int h, string name, string help, Action action)
        {
            PanelKey key = new PanelKey { Box = new Rectangle(x - w / 2, y - h / 2, w, h), Name = name, Help = help, Press = () => Run(action) };
            front.KeysOnPanel.Add(key);
            return key;
        }

        /// <summary>
        /// Turns a panel key into a knob over min..max. Non-continuous knobs show their value as a
        /// pointer angle from 135° at min through 270° to max. Continuous knobs turn 10° per step
        /// without a stop.
        /// </summary>
        void Rotary(PanelKey key, int min, int max, Func<int> read, Action<int> write, Func<int> increment, string unit, bool continuous = false)
        {
            key.FollowPointer = !continuous;
            // For example, 0 to 255 in steps of 1 gives 270/255, about 1.06° per step.
            key.DegreesPerStep = continuous ? 10 : 270.0 * increment() / (max - min);
            int? position = null;
            key.SyncPointer = delegate
            {
                Run(delegate
                {
                    position = read();
                    if (!continuous) key.Angle = 135 + 270.0 * (position.Value - min) / (max - min);
                    front.Invalidate();
                });
            };
            key.Rotate = delegate(int delta)
            {
                Run(delegate
                {
                    // During a held turn the cached position is used instead of asking the radio
                    // on every step. Otherwise the radio's current value is read.
                    int current = front.Capture && position.HasValue ? position.Value : read();
                    // Computed in long so a large step times delta cannot overflow before
                    // clamping. For example, AF gain at 250 turned +3 steps of 4 gives 262,
                    // clamped to 255.
                    int target = (int)Math.Max(min, Math.Min(max, current + (long)delta * increment()));
                    if (target != current) write(target);
                    position = target;
                    // A continuous knob advances 10° per step taken, so a clamped turn moves the
                    // pointer less.
                    key.Angle = continuous ? (key.Angle + (target - current) / (double)increment() * 10) % 360 : 135 + 270.0 * (target - min) / (max - min);
                    key.Turned = true;
                    front.Hint(key.Name + "   ·   " + target.ToString("N0") + " " + unit);
                    front.Invalidate();
                });
            };
        }

        /// <summary>
        /// Replaces the popup's contents with a title, the given input and an Apply button, and
        /// shows it at the mouse. The popup closes before apply runs, and apply runs through Run.
        /// </summary>
        void ShowEditor(string title, Control values, Action apply)
        {
            editor.Close();
            while (editor.Items.Count > 0) editor.Items[0].Dispose();
            FlowLayoutPanel panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10) };
            panel.Controls.Add(new Label { Text = title, AutoSize = true });
            panel.Controls.Add(values);
            Button ok = new Button { Text = "Apply", AutoSize = true };
            ok.Click += delegate { editor.Close(); Run(apply); };
            panel.Controls.Add(ok);
            // The panel is measured in the popup's font and sized to fit before it is shown. Mono
            // neither grows it when it is hosted nor measures the title again, and wraps it.
            panel.Font = editor.Font;
            panel.Size = panel.PreferredSize;
            ToolStripControlHost host = new ToolStripControlHost(panel) { AutoSize = true, Margin = Padding.Empty };
            editor.Items.Add(host);
            editor.Show(this, PointToClient(System.Windows.Forms.Cursor.Position));
            values.Focus();
        }

        /// <summary>
        /// options are separated by "|". With the default initial of -1 nothing is selected, and
        /// Apply then does nothing until a choice is made.
        /// </summary>
        void Select(string name, string options, Action<int> set, int initial = -1)
        {
            ComboBox values = new ComboBox { Width = 240 };
            SetupChoice(values, options.Split('|'));
            values.SelectedIndex = initial;
            ShowEditor(name, values, delegate
            {
                if (values.SelectedIndex >= 0) set(values.SelectedIndex);
            });
        }

        /// <summary>
        /// The initial value is clamped into the range, because a value outside it would make
        /// Number throw.
        /// </summary>
        void Value(string name, int min, int max, int initial, int increment, Action<int> set)
        {
            NumericUpDown value = Number(min, max, Math.Max(min, Math.Min(max, initial)));
            value.Increment = increment;
            ShowEditor(name, value, delegate { set((int)value.Value); });
        }

        /// <summary>
        /// Sends a command, then resyncs the controls and echoes the command in the status bar.
        /// </summary>
        void Set(string cmd)
        {
            radio.Send(cmd);
            Sync();
            status.Text = radio.Model + "  ·  " + (radio.Live ? "Sent" : "Demo") + "  " + cmd;
        }

        /// <summary>
        /// A key that cycles through the "|"-separated states, sending cmd followed by the next
        /// position.
        /// </summary>
        void Choice(int x, int y, string name, string help, string options, string cmd, int offset = 0)
        {
            string[] states = options.Split('|');
            Key(x, y, 36, 17, name, help, delegate
            {
                int current;
                // Where the position comes from depends on the command: the attenuator from state
                // character 0, some commands from the radio's settings, AGC from the state tail,
                // and others from the last position sent.
                if (cmd == "A") current = radio.State()[0] - '0';
                else if (cmd == "N" || cmd == "R" || cmd == "X") current = int.Parse(radio.Setting(cmd, "0"));
                else if (cmd == "G") { int n = int.Parse(radio.State().Substring(13)); current = radio.Jst ? n : n == 5 ? 1 : n == 0 ? 2 : 0; }
                else if (!switchPositions.TryGetValue(cmd, out current)) current = cmd == "T" ? 1 : 0;
                // For example, with three states and no offset, position 2 wraps to 0.
                int next = (current - offset + 1) % states.Length;
                radio.Send(cmd + (next + offset));
                switchPositions[cmd] = next + offset;
                if (cmd == "BB") front.NoiseReductionLamp = next;
                if (cmd == "DD") front.LockLamp = next;
                if (cmd == "EE") front.NotchLamp = next;
                if (cmd == "N") front.NoiseBlankerLamp = radio.Live ? int.Parse(radio.Setting("N", "0")) : next;
                Sync();
                status.Text = name + "  ·  " + states[next];
            });
        }

        /// <summary>
        /// Click opens a 0 to max editor. Turning sends the value as three digits, for example
        /// "FF128", without resyncing on every step.
        /// </summary>
        void Knob(int x, int y, string name, string help, string cmd, int max, int initial)
        {
            PanelKey key = Key(x, y, 40, 40, name, help, delegate
            {
                int current = int.Parse(radio.Setting(cmd, initial.ToString("D3")));
                Value(name, 0, max, current, 1, n => Set(cmd + n.ToString("D3")));
            });
            Rotary(key, 0, max, () => int.Parse(radio.Setting(cmd, initial.ToString("D3"))), n => radio.Send(cmd + n.ToString("D3")), () => 1, "");
        }

        /// <summary>
        /// Toggles between two mode codes: from mode a it sends b, and from any other mode it sends
        /// a.
        /// </summary>
        void Modes(int x, int y, string name, int a, int b)
        {
            Key(x, y, 38, 17, name, "Click to switch operating mode.", () => Set("D" + (radio.State()[2] - '0' == a ? b : a)));
        }

        /// <summary>
        /// Three filter keys placed dx and dy apart. reverse lists them from index 2 down to 0.
        /// </summary>
        void Filters(int x, int y, int dx, int dy, bool reverse)
        {
            for (int n = 0; n < 3; n++)
            {
                // Declared inside the loop, so each key's lambda keeps its own filter index.
                int i = reverse ? 2 - n : n;
                Key(x + n * dx, y + n * dy, 39, 17, Radio.Widths[i].ToUpperInvariant(), "Select the IF bandwidth.", () => Set("B" + i));
            }
        }

        /// <summary>
        /// Applies the typed digits in the given unit. With no digits it opens an editor for a
        /// frequency in Hz.
        /// </summary>
        void Unit(int multiplier)
        {
            if (digits.Length == 0) { Value("Tune to frequency (Hz)", Radio.MinHz, radio.Ceiling, (int)Current(), radio.Jst ? 2 : 1, n => Tune(n)); return; }
            decimal value;
            // Entries that do not come to a whole number of Hz are rejected. For example, 7.0555
            // MHz gives 7055500 Hz, but 7.0555555 MHz gives 7055555.5 and throws.
            if (!decimal.TryParse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) || value * multiplier != decimal.Truncate(value * multiplier)) throw new ArgumentException("Check the frequency you entered.");
            Tune((long)(value * multiplier));
            digits = "";
            front.Entry = digits;
            front.Invalidate();
        }

        /// <summary>
        /// Lays out twelve keys in three columns and four rows from the string below. The last key
        /// is FUNC instead of a digit.
        /// </summary>
        void Pad(int x, int y, int dx, int dy)
        {
            for (int n = 0; n < 12; n++)
            {
                string digit = "123456789.0F"[n].ToString();
                Key(x + n % 3 * dx, y + n / 3 * dy, 36, 16, digit == "F" ? "FUNC" : digit, digit == "F" ? "Open the user settings." : "Enter a frequency, then press MHz or ENT/kHz.", delegate
                {
                    if (digit == "F") { functionKey(); return; }
                    // Entry stops at 12 characters and allows only one decimal point. Extra
                    // presses are ignored.
                    if (digits.Length < 12 && !(digit == "." && digits.Contains("."))) digits += digit;
                    front.Entry = digits;
                    front.Invalidate();
                });
            }
        }

        void InputKeys(int x, int y, int dx)
        {
            Key(x, y, 38, 17, "CLR", "Clear the frequency entry.", delegate { front.Entry = digits = ""; front.Invalidate(); });
            Key(x + dx, y, 38, 17, "MHz", "Enter the frequency in MHz.", () => Unit(1000000));
            Key(x + dx * 2, y, 42, 17, "ENT/kHz", "Enter the frequency in kHz.", () => Unit(1000));
        }

        /// <summary>
        /// Clicking the dial center applies typed digits as Hz. Turning the dial tunes continuously
        /// by the Step value.
        /// </summary>
        void MainDial(int x, int y, int size)
        {
            PanelKey key = Key(x, y, size, size, "MAIN TUNING", "Hold the left mouse button and drag around the rim to tune. Click the center to enter a frequency.", () => Unit(1));
            Rotary(key, Radio.MinHz, radio.Ceiling, () => (int)Current(), n => Tune(n), () => (int)step.Value, "Hz", true);
        }

        void Step(int x, int y)
        {
            Key(x, y, 40, 18, "STEP", "Set the tuning step for the main dial and spectrum sweep.", delegate
            {
                // The second model tunes in 2 Hz units, so its step editor starts at 2, steps by 2
                // and rejects odd values.
                Value("Tuning step (Hz)", radio.Jst ? 2 : 1, 1000000, (int)step.Value, radio.Jst ? 2 : 1, delegate(int n)
                {
                    if (radio.Jst && n % 2 != 0) throw new ArgumentException("Choose a step that is a multiple of 2 Hz.");
                    step.Value = n;
                });
            });
        }

        void Nudge(int x, int y, int sign)
        {
            // Same effect as one step of the main dial, through front.Turn.
            Key(x, y, 55, 21, sign < 0 ? "◀" : "▶", "Tune by one step.", () => front.Turn(sign));
        }

        /// <summary>
        /// Keys with no serial command only explain themselves in the status bar.
        /// </summary>
        void Physical(int x, int y, int w, int h, string name, string help)
        {
            Key(x, y, w, h, name, help + " Use the physical radio control.", () => status.Text = name + "  ·  " + help + " Use the physical radio control.");
        }

        /// <summary>
        /// Builds the first model's front panel. The coordinates place keys over the drawn panel,
        /// and tab 4 is Settings.
        /// </summary>
        void BuildNrd()
        {
            functionKey = () => tabs.SelectedIndex = 4;
            Pad(668, 43, 41, 24);
            InputKeys(615, 150, 54);
            MainDial(431, 222, 124);
            Nudge(360, 152, -1);
            Nudge(505, 152, 1);
            Step(517, 230);
            Filters(316, 152, 0, 26, false);
            Choice(47, 150, "ATT", "Switch the input attenuator.", "Off|On", "A");
            Modes(110, 150, "FM/WFM", 5, 9);
            Modes(165, 150, "AM/AMS", 4, 6);
            Modes(215, 150, "USB/LSB", 2, 3);
            Modes(265, 150, "CW/RTTY", 1, 0);
            Choice(41, 117, "DIMMER", "Adjust the radio display brightness.", "Bright|Dim", "AA");
            Choice(135, 117, "NR/BC", "Select noise reduction or the beat canceller.", "Off|Noise reduction|Beat canceller", "BB");
            Choice(117, 186, "NB", "Suppress impulse noise.", "Off|NB 1|NB 2", "N");
            Choice(206, 186, "NOTCH", "Select the notch filter or notch tracking.", "Off|Notch|Tracking", "EE");
            Choice(316, 230, "AGC", "Automatic gain control.", "Slow|Fast|Off", "G");
            Choice(342, 273, "ECSS", "Select synchronous detection and sideband.", "Off|USB|LSB", "CC");
            Choice(519, 273, "LOCK", "Lock the radio controls.", "Off|On", "DD");
            Knob(160, 206, "NB LEVEL", "Adjust the noise blanker level.", "FF", 255, 128);
            // Notch position is a signed value from -1023 to 1023. For example, 15 is sent as
            // "GG+0015", -7 as "GG-0007", and 0 as "GG+0000".
            Func<int> notch = () => int.Parse(radio.Setting("GG", "+0000"));
            Action<int> setNotch = n => radio.Send("GG" + n.ToString("+0000;-0000;+0000"));
            PanelKey notchKey = Key(247, 206, 42, 40, "NOTCH FREQ", "Adjust the notch position.", () => Value("Notch position", -1023, 1023, notch(), 1, setNotch));
            Rotary(notchKey, -1023, 1023, notch, setNotch, () => 1, "");
            Knob(160, 268, "SQ LEVEL", "Adjust the squelch threshold.", "LL", 255, 0);
            Knob(247, 268, "RF GAIN", "Adjust RF gain.", "HH", 255, 200);
            Func<int> readVolume = () => int.Parse(radio.Setting("JJ", "080"));
            // After each change the radio is read back. A different value throws, so Run reports
            // the mismatch.
            Action<int> volume = n =>
            {
                radio.Send("JJ" + n.ToString("D3"));
                int actual = readVolume();
                status.Text = "AF GAIN  ·  " + actual + " / 255";
                if (actual != n) throw new ArgumentException("AF GAIN requested " + n + ", radio reports " + actual + ".");
            };
            PanelKey volumeKey = Key(637, 268, 40, 40, "AF GAIN", "Hold either side to change speaker or headphone volume.", () => Value("AF gain (0–255)", 0, 255, readVolume(), 1, volume));
            Rotary(volumeKey, 0, 255, readVolume, volume, () => 4, "/ 255");
            Knob(730, 268, "TONE", "Adjust the audio tone.", "KK", 255, 128);
            // PBS is shown in Hz but sent in 10 Hz units. For example, -1230 Hz is sent as
            // "P-123". Reading it also updates the passband shown on the panel.
            Func<int> pbs = () => { int hz = Radio.NrdPassbandHz(radio.Setting("P", "+0000")); front.PassbandHz = hz; return hz; };
            Action<int> setPbs = n => { radio.Send("P" + (n / 10).ToString("+000;-000;+000")); front.PassbandHz = n; front.Invalidate(); };
            PanelKey pbsKey = Key(730, 206, 40, 40, "PBS", "Shift the passband in 10 Hz steps.", () => Value("PBS (x 10 Hz)", -255, 255, pbs() / 10, 1, n => setPbs(n * 10)));
            Rotary(pbsKey, -2550, 2550, pbs, setPbs, () => 10, "Hz");
            // Assigned further down. The lambdas below capture the variable, so they see the key
            // once it is built.
            PanelKey combined = null;
            // The AGC time is read as the state tail times 20 ms, floored at 2 (40 ms), and
            // written in 20 ms units. For example, 400 ms is sent as "G3020".
            Func<int> readAgc = () => Math.Max(2, int.Parse(radio.State().Substring(13))) * 20;
            Action<int> setAgc = n => Set("G3" + (n / 20).ToString("D3"));
            Action explainFixed = delegate
            {
                front.CancelTurn();
                status.Text = "BWC is fixed in " + Radio.Modes[front.State[2] - '0'] + ". Select AM, USB, LSB, CW or RTTY to adjust it.";
            };
            bool bwSelected = false;
            Action<int?> requestBw = null;
            // Reads the bandwidth, or uses the stored setting in demo mode. It moves the knob
            // pointer to match, and with a target reports when the radio settled elsewhere.
            requestBw = delegate (int? target)
            {
                Action<string> show = delegate(string reply)
                {
                    // A reply that arrives after the knob was switched to AGC, or after a mode
                    // change fixed the bandwidth, is ignored.
                    if (!bwSelected || front.FixedBandwidth) return;
                    int actual = Radio.NrdBandwidthHz(reply);
                    // Values below 10 Hz are taken as a bad reply. The knob is left without a
                    // value, so turning it does nothing until BWC is pressed again.
                    if (actual < 10)
                    {
                        front.CancelTurn();
                        front.BandwidthHz = null;
                        status.Text = "No valid bandwidth reply. Press BWC to retry.";
                    }
                    else
                    {
                        front.BandwidthHz = actual;
                        // Maps 10 to 9990 Hz onto the 270° sweep. For example, 2400 Hz gives about
                        // 199.7°.
                        combined.Angle = 135 + 270.0 * (actual - 10) / 9980;
                        status.Text = "BWC  " + actual + " Hz";
                        if (target.HasValue && actual != target) { front.CancelTurn(); status.Text += " (requested " + target + " Hz)"; }
                    }
                    front.Invalidate();
                };
                if (radio.Live) radio.Request("W", show);
                else show("W" + radio.Setting("W", "2400"));
            };
            // Restores the shared knob to AGC time by rebuilding its Rotary handlers, which
            // replaces the bandwidth handler, then sets the pointer from the radio.
            Action agc = delegate
            {
                bwSelected = false;
                radio.Send("MM15");
                front.BandwidthHz = null;
                Rotary(combined, 40, 5100, readAgc, setAgc, () => 20, "ms");
                combined.SyncPointer();
                status.Text = "AGC T selected";
            };
            // Gives the shared knob a bandwidth handler of its own, because bandwidth is read by a
            // request and reply, not from the state.
            Action bw = delegate
            {
                bwSelected = true;
                front.BandwidthHz = null;
                combined.SyncPointer = null;
                // One step is 10 Hz across the 998 steps from 10 to 9990 Hz, so the full range
                // spans 270°.
                combined.DegreesPerStep = 270.0 / 998;
                combined.FollowPointer = true;
                combined.Rotate = delegate(int delta)
                {
                    Run(delegate
                    {
                        int? current = front.BandwidthHz;
                        if (front.FixedBandwidth) { explainFixed(); return; }
                        // No step is sent while a reply is pending or before a bandwidth is known.
                        // This keeps steps from piling up on a stale value.
                        if (radio.Awaiting("W") || !current.HasValue) return;
                        // For example, 2400 Hz turned +1 step gives 2410 Hz, sent as "W241" and
                        // then read back.
                        int target = (int)Math.Max(10, Math.Min(9990, current.Value + 10L * delta));
                        if (target == current.Value) return;
                        radio.Send("W" + (target / 10).ToString("D3"));
                        requestBw(target);
                    });
                };
                if (front.FixedBandwidth) { explainFixed(); return; }
                if (radio.Awaiting("W")) return;
                radio.Send("MM16");
                status.Text = "Reading bandwidth...";
                requestBw(null);
            };
            // Sync calls this after a mode change, so a selected BWC knob reads the bandwidth
            // again.
            refreshSelectedBandwidth = delegate { if (bwSelected) bw(); };
            Key(570, 182, 19, 11, "AGC T", "Set the AGC time constant.", agc);
            Key(570, 205, 19, 11, "BWC", "Set the IF bandwidth.", bw);
            // Clicking the knob offers the same AGC or bandwidth choice as the two small keys.
            combined = Key(637, 206, 44, 44, "AGC T / BWC", "Select AGC T or BWC, then turn the knob.", () => Select("Control", "AGC time|Bandwidth", i => { if (i == 0) agc(); else bw(); }));
            Rotary(combined, 40, 5100, readAgc, setAgc, () => 20, "ms");
            Key(570, 228, 19, 11, "CH SEL", "Open the memory editor.", () => tabs.SelectedIndex = 2);
            // Keeps the channel box in step with the channel selected on the radio.
            Key(513, 180, 42, 20, "CH", "Select a receiver memory channel.", () => Value("Memory channel", 0, 999, (int)channel.Value, 1, n => { channel.Value = n; NativeKey("C" + n.ToString("D3")); }));
            Key(352, 180, 41, 21, "FREQ", "Switch to frequency tuning.", () => NativeKey("MM21"));
            Key(352, 205, 41, 21, "SWEEP", "Select frequency sweep on the receiver.", () => NativeKey("MM22"));
            Key(517, 205, 41, 21, "SCAN", "Select memory scan on the receiver.", () => NativeKey("MM19"));
            Key(352, 230, 41, 21, "RUN", "Start or stop the selected scan on the receiver.", () => NativeKey("MM23"));
            Key(88, 117, 37, 16, "CLOCK", "Read or set the receiver clock.", ClockMenu);
            Choice(45, 204, "POWER", "Switch power to the analog circuitry.", "Standby|On", "T");
        }

        /// <summary>
        /// Only sent on a live link. In demo mode the status bar names the command instead.
        /// </summary>
        void NativeKey(string cmd)
        {
            if (radio.Live) Set(cmd);
            else status.Text = "Demo · radio key " + cmd + " (scan runs on the radio).";
        }

        void ClockMenu()
        {
            Select("Clock", "Read time|Set time|Display time|Display frequency", delegate(int i)
            {
                // Demo mode shows the PC's local time instead of a receiver reading.
                if (i == 0) status.Text = "Receiver clock  " + (radio.Live ? radio.Setting("R0", "") : DateTime.Now.ToString("HH:mm:ss"));
                else if (i == 1)
                {
                    DateTimePicker picker = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true };
                    // The time is sent as hours and minutes. For example, 14:05 is sent as
                    // "R11405".
                    ShowEditor("Receiver clock", picker, () => Set("R1" + picker.Value.ToString("HHmm")));
                }
                else Set(i == 2 ? "R4" : "R7");
            });
        }

        /// <summary>
        /// Builds the second model's front panel. Controls with no serial command are added as
        /// explanation-only keys.
        /// </summary>
        void BuildJst()
        {
            functionKey = () => tabs.SelectedIndex = 4;
            Pad(833, 106, 49, 21);
            InputKeys(833, 199, 49);
            MainDial(622, 259, 110);
            Nudge(518, 204, -1);
            Nudge(719, 204, 1);
            Step(734, 279);
            Filters(157, 150, 47, 0, true);
            // The copy i gives each antenna key its own number. The lambdas would otherwise share
            // n, which would be 4 after the loop.
            for (int n = 1; n <= 3; n++) { int i = n; Key(157 + (n - 1) * 47, 171, 38, 16, "ANT " + n, "Select antenna " + n + ".", () => Set("A" + i)); }
            Modes(270, 199, "FM/AM", 5, 4);
            Modes(318, 199, "CW/FSK", 1, 0);
            Modes(376, 199, "USB/LSB", 2, 3);
            Choice(157, 200, "AGC", "Automatic gain control.", "Slow|Fast|Off", "G");
            Choice(145, 233, "NB", "Suppress impulse noise.", "Off|NB 1|NB 2", "N");
            Choice(237, 293, "VOX", "Voice-operated transmit.", "Off|On", "R");
            Key(98, 200, 42, 18, "FBK/PAGE", "Select CW break-in or FM paging.", () => Select("FBK/PAGE", "CW monitor|CW semi break-in|CW full break-in|FM paging", i => Set(i == 3 ? "Q3" : "O" + i)));
            Key(451, 204, 44, 17, "VFO A", "Select VFO A.", () => { radio.SelectVfo('A'); Sync(); });
            Key(451, 230, 44, 18, "VFO B", "Select VFO B.", () => { radio.SelectVfo('B'); Sync(); });
            Key(503, 231, 43, 17, "1 MHz", "Tune in 1 MHz steps.", () => step.Value = 1000000);
            Key(731, 229, 43, 18, "MEMO", "Select a memory channel from 1 to 200.", () => Value("Memory channel", 1, 200, (int)channel.Value, 1, n => { channel.Value = n; NativeKey("C" + n.ToString("D3")); }));
            PanelKey memory = Key(840, 315, 54, 46, "MEMORY", "Turn to select a memory channel. Click to open the channel list.", () => tabs.SelectedIndex = 2);
            // The memory knob changes the shown channel only after the radio command has gone out
            // without throwing.
            Rotary(memory, 1, 200, () => (int)channel.Value, n => { NativeKey("C" + n.ToString("D3")); channel.Value = n; }, () => 1, "");
            Key(753, 317, 26, 18, "SQ SEL", "Select the FM squelch mode.", () => Select("FM squelch", "Off|Tone|Code|Paging", i => Set("Q" + i)));
            Func<int> readPbs = () => int.Parse(radio.Setting("P", "+0000"));
            // The second model's PBS is sent directly in Hz, signed and four digits. For example,
            // -150 is sent as "P-0150".
            Action<int> setPbs = n => Set("P" + n.ToString("+0000;-0000;+0000"));
            PanelKey pbs = Key(929, 315, 48, 43, "BWC / PBS", "Turn to shift the passband. Click for bandwidth settings.", () => Select("BWC / PBS", "PBS (Hz)|BWC minimum|BWC maximum", delegate(int i) { if (i == 0) Value("PBS (Hz)", -2000, 2000, readPbs(), 10, setPbs); else Set(i == 1 ? "W-" : "W+"); }));
            Rotary(pbs, -2000, 2000, readPbs, setPbs, () => 10, "Hz");
            Key(158, 107, 37, 15, "METER", "Select the receive or transmit meter.", () => Select("Meter", "S-meter|FM center|Transmit power|SWR|ALC|Compression|Drain current", i => Set("M" + i)));
            Choice(99, 170, "XMIT", "Click to switch between receive and transmit.", "Receive|Transmit", "X");
            Key(450, 318, 46, 18, "TUNER", "Stop the antenna tuner.", () => Set("T0"));
            Key(504, 318, 45, 18, "TUNE", "Start the internal antenna tuner.", () => Set("T1"));
            Key(734, 255, 39, 18, "SCAN", "Open the frequency sweep on the PC.", () => tabs.SelectedIndex = 3);
            Physical(100, 141, 42, 16, "POWER", "Main power switch.");
            Physical(159, 130, 41, 16, "RF AMP", "RF preamplifier.");
            Physical(224, 124, 44, 36, "ATTENUATOR", "Set input attenuation.");
            Physical(207, 200, 46, 16, "SHIFT/REV", "Repeater shift or reverse.");
            Physical(190, 250, 46, 36, "PITCH", "CW pitch.");
            Physical(283, 251, 45, 35, "NOTCH / SQ", "Notch frequency and squelch threshold.");
            Physical(375, 250, 48, 39, "MIC / RF PWR", "Microphone gain and transmit power.");
            Physical(190, 313, 46, 37, "MONI / SPEED", "Monitor volume and CW keying speed.");
            Physical(282, 313, 46, 37, "VOX / DELAY", "VOX sensitivity and release delay.");
            Physical(375, 313, 46, 37, "COMP / TONE", "Speech compression and audio tone.");
            Physical(928, 248, 52, 42, "AF / RF", "AF and RF gain have no documented JST-245 serial command.");
            Physical(841, 250, 51, 38, "RIT / XIT", "Fine-tune the receive and transmit offsets.");
            Physical(452, 253, 40, 17, "A=B", "Copy the active VFO settings to the other VFO.");
            Physical(452, 279, 40, 18, "SPLIT", "Use separate VFOs for receive and transmit.");
            Physical(505, 256, 39, 18, "TF/RF", "Monitor the other VFO.");
            Physical(505, 279, 39, 18, "M→VFO", "Copy a memory channel to the VFO.");
            Physical(785, 228, 20, 14, "RIT", "Receive frequency offset.");
            Physical(785, 247, 20, 14, "RIT CLR", "Clear the offset.");
            Physical(785, 268, 20, 14, "XIT", "Transmit frequency offset.");
            Physical(722, 317, 23, 16, "LOCK", "Lock the front panel.");
            Physical(237, 231, 24, 13, "NOTCH TRACKING", "Enable notch tracking.");
            Physical(145, 294, 24, 13, "MONI", "Enable the transmit monitor.");
            Physical(330, 294, 24, 13, "COMP switch", "Enable the speech compressor.");
        }

        /// <summary>
        /// Each entry is "command;title;options". The chosen option index is appended to the
        /// command, so "U10" with option 1 sends "U101".
        /// </summary>
        void ExtraSettings()
        {
            string[] simple = radio.Jst ? new[]
            {"U01;Tuning resolution;10 Hz|2 Hz","U02;Panel lock;Tuning dial|All controls","U03;Pulses per revolution;2000|1000|500","U04;Tuning during transmit;Fixed|Adjustable","U05;Meter style;Needle|Bar","U07;Key beep;Off|On","U08;Scan auto-stop;Off|On","U09;Empty channels;Include|Skip","U10;Antenna on memory recall;Keep current|Follow memory","U11;NFG-230;None|ANT 1|ANT 2|ANT 3","U12;JRL-2000F;None|ANT 1|ANT 2|ANT 3","U13;ANT 2 connected;No|Yes","U14;ANT 3 connected;No|Yes","U15;FM shift direction;Minus|Plus","U17;FM transmit tone;Off|On","U22;FSK shift;170 Hz|425 Hz|850 Hz","U23;FSK mark;2125 Hz|1275 Hz","U25;Show frequency offset;Off|On","U26;1 kHz FM step;Off|On"}
            : new[]
            {"U01;1 Hz step;Off|On","U02;10 Hz step;Off|On","U03;Medium tuning step;1 kHz|5 kHz|6.25 kHz|9 kHz","U04;100 Hz step;Off|On","U05;Channel spacing;5 kHz|6.25 kHz|9 kHz","U06;Large tuning step;10 kHz|12.5 kHz|20 kHz|25 kHz|30 kHz|50 kHz","U07;Automatic tuning step;Off|On","U08;Pulses per revolution;1000|500|250","U09;S-meter display;Single segment|Bar|Peak hold","U10;Key beep;Off|On","U11;Scan auto-stop;Off|On","U12;Empty channels;Include|Skip","U13;Timer relay;Off|On|Follow squelch","U16;RTTY shift;170 Hz|425 Hz|850 Hz","U17;RTTY polarity;Reverse|Normal","U18;SSB display;Display shift|Local shift","U19;Blinking clock separator;Off|On","U23;RTTY output;Off|On","U24;Input tuning circuit;Bypass|Enabled","U25;Unshift on space;Off|On","U31;Squelch indicator;On when squelch closes|On when squelch opens","U26;Space character display;Space|Asterisk","U27;Hold noise reduction filter;On|Off","U28;Lock mode;Tuning dial|All controls","PP;IF filter shape;Sharp|Loose"
            };
            foreach (string item in simple)
            {
                string[] s = item.Split(';');
                Action(settingsList, s[1], delegate
                {
                    int initial = -1;
                    // The current option is preselected from stored settings for the second model
                    // or in demo mode. Otherwise the first model's live setting is not read, and
                    // no option is preselected.
                    if (radio.Jst || !radio.Live) int.TryParse(radio.Setting(s[0], "0"), out initial);
                    Select(s[1], s[2], i => Set(s[0] + i), initial);
                });
            }
            if (radio.Jst)
            {
                NumberSetting("Keyer weighting", "U06", 25, 45, 35, "D2");
                NumberSetting("FM transmit tone (index)", "U19", 1, 38, 1, "D2");
                NumberSetting("FM receive tone (index)", "U24", 1, 38, 1, "D2");
                return;
            }
            NumberSetting("Scan interval (0.1 s units)", "U20", 3, 50, 3, "D2");
            NumberSetting("Sweep interval (0.01 s units)", "U21", 5, 50, 5, "D3");
            NumberSetting("Scan stop time (0.1 s units)", "U22", 0, 100, 0, "D3");
            NumberSetting("Noise reduction level", "U29", 0, 255, 128, "D3");
            NumberSetting("Beat canceller level", "U30", 0, 255, 128, "D3");
        }

        /// <summary>
        /// format sets the digit count of the sent value. For example, U20 with 3 and "D2" sends
        /// "U2003".
        /// </summary>
        void NumberSetting(string title, string command, int min, int max, int initial, string format)
        {
            Action(settingsList, title, delegate
            {
                // As with the choice settings, the first model's live value is not read. The
                // editor then starts from the given initial value.
                int value = radio.Jst || !radio.Live ? int.Parse(radio.Setting(command, initial.ToString())) : initial;
                Value(title, min, max, value, 1, n => Set(command + n.ToString(format)));
            });
        }
    }
}
