using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Nrd545
{
    /// <summary>
    /// Works the window as a user does: finds controls by their text, selects their tab and
    /// clicks them, and pumps messages so that the timers run.
    /// </summary>
    static class Ui
    {
        public static ConsoleWindow Open(bool jst = false)
        {
            ConsoleWindow window = new ConsoleWindow(jst);
            window.Show();
            Pump();
            return window;
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control grandchild in All(child)) yield return grandchild;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            return All(root).OfType<T>().First(c => c.Text == text);
        }

        public static TabPage Tab(Control root, string text) { return Find<TabPage>(root, text); }

        /// <summary>
        /// The control that follows a label in its row.
        /// </summary>
        public static T Field<T>(Control root, string label) where T : Control
        {
            Label title = Find<Label>(root, label);
            return (T)title.Parent.Controls[title.Parent.Controls.GetChildIndex(title) + 1];
        }

        public static void Press(Control root, string text)
        {
            Button button = Find<Button>(root, text);
            for (Control c = button; c != null; c = c.Parent)
                if (c is TabPage page) ((TabControl)page.Parent).SelectedTab = page;
            Pump();
            button.PerformClick();
            Pump();
        }

        /// <summary>
        /// Types one key over all the text of a number box: the key goes down, then the text is
        /// the key's.
        /// </summary>
        public static void Type(NumericUpDown box, char key)
        {
            Raise(box, "KeyDown", new KeyEventArgs((Keys)key));
            All(box).OfType<TextBox>().Single().Text = key.ToString();
        }

        public static T Private<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static string Status(ConsoleWindow window) { return Private<Label>(window, "status").Text; }

        public static string Display(ConsoleWindow window) { return Private<Label>(window, "display").Text; }

        public static FrontPanel Front(ConsoleWindow window) { return All(window).OfType<FrontPanel>().Single(); }

        /// <summary>
        /// The controls of the popup editor that a key or setting opened.
        /// </summary>
        public static Control Editor(ConsoleWindow window)
        {
            ToolStripDropDown editor = Private<ToolStripDropDown>(window, "editor");
            Assert.True(editor.Visible, "no editor open");
            return ((ToolStripControlHost)editor.Items[0]).Control;
        }

        public static void Raise(Control control, string method, EventArgs args)
        {
            control.GetType().GetMethod("On" + method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { args.GetType() }, null).Invoke(control, new object[] { args });
            Pump();
        }

        public static void Mouse(Control control, string what, PointF at, MouseButtons button = MouseButtons.Left, int clicks = 1)
        {
            Raise(control, what, new MouseEventArgs(button, clicks, (int)Math.Round(at.X), (int)Math.Round(at.Y), 0));
        }

        /// <summary>
        /// A point of a key in the panel's client coordinates: its centre, or at the given angle
        /// and fraction of its radius.
        /// </summary>
        public static PointF On(FrontPanel front, string name, double degrees = 0, double radius = 0)
        {
            Rectangle box = front.KeysOnPanel.First(k => k.Name == name).Box;
            double angle = degrees * Math.PI / 180, r = radius * box.Width / 2;
            PointF[] point = { new PointF((float)(box.Left + box.Width / 2.0 + r * Math.Cos(angle)), (float)(box.Top + box.Height / 2.0 + r * Math.Sin(angle))) };
            using (Matrix matrix = front.Fit()) matrix.TransformPoints(point);
            return point[0];
        }

        /// <summary>
        /// Holds the left button on a knob at the given angle, near its rim.
        /// </summary>
        public static void Hold(FrontPanel front, string name, double degrees, int milliseconds)
        {
            Mouse(front, "MouseDown", On(front, name, degrees, 0.8));
            Pump(milliseconds);
            Mouse(front, "MouseUp", On(front, name, degrees, 0.8));
        }

        public static void Click(FrontPanel front, string name)
        {
            Mouse(front, "MouseDown", On(front, name));
            Mouse(front, "MouseUp", On(front, name));
        }

        public static void Pump(int milliseconds = 0)
        {
            Stopwatch timer = Stopwatch.StartNew();
            do { Application.DoEvents(); Thread.Sleep(5); } while (timer.ElapsedMilliseconds < milliseconds);
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch timer = Stopwatch.StartNew();
            while (!condition() && timer.ElapsedMilliseconds < milliseconds) Pump();
            Assert.True(condition(), "timed out");
        }

        /// <summary>
        /// Fills in the next file dialog with a path and accepts it.
        /// </summary>
        public static void AnswerFileDialog(string path)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is ConsoleWindow) && f.Visible);
                if (dialog == null) return;
                timer.Dispose();
                All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open" || b.Text.Replace("&", "") == "Save").PerformClick();
            };
            timer.Start();
        }
    }

    /// <summary>
    /// The stand-in radio on a pseudo-terminal under a serial port name, through socat. Its log
    /// holds every command it received.
    /// </summary>
    sealed class StandInPort : IDisposable
    {
        public readonly string Name;
        readonly Process socat;
        readonly StringBuilder log = new StringBuilder();

        public StandInPort(string name, bool jst, bool silent = false)
        {
            Name = name;
            string exe = Path.Combine(Path.GetDirectoryName(typeof(StandInPort).Assembly.Location), "RadioStandIn.exe");
            string program = silent ? "sleep 60" : "mono " + exe + (jst ? " jst" : " nrd");
            socat = Process.Start(new ProcessStartInfo("socat", "PTY,link=" + name + ",raw,echo=0 EXEC:\"" + program + "\"") { UseShellExecute = false, RedirectStandardError = true });
            socat.ErrorDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
            socat.BeginErrorReadLine();
            Stopwatch timer = Stopwatch.StartNew();
            while (!File.Exists(name) && timer.ElapsedMilliseconds < 5000) Thread.Sleep(20);
        }

        public string Log { get { lock (log) return log.ToString(); } }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            File.Delete(Name);
        }
    }
}
