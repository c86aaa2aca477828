/*
 * Works the demo ConsoleWindow through its own controls and reads the results from the status bar,
 * the frequency display, FrontPanel.State and the tab contents. Each test opens its own window;
 * the model test lets the first window dispose itself and opens a second for the model it asks
 * for. Memory files are written to the temp folder and deleted or overwritten first, so an earlier
 * run does not change the result. The chart tests turn plot pixels into kHz through the X axis to
 * click sweep points.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace Nrd545
{
    /// <summary>
    /// The jobs of the window in demo mode, worked through its controls.
    /// </summary>
    public class WindowTests
    {
        [Fact]
        public void StartsInDemoModeWithSixTabs()
        {
            using (ConsoleWindow window = Ui.Open())
            {
                Assert.Equal("NRD-545 Control  |  Demo", window.Text);
                // Tests find tabs by these exact captions, in this order.
                Assert.Equal(new[] { "Front panel", "Tuning", "Memory", "Radio spectrum (COM)", "Settings", "Audio input (optional)" }, Ui.All(window).OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.Equal("Demo mode  |  Simulated receiver and signal meter", Ui.Status(window));
                Assert.Equal("1.008000 MHz   AM", Ui.Display(window));
            }
        }

        [Fact]
        public void ChoosingTheOtherModelReopensTheWindowForIt()
        {
            ConsoleWindow window = Ui.Open();
            ComboBox model = Ui.Field<ComboBox>(window, "Radio");
            // Committing the other model disposes the window and leaves the choice in NextModel,
            // and the caller then opens a window with Ui.Open(true) for index 1.
            model.SelectedIndex = 1;
            Ui.Raise(model, "SelectionChangeCommitted", EventArgs.Empty);
            Assert.True(window.IsDisposed);
            Assert.Equal(1, window.NextModel);
            using (ConsoleWindow jst = Ui.Open(window.NextModel == 1))
            {
                Assert.Equal("JST-245 Control  |  Demo", jst.Text);
                // The JST window shows 6 modes and a bank read of 200 channels, where the other
                // model reads 1000.
                Assert.Equal(6, Ui.Field<ComboBox>(jst, "Mode").Items.Count);
                Assert.Equal("Read all 200", Ui.Find<Button>(jst, "Read all 200").Text);
            }
        }

        [Fact]
        public void TunesToAFrequencyAndByStep()
        {
            using (ConsoleWindow window = Ui.Open())
            {
                Ui.Field<NumericUpDown>(window, "Frequency (Hz)").Value = 7050000;
                Ui.Press(window, "Tune");
                Assert.Equal("7.050000 MHz   AM", Ui.Display(window));
                // Each step is 9 kHz: 7.050 goes to 7.059, and two steps down give 7.041.
                Ui.Press(window, "+ step");
                Assert.Equal("7.059000 MHz   AM", Ui.Display(window));
                Ui.Press(window, "- step");
                Ui.Press(window, "- step");
                Assert.Equal("7.041000 MHz   AM", Ui.Display(window));
                // The frequency in Hz, 7041000, appears in the middle digits of the status string.
                Assert.Equal("0040007041000050", Ui.Front(window).State);
                // Below the lowest frequency nothing is sent and the error is shown.
                Ui.Field<NumericUpDown>(window, "Frequency (Hz)").Value = 100000;
                // 100 kHz itself is accepted, but a step down from it is refused.
                Ui.Press(window, "Tune");
                Ui.Press(window, "- step");
                Assert.StartsWith("Error: ", Ui.Status(window));
                Assert.Equal("0.100000 MHz   AM", Ui.Display(window));
            }
        }

        [Fact]
        public void AppliesModeFilterAndAttenuator()
        {
            using (ConsoleWindow window = Ui.Open())
            {
                TabPage tuning = Ui.Tab(window, "Tuning");
                // Index 5 is FM, as the display shows.
                Ui.Field<ComboBox>(tuning, "Mode").SelectedIndex = 5;
                Ui.Field<ComboBox>(tuning, "IF filter").SelectedIndex = 2;
                Ui.Find<CheckBox>(tuning, "Attenuator").Checked = true;
                Ui.Press(tuning, "Apply");
                // Apply sends mode, filter and attenuator together, and the first three status
                // digits change from 004 to 125.
                Assert.Equal("125", Ui.Front(window).State.Substring(0, 3));
                Assert.Equal("1.008000 MHz   FM", Ui.Display(window));
            }
        }

        [Fact]
        public void ReadsTheSimulatedMeter()
        {
            using (ConsoleWindow window = Ui.Open())
            {
                Label reading = Ui.Private<Label>(window, "meterReading");
                Ui.WaitFor(() => reading.Text != "");
                int level = Ui.Front(window).Level;
                Assert.InRange(level, 1, 255);
                // The label shows NrdMeterText next to the same raw level as the front panel, so
                // both come from one reading.
                Assert.Equal(Radio.NrdMeterText(level) + "  (raw " + level + ")", reading.Text);
            }
        }

        [Fact]
        public void MemoryChannelsAreReadStoredWrittenAndTuned()
        {
            using (ConsoleWindow window = Ui.Open())
            {
                TabPage memory = Ui.Tab(window, "Memory");
                ListView list = Ui.All(memory).OfType<ListView>().Single();
                // Read channel reads the channel in the Channel box, 0 at first, and lists it as
                // one row with the frequency grouped in thousands.
                Ui.Press(memory, "Read channel");
                Assert.Equal(new[] { "000", "1,008,000", "AM", "Wide", "Off" }, list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
                Ui.Field<NumericUpDown>(window, "Frequency (Hz)").Value = 7050000;
                Ui.Press(window, "Tune");
                // Typing the key, rather than setting Value, goes through the box's own keyboard
                // handling.
                Ui.Type(Ui.Field<NumericUpDown>(memory, "Channel"), '5');
                // The current 7.05 MHz is stored in channel 5 and read back, which gives
                // "verified"; the list now holds 000 and 005.
                Ui.Press(memory, "Store current settings");
                Assert.Equal("Channel 5 saved and verified.", Ui.Status(window));
                list.Items[0].Selected = true;
                // Writing the selected row puts its status back into channel 0.
                Ui.Press(memory, "Write selected channel");
                Assert.Equal("Channel 0 saved and verified.", Ui.Status(window));
                list.Items[0].Selected = true;
                // Tuning to a selection also switches to the Front panel tab.
                Ui.Press(memory, "Tune to selection");
                Assert.Equal("1.008000 MHz   AM", Ui.Display(window));
                Assert.True(Ui.Tab(window, "Front panel").Visible);
                list.Items[1].Selected = true;
                // A double-click tunes like Tune to selection; row 1 is channel 5 at 7.05 MHz.
                Ui.Raise(list, "DoubleClick", EventArgs.Empty);
                Assert.Equal("7.050000 MHz   AM", Ui.Display(window));
                // A bank read starts from an empty list, one channel a tick, and stops on request.
                Ui.Press(memory, "Read all 1000");
                // Seven channels have been read once the status shows 6, yet only 000 and 005 are
                // listed after the stop, so only channels holding data get a row.
                Ui.WaitFor(() => Ui.Status(window) == "Reading memory channel  6 / 999");
                Ui.Press(memory, "Stop reading");
                // Stopping puts the button caption back from Stop reading.
                Assert.Equal(new[] { "000", "005" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.Equal("Read all 1000", Ui.Find<Button>(memory, "Read all 1000").Text);
            }
        }

        [Fact]
        public void MemoryFilesAreSavedAndOpenedAndABadFileIsRejected()
        {
            string good = Path.Combine(Path.GetTempPath(), "memory-test.n545"), bad = Path.Combine(Path.GetTempPath(), "bad-test.n545");
            File.Delete(good);
            // The bad file has a good record, 001, and a channel 1000, beyond the three digits;
            // the whole file is refused, so 001 is never added.
            File.WriteAllLines(bad, new[] { "NRD545/1", "001,0040001008000050", "1000,0040001008000050" });
            using (ConsoleWindow window = Ui.Open())
            {
                TabPage memory = Ui.Tab(window, "Memory");
                ListView list = Ui.All(memory).OfType<ListView>().Single();
                Ui.Press(memory, "Read channel");
                Ui.AnswerFileDialog(good);
                Ui.Press(memory, "Save memory file");
                // The file is the header line, then one line for each channel: three-digit number,
                // comma, status string.
                Assert.Equal(new[] { "NRD545/1", "000,0040001008000050" }, File.ReadAllLines(good));
                Assert.Equal("1 channels saved.", Ui.Status(window));
                Ui.AnswerFileDialog(bad);
                Ui.Press(memory, "Open memory file");
                Assert.Equal("Error: Invalid channel record.", Ui.Status(window));
                // The list keeps its old contents after a rejected file.
                Assert.Equal(new[] { "000" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
            }
            // A new window shows that opening the file fills an empty list.
            using (ConsoleWindow window = Ui.Open())
            {
                TabPage memory = Ui.Tab(window, "Memory");
                Ui.AnswerFileDialog(good);
                Ui.Press(memory, "Open memory file");
                Assert.Equal("1 channels loaded into the list.", Ui.Status(window));
                Assert.Equal("1,008,000", Ui.All(memory).OfType<ListView>().Single().Items[0].SubItems[1].Text);
            }
        }

        /// <summary>
        /// Clicks the plot where the X axis shows the given kHz.
        /// </summary>
        static void ClickPlot(Chart plot, double khz, MouseButtons button, int clicks = 1)
        {
            // Every pixel column is tried, and the one whose X value lies nearest the kHz wins,
            // since the axis only converts from pixels to values.
            int x = Enumerable.Range(0, plot.Width).OrderBy(p => Math.Abs(plot.ChartAreas[0].AxisX.PixelPositionToValue(p) - khz)).First();
            // A value of 2 in clicks sends MouseDoubleClick, any other sends MouseClick; the click
            // is at half the plot's height.
            Ui.Mouse(plot, clicks == 2 ? "MouseDoubleClick" : "MouseClick", new System.Drawing.PointF(x, plot.Height / 2), button, clicks);
        }

        [Fact]
        public void SweepsPlotsRestoresAndPlacesMarkers()
        {
            using (ConsoleWindow window = Ui.Open())
            {
                TabPage spectrum = Ui.Tab(window, "Radio spectrum (COM)");
                Chart plot = Ui.All(spectrum).OfType<Chart>().Single();
                Ui.Field<NumericUpDown>(spectrum, "Start (Hz)").Value = 990000;
                Ui.Field<NumericUpDown>(spectrum, "Stop (Hz)").Value = 900000;
                Ui.Press(spectrum, "Start sweep");
                // A stop below the start is refused before any sweep begins.
                Assert.StartsWith("Error: Choose an ascending range", Ui.Status(window));
                Ui.Field<NumericUpDown>(spectrum, "Stop (Hz)").Value = 1026000;
                Ui.Press(spectrum, "Start sweep");
                Assert.Equal("Stop sweep", Ui.Find<Button>(spectrum, "Stop sweep").Text);
                Ui.WaitFor(() => Ui.Status(window) == "Sweep complete. Original frequency restored.");
                // From 990 to 1026 kHz in 9 kHz steps makes five points.
                Assert.Equal(new[] { 990.0, 999, 1008, 1017, 1026 }, plot.Series[0].Points.Select(p => p.XValue));
                Assert.Equal("1.008000 MHz   AM", Ui.Display(window));
                Assert.Equal("dB relative to S9 (estimated)", plot.ChartAreas[0].AxisY.Title);
                Label markers = Ui.Private<Label>(window, "markers");
                // Markers snap to the nearest sweep point: left at 1006 kHz sets A at 1008, right
                // at 1025 sets B at 1026, and the difference is 18000 Hz.
                ClickPlot(plot, 1006, MouseButtons.Left);
                Assert.Equal("A  1008000 Hz", markers.Text);
                ClickPlot(plot, 1025, MouseButtons.Right);
                Assert.Equal("A  1008000 Hz      B  1026000 Hz      Difference  18000 Hz", markers.Text);
                // Each marker is drawn as a strip line at its kHz.
                Assert.Equal(new[] { 1008.0, 1026 }, plot.ChartAreas[0].AxisX.StripLines.Select(s => s.IntervalOffset));
                // A double-click tunes to the nearest point, 990 kHz for 991.
                ClickPlot(plot, 991, MouseButtons.Left, 2);
                Assert.Equal("0.990000 MHz   AM", Ui.Display(window));
            }
        }

        [Fact]
        public void RfWaterfallRepeatsUntilStopped()
        {
            using (ConsoleWindow window = Ui.Open())
            {
                TabPage spectrum = Ui.Tab(window, "Radio spectrum (COM)");
                Ui.Field<NumericUpDown>(spectrum, "Start (Hz)").Value = 1000000;
                Ui.Field<NumericUpDown>(spectrum, "Stop (Hz)").Value = 1009000;
                Ui.Find<CheckBox>(spectrum, "RF waterfall (repeat sweep)").Checked = true;
                Ui.Press(spectrum, "Start sweep");
                Ui.WaitFor(() => Ui.Status(window).StartsWith("RF waterfall: 2 sweeps."));
                PictureBox image = Ui.All(spectrum).OfType<PictureBox>().Single();
                Assert.True(image.Visible);
                // The image is 2 wide, one column for each sweep point (1000 and 1009 kHz), and
                // 100 high.
                Assert.Equal(new System.Drawing.Size(2, 100), image.Image.Size);
                Ui.Press(spectrum, "Stop sweep");
                // Stopping also puts back the frequency held before the sweep.
                Assert.Equal("Sweep stopped.", Ui.Status(window));
                Assert.Equal("1.008000 MHz   AM", Ui.Display(window));
            }
        }

        [Fact]
        public void UserSettingsAreSentAndEdited()
        {
            using (ConsoleWindow window = Ui.Open())
            {
                TabPage setup = Ui.Tab(window, "Settings");
                // Index 4 sends U101, which the demo echoes in the status.
                Ui.Field<ComboBox>(setup, "User setting").SelectedIndex = 4;
                Ui.Press(setup, "Apply");
                Assert.Equal("Demo mode - U101", Ui.Status(window));
                // The setting's editor opens at the value sent.
                Ui.Press(setup, "Key beep");
                ComboBox values = Ui.All(Ui.Editor(window)).OfType<ComboBox>().Single();
                Assert.Equal("On", values.Text);
                values.SelectedIndex = 0;
                Ui.Find<Button>(Ui.Editor(window), "Apply").PerformClick();
                // The status is read only after Pump, once the click's update has run; the Apply
                // button in the editor formats it differently from the tab's Apply.
                Ui.Pump();
                Assert.Equal("NRD-545  ·  Demo  U100", Ui.Status(window));
                // A title wider than the value box leaves the whole Apply button in the popup.
                Ui.Press(setup, "Sweep interval (0.01 s units)");
                Control panel = Ui.Editor(window);
                Assert.True(panel.ClientRectangle.Contains(Ui.Find<Button>(panel, "Apply").Bounds));
                // Every panel key has its button in the list too.
                Ui.Press(setup, "NB");
                // The NB entry in the list acts like the panel key and lights lamp 1.
                Assert.Equal("NB  ·  NB 1", Ui.Status(window));
                Assert.Equal(1, Ui.Front(window).NoiseBlankerLamp);
            }
        }
    }
}
