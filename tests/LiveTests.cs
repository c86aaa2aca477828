using System.Windows.Forms;
using Xunit;

namespace Nrd545
{
    /// <summary>
    /// A live link to the stand-in radio on a pseudo-terminal, for both models.
    /// </summary>
    public class LiveTests
    {
        [Fact]
        public void NrdStandInAnswersTheRadio()
        {
            using (StandInPort port = new StandInPort("/dev/ttyUSB90", false))
            using (Radio radio = new Radio())
            {
                radio.Connect(port.Name);
                Assert.Equal("0040001008000050", radio.State());
                radio.Tune("1250007050000050");
                Assert.Equal("1250007050000050", radio.State());
                Assert.InRange(radio.Meter(), 100, 255);
                // ReadChannel gives null for channel 7 until K007 stores a status in it.
                Assert.Null(radio.ReadChannel(7));
                // K, the channel in three digits, then the 16-digit status stores that status in
                // the channel.
                radio.Send("K007" + radio.State());
                Assert.Equal("1250007050000050", radio.ReadChannel(7));
                radio.Send("JJ120");
                // Setting returns what follows the command name in the reply, here the 120 just
                // sent.
                Assert.Equal("120", radio.Setting("JJ", ""));
                radio.Send("W180");
                // The bandwidth comes back as three digits, 180, and NrdBandwidthHz turns it into
                // 1800 Hz once the W prefix is put back.
                Assert.Equal(1800, Radio.NrdBandwidthHz("W" + radio.Setting("W", "")));
                // R0 answers with a clock time.
                Assert.Matches(@"^\d\d:\d\d:\d\d$", radio.Setting("R0", ""));
                // Disposing inside the block checks that Live turns false and that I0 and H0 reach
                // the port; the using block then disposes the radio a second time, so that call
                // must do no harm.
                radio.Dispose();
                Assert.False(radio.Live);
                Ui.WaitFor(() => port.Log.Contains("\nI0 ") && port.Log.Contains("\nH0 "));
            }
        }

        [Fact]
        public void JstStandInAnswersTheRadio()
        {
            using (StandInPort port = new StandInPort("/dev/ttyUSB91", true))
            using (Radio radio = new Radio(true))
            {
                radio.Connect(port.Name);
                Assert.Equal("1130007050000000", radio.State());
                radio.Tune("2120014250000002");
                Assert.Equal("2120014250000002", radio.State());
                // Selecting VFO B brings back that VFO's own 14.2 MHz state in place of the one
                // just tuned.
                radio.SelectVfo('B');
                Assert.Equal("1120014200000001", radio.State());
                // The JST meter is expected between 0 and 40, not the 100 to 255 of the other
                // model.
                Assert.InRange(radio.Meter(), 0, 40);
                radio.Send("K012" + radio.State());
                Assert.Equal("1120014200000001", radio.ReadChannel(12));
                // U06 holds 35 at the start, and U071 writes 1 to U07.
                Assert.Equal("35", radio.Setting("U06", ""));
                radio.Send("U071");
                Assert.Equal("1", radio.Setting("U07", ""));
            }
        }

        [Fact]
        public void WindowConnectsReadsTheMeterAndDisconnects()
        {
            using (StandInPort port = new StandInPort("/dev/ttyUSB92", false))
            using (ConsoleWindow window = Ui.Open())
            {
                // Refresh must run first, or the pseudo-terminal is not in the list to select.
                Ui.Press(window, "Refresh");
                Ui.Field<ComboBox>(window, "COM port").SelectedItem = port.Name;
                Ui.Press(window, "Connect");
                // This model connects at 4800 baud, and the title then shows the port in place of
                // Demo.
                Assert.Equal("Connected via /dev/ttyUSB92  |  4800 baud", Ui.Status(window));
                Assert.Equal("NRD-545 Control  |  /dev/ttyUSB92", window.Text);
                Assert.True(Ui.Front(window).Remote);
                Label reading = Ui.Private<Label>(window, "meterReading");
                // Blanking the reading makes the wait prove a new meter poll, and the log shows it
                // as an M command and its reply.
                reading.Text = "";
                Ui.WaitFor(() => reading.Text != "");
                Assert.Contains("M  ->  M", port.Log);
                Ui.Press(window, "Disconnect");
                Assert.Equal("Demo mode  |  Simulated receiver and signal meter", Ui.Status(window));
                // I0 and H0 are sent after the window is already back in demo mode, so the log is
                // polled.
                Ui.WaitFor(() => port.Log.Contains("\nI0 ") && port.Log.Contains("\nH0 "));
            }
        }

        [Fact]
        public void ConnectNeedsAPortThatAnswers()
        {
            using (StandInPort port = new StandInPort("/dev/ttyUSB93", false, true))
            using (ConsoleWindow window = Ui.Open())
            {
                ComboBox ports = Ui.Field<ComboBox>(window, "COM port");
                // With no port selected, Connect only asks for one.
                ports.SelectedIndex = -1;
                Ui.Press(window, "Connect");
                Assert.Equal("Select a COM port. After plugging in the adapter, click Refresh.", Ui.Status(window));
                Ui.Press(window, "Refresh");
                ports.SelectedItem = port.Name;
                Ui.Press(window, "Connect");
                // The third StandInPort argument makes a port that opens but gives no complete H
                // reply, so connecting fails and the window stays in demo.
                Assert.StartsWith("Error: NRD-545 on /dev/ttyUSB93: no complete H reply", Ui.Status(window));
                Assert.Equal("NRD-545 Control  |  Demo", window.Text);
            }
        }
    }
}
