/*
 * Drives the FrontPanel of a demo ConsoleWindow with synthetic clicks, holds and drags made by the
 * Ui helpers, and checks the status text, the display and the panel's public properties. Positions
 * come from key names through Ui.On, or from raw panel coordinates that front.Fit turns into
 * control pixels. Volume reads the AF gain back from the status text, so it only works after a
 * status that names AF GAIN. Each test opens and disposes its own window.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Nrd545
{
    /// <summary>
    /// The drawn front panel worked by mouse on the demo radio.
    /// </summary>
    public class FrontPanelTests
    {
        /// <summary>
        /// When the status does not match, Groups[1].Value is empty and int.Parse throws, so the
        /// test fails here.
        /// </summary>
        static int Volume(ConsoleWindow window) { return int.Parse(Regex.Match(Ui.Status(window), @"AF GAIN  ·  (\d+) / 255").Groups[1].Value); }

        [Fact]
        public void KeysEnterFrequenciesAndWorkTheRadio()
        {
            using (ConsoleWindow window = Ui.Open())
            {
                FrontPanel front = Ui.Front(window);
                // The second dot changes nothing, so the entry reads 7.050.
                foreach (string key in new[] { "7", ".", "0", "5", "0", "." }) Ui.Click(front, key);
                Assert.Equal("7.050", front.Entry);
                Ui.Click(front, "MHz");
                Assert.Equal("7.050000 MHz   AM", Ui.Display(window));
                // CLR empties a partly typed entry without tuning.
                Ui.Click(front, "1");
                Ui.Click(front, "CLR");
                Assert.Equal("", front.Entry);
                Ui.Click(front, "FM/WFM");
                // ▶ steps up by 9 kHz, from 7.050 to 7.059 MHz, in the FM mode just chosen.
                Ui.Click(front, "▶");
                Assert.Equal("7.059000 MHz   FM", Ui.Display(window));
                // Two NB presses give lamp 2 where one press of NR/BC or LOCK gives 1, so NB steps
                // through more than on and off.
                Ui.Click(front, "NB");
                Ui.Click(front, "NB");
                Ui.Click(front, "NR/BC");
                Ui.Click(front, "LOCK");
                Assert.Equal(new[] { 2, 1, 1 }, new[] { front.NoiseBlankerLamp, front.NoiseReductionLamp, front.LockLamp });
                // In the demo, CH only reports the key it would send: C and the channel in three
                // digits, C005 for channel 5.
                Ui.Click(front, "CH");
                Ui.All(Ui.Editor(window)).OfType<NumericUpDown>().Single().Value = 5;
                Ui.Find<Button>(Ui.Editor(window), "Apply").PerformClick();
                Assert.Equal("Demo · radio key C005 (scan runs on the radio).", Ui.Status(window));
                // With outlines on, hovering a key puts its name and help text in the second
                // control of the checkbox's parent.
                CheckBox outlines = Ui.Find<CheckBox>(window, "Show control outlines");
                outlines.Checked = true;
                Assert.True(front.ShowKeys);
                Ui.Mouse(front, "MouseMove", Ui.On(front, "NB"));
                Assert.Equal("NB   ·   Suppress impulse noise.", outlines.Parent.Controls[1].Text);
                // FUNC switches the window to the Settings tab.
                Ui.Click(front, "FUNC");
                Assert.True(Ui.Tab(window, "Settings").Visible);
            }
        }

        [Fact]
        public void JstKeysSwitchVfoAndAntenna()
        {
            // Ui.Open(true) opens the JST model, whose demo holds 14.2 MHz USB on VFO B.
            using (ConsoleWindow window = Ui.Open(true))
            {
                FrontPanel front = Ui.Front(window);
                Ui.Click(front, "VFO B");
                Assert.Equal('B', front.Vfo);
                Assert.Equal("14.200000 MHz   USB", Ui.Display(window));
                Ui.Click(front, "ANT 3");
                // ANT 3 puts 3 in the first digit of the status string.
                Assert.Equal("3120014200000001", front.State);
                Ui.Click(front, "VFO A");
                // Back on VFO A the first digit is 1 again and the last is 0, where VFO B's string
                // ended in 1.
                Assert.Equal("1130007050000000", front.State);
            }
        }

        [Fact]
        public void KnobsTurnWhileHeldAndOpenTheirEditorOnAClick()
        {
            using (ConsoleWindow window = Ui.Open())
            {
                FrontPanel front = Ui.Front(window);
                // AF GAIN starts at 80, its pointer near 220°. Held at 300°, clockwise of the
                // pointer, it rises until the pointer reaches the mouse.
                Ui.Hold(front, "AF GAIN", 300, 700);
                // A range rather than one value allows the pointer to stop a little either side of
                // 300°.
                Assert.InRange(Volume(window), 148, 160);
                // A press that turned the knob must not open its editor on release.
                Assert.False(Ui.Private<ToolStripDropDown>(window, "editor").Visible);
                // The main dial tunes a step for every 10° dragged round its rim.
                Ui.Mouse(front, "MouseDown", Ui.On(front, "MAIN TUNING", 0, 0.8));
                // The drag goes from 0° to 35° at 0.8 of the radius, three whole 10° steps; the
                // display moves from 1.008 to 1.035 MHz, so each step is 9 kHz.
                Ui.Mouse(front, "MouseMove", Ui.On(front, "MAIN TUNING", 35, 0.8));
                Ui.Mouse(front, "MouseUp", Ui.On(front, "MAIN TUNING", 35, 0.8));
                Assert.Equal("1.035000 MHz   AM", Ui.Display(window));
                // A click without a turn opens the knob's editor, titled with its name.
                Ui.Click(front, "NB LEVEL");
                Assert.Equal("NB LEVEL", Ui.All(Ui.Editor(window)).OfType<Label>().First().Text);
                // In AM, a click on BWC reports the bandwidth, 2400 Hz, both in the status and in
                // BandwidthHz.
                Ui.Click(front, "BWC");
                Assert.Equal("BWC  2400 Hz", Ui.Status(window));
                Assert.Equal(2400, front.BandwidthHz);
                // Held clockwise, BWC widens, and the release after the turn is no click.
                Ui.Private<ToolStripDropDown>(window, "editor").Close();
                // The editor is closed first, so the later Visible check shows that the hold did
                // not open it again.
                Ui.Hold(front, "AGC T / BWC", 330, 300);
                Assert.Equal("BWC  " + front.BandwidthHz + " Hz", Ui.Status(window));
                Assert.True(front.BandwidthHz > 2400);
                Assert.False(Ui.Private<ToolStripDropDown>(window, "editor").Visible);
                // In FM the BWC key changes nothing and names the modes where it works.
                Ui.Click(front, "FM/WFM");
                Ui.Click(front, "BWC");
                Assert.Equal("BWC is fixed in FM. Select AM, USB, LSB, CW or RTTY to adjust it.", Ui.Status(window));
            }
        }

        [Fact]
        public void RangedKnobsStopAtTheGapAndACancelledHoldIsNoClick()
        {
            using (ConsoleWindow window = Ui.Open())
            {
                FrontPanel front = Ui.Front(window);
                // Either half of the gap at the bottom holds the pointer at its own end.
                Ui.Hold(front, "AF GAIN", 100, 1000);
                // At 100° the knob runs down and stops at 0; at 80° it runs up and stops at 255,
                // which needs the longer hold to cover the whole range.
                Assert.Equal(0, Volume(window));
                Ui.Hold(front, "AF GAIN", 80, 2500);
                Assert.Equal(255, Volume(window));
                Ui.Mouse(front, "MouseDown", Ui.On(front, "AF GAIN", 200, 0.8));
                // CancelTurn between press and release ends the turn, so the release 300 ms later
                // at 200° neither moves the gain from 255 nor counts as a click that opens the
                // editor.
                front.CancelTurn();
                Ui.Pump(300);
                Ui.Mouse(front, "MouseUp", Ui.On(front, "AF GAIN", 200, 0.8));
                Assert.Equal(255, Volume(window));
                Assert.False(Ui.Private<ToolStripDropDown>(window, "editor").Visible);
            }
        }

        [Fact]
        public void AClickHitsTheKeyOnTopAndNothingBesideTheKeys()
        {
            using (ConsoleWindow window = Ui.Open())
            {
                FrontPanel front = Ui.Front(window);
                // FREQ overlaps the main dial's box and is drawn over it.
                PointF[] points = { new PointF(370.5f, 180.5f), new PointF(20.5f, 20.5f) };
                // The points are in panel coordinates; Fit gives the matrix to control pixels, and
                // TransformPoints rewrites the array in place.
                using (Matrix matrix = front.Fit()) matrix.TransformPoints(points);
                Ui.Mouse(front, "MouseDown", points[1]);
                Ui.Mouse(front, "MouseUp", points[1]);
                // A click away from every key leaves the demo status unchanged.
                Assert.Equal("Demo mode  |  Simulated receiver and signal meter", Ui.Status(window));
                Ui.Mouse(front, "MouseDown", points[0]);
                Ui.Mouse(front, "MouseUp", points[0]);
                // Where the keys overlap, FREQ wins, and the demo reports its key as MM21.
                Assert.Equal("Demo · radio key MM21 (scan runs on the radio).", Ui.Status(window));
            }
        }
    }
}
