/*
 * Writes WAV files to the temp folder and lists them in the WAVEIN_FILES environment variable,
 * then drives the audio tab and checks its labels as listening starts and stops. The window reads
 * the variable when Ui.Open creates it, so each test sets it first and clears it afterwards, and a
 * window opened after clearing finds no inputs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Nrd545
{
    /// <summary>
    /// The audio waterfall on inputs that the winmm stand-in reads from WAV files.
    /// </summary>
    public class AudioTests
    {
        /// <summary>
        /// One second of a full-scale sine, 48 kHz 16-bit mono; 0 Hz gives silence.
        /// </summary>
        static string Tone(string name, double hz)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                // This is the standard 44-byte PCM header: the RIFF size is 36 plus the data size,
                // and 48000 samples of 2 bytes make 96000 data bytes.
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + 96000); writer.Write("WAVEfmt ".ToCharArray());
                // The fmt chunk is 16 bytes: format 1 (PCM), one channel, 48000 samples a second,
                // 96000 bytes a second (48000 × 2), 2 bytes a block and 16 bits a sample.
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(48000); writer.Write(96000); writer.Write((short)2); writer.Write((short)16);
                writer.Write("data".ToCharArray()); writer.Write(96000);
                // An amplitude of 30000 stays inside the short range; with hz 0 every sample is 0.
                for (int i = 0; i < 48000; i++) writer.Write((short)(30000 * Math.Sin(2 * Math.PI * hz * i / 48000)));
            }
            return path;
        }

        static TabPage Page(ConsoleWindow window) { return Ui.Tab(window, "Audio input (optional)"); }

        [Fact]
        public void ShowsThePeakOfTheChosenInput()
        {
            // Inputs are joined with a colon, and the combo box lists them by file name alone, in
            // the order given.
            Environment.SetEnvironmentVariable("WAVEIN_FILES", Tone("tone1000.wav", 1000) + ":" + Tone("silence.wav", 0));
            using (ConsoleWindow window = Ui.Open())
            {
                TabPage page = Page(window);
                ComboBox inputs = Ui.Field<ComboBox>(page, "Audio input");
                Assert.Equal(new[] { "tone1000.wav", "silence.wav" }, inputs.Items.Cast<object>().Select(i => i.ToString()));
                Ui.Press(page, "Start");
                Label level = Ui.Find<Label>(page, "Listening");
                // A 1000 Hz tone is expected to read exactly 1008 Hz, so the test pins the
                // frequency the peak is reported at.
                Ui.WaitFor(() => level.Text == "Peak: 1008 Hz");
                Ui.Press(page, "Stop");
                Assert.Equal("Stopped", level.Text);
                // Refresh inputs must keep the chosen index when it finds the same inputs again.
                inputs.SelectedIndex = 1;
                Ui.Press(page, "Refresh inputs");
                Assert.Equal(1, inputs.SelectedIndex);
                Ui.Press(page, "Start");
                // The silent file gives no peak, only the low-level message.
                Ui.WaitFor(() => level.Text == "Low input level");
                Ui.Press(page, "Stop");
            }
            Environment.SetEnvironmentVariable("WAVEIN_FILES", null);
        }

        [Fact]
        public void AnInputThatCannotBeReadShowsItsError()
        {
            Environment.SetEnvironmentVariable("WAVEIN_FILES", "/nonexistent/missing.wav");
            using (ConsoleWindow window = Ui.Open())
            {
                Ui.Press(Page(window), "Start");
                // A file that cannot be read shows its error after the tab's own name and leaves
                // Start in place.
                Assert.NotNull(Ui.Find<Label>(Page(window), "Audio input: The input file cannot be read."));
                Assert.NotNull(Ui.Find<Button>(Page(window), "Start"));
            }
            Environment.SetEnvironmentVariable("WAVEIN_FILES", null);
            using (ConsoleWindow window = Ui.Open())
            {
                // With the variable cleared there are no inputs, and Start is disabled.
                Assert.NotNull(Ui.Find<Label>(Page(window), "No audio input found."));
                Assert.False(Ui.Find<Button>(Page(window), "Start").Enabled);
            }
        }
    }
}
