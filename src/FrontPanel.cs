using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Nrd545
{
    /// <summary>
    /// One key or knob on the drawn panel. A key with Rotate is a knob, and its Angle is in
    /// degrees clockwise from 3 o'clock on the screen.
    /// </summary>
    public class PanelKey
    {
        public Rectangle Box;
        public string Name, Help;
        public Action Press;
        public Action<int> Rotate;
        public Action SyncPointer;
        public bool FollowPointer, Turned;
        public double DegreesPerStep, Angle;
    }

    /// <summary>
    /// Draws the radio's front panel from its keys and a readout of the radio, scaled to fit, and
    /// lets the mouse work it. A click presses a key. Holding a knob turns it until release.
    /// </summary>
    public class FrontPanel : Control
    {
        public readonly List<PanelKey> KeysOnPanel = new List<PanelKey>();
        public bool ShowKeys, Remote;
        public Action<string> Hint;
        public Action<int> Turn;
        /// <summary>
        /// The 16-character state string from Sync, empty until the first one.
        /// </summary>
        public string State = "", Entry = "";
        public char Vfo = 'A';
        public int Level, NoiseReductionLamp, LockLamp, NotchLamp, NoiseBlankerLamp;
        public int? PassbandHz, BandwidthHz;
        readonly bool jst;
        readonly Rectangle readout;
        readonly Timer hold = new Timer { Interval = 50 };
        PanelKey held, hovered;
        Point mouse;
        /// <summary>
        /// The last mouse angle on the main dial, from which the next drag is measured.
        /// </summary>
        double dragAngle;

        public FrontPanel(bool jst)
        {
            this.jst = jst;
            // The readout takes the space the keys leave free above the tuning controls.
            readout = jst ? new Rectangle(290, 20, 500, 160) : new Rectangle(200, 10, 420, 90);
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.FromArgb(40, 42, 46);
            ForeColor = Color.Gainsboro;
            hold.Tick += delegate { if (held != null) Follow(held, ToPanel(mouse)); };
        }

        /// <summary>
        /// Only RTTY, CW, USB, LSB and AM have an adjustable bandwidth.
        /// </summary>
        public bool FixedBandwidth { get { return State.Length == 16 && State[2] > '4'; } }

        /// <summary>
        /// Every key and the readout fit the control with a margin, scaled evenly and centred.
        /// </summary>
        internal Matrix Fit()
        {
            Rectangle all = readout;
            foreach (PanelKey key in KeysOnPanel) all = Rectangle.Union(all, key.Box);
            all.Inflate(12, 12);
            float scale = Math.Min(Math.Max(1, Width) / (float)all.Width, Math.Max(1, Height) / (float)all.Height);
            Matrix matrix = new Matrix();
            matrix.Translate((Width - all.Width * scale) / 2 - all.Left * scale, (Height - all.Height * scale) / 2 - all.Top * scale);
            matrix.Scale(scale, scale);
            return matrix;
        }

        PointF ToPanel(Point location)
        {
            PointF[] point = { location };
            using (Matrix matrix = Fit())
            {
                matrix.Invert();
                matrix.TransformPoints(point);
            }
            return point[0];
        }

        /// <summary>
        /// The key drawn last is on top, so the search runs backwards.
        /// </summary>
        PanelKey KeyAt(Point location)
        {
            PointF point = ToPanel(location);
            for (int i = KeysOnPanel.Count - 1; i >= 0; i--)
                if (KeysOnPanel[i].Box.Contains((int)Math.Floor(point.X), (int)Math.Floor(point.Y))) return KeysOnPanel[i];
            return null;
        }

        static PointF Centre(Rectangle box) { return new PointF(box.Left + box.Width / 2f, box.Top + box.Height / 2f); }

        /// <summary>
        /// Degrees clockwise from 3 o'clock, 0 to 360.
        /// </summary>
        static double AngleAt(PanelKey key, PointF point)
        {
            PointF centre = Centre(key.Box);
            double angle = Math.Atan2(point.Y - centre.Y, point.X - centre.X) * 180 / Math.PI;
            return angle < 0 ? angle + 360 : angle;
        }

        /// <summary>
        /// The inner third of a knob's radius is for clicks and never turns it.
        /// </summary>
        static bool OnCenter(PanelKey key, PointF point)
        {
            PointF centre = Centre(key.Box);
            double dx = point.X - centre.X, dy = point.Y - centre.Y;
            return Math.Sqrt(dx * dx + dy * dy) < Math.Min(key.Box.Width, key.Box.Height) / 6.0;
        }

        /// <summary>
        /// A ranged knob steps its pointer toward the mouse, at most 15° a call, within its sweep
        /// of 135° to 405°, so it never crosses the gap at the bottom. The main dial turns a step
        /// for every DegreesPerStep that the mouse travels round it.
        /// </summary>
        void Follow(PanelKey key, PointF point)
        {
            double angle = AngleAt(key, point), turn;
            if (OnCenter(key, point)) { dragAngle = angle; return; }
            if (key.FollowPointer)
            {
                // Below 90° is the right half of the gap and the start of the last quarter, so it
                // moves up a full turn; the gap then clamps to its nearer end.
                if (angle < 90) angle += 360;
                turn = Math.Max(-15, Math.Min(15, Math.Max(135, Math.Min(405, angle)) - key.Angle));
            }
            else
            {
                turn = angle - dragAngle;
                turn -= 360 * Math.Round(turn / 360);
            }
            // A ranged knob settles within half a step of the mouse, so it reaches its stops.
            int steps = (int)(key.FollowPointer ? Math.Round(turn / key.DegreesPerStep) : turn / key.DegreesPerStep);
            if (steps == 0) return;
            if (!key.FollowPointer) dragAngle += steps * key.DegreesPerStep;
            // Not every Rotate marks the turn itself (BWC), and a turned knob is not clicked.
            key.Turned = true;
            key.Rotate(steps);
        }

        public void CancelTurn()
        {
            hold.Stop();
            held = null;
            Capture = false;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            CancelTurn();
            held = KeyAt(e.Location);
            mouse = e.Location;
            if (held == null) return;
            held.Turned = false;
            if (held.Rotate == null) return;
            // The pointer shows the radio's value before the turn starts. An error there
            // cancels the turn.
            if (held.SyncPointer != null) held.SyncPointer();
            if (held == null) return;
            dragAngle = AngleAt(held, ToPanel(e.Location));
            Capture = true;
            hold.Start();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            mouse = e.Location;
            if (held != null && held.Rotate != null) { Follow(held, ToPanel(e.Location)); return; }
            PanelKey key = KeyAt(e.Location);
            if (key != null && key != hovered && Hint != null) Hint(key.Name + "   ·   " + key.Help);
            hovered = key;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            PanelKey key = held;
            CancelTurn();
            // A release after a turn is not a click.
            if (key != null && !key.Turned && key == KeyAt(e.Location)) key.Press();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Pointers show the radio's values whenever the panel is shown.
            if (Visible)
                foreach (PanelKey key in KeysOnPanel)
                    if (key.SyncPointer != null) key.SyncPointer();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) hold.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Matrix matrix = Fit()) graphics.Transform = matrix;
            DrawReadout(graphics);
            using (Font font = new Font(Font.FontFamily, 6f))
            using (Pen outline = new Pen(Color.Yellow) { DashStyle = DashStyle.Dash })
            using (StringFormat middle = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                foreach (PanelKey key in KeysOnPanel)
                {
                    Rectangle box = key.Box;
                    SizeF size = graphics.MeasureString(key.Name, font);
                    if (key.Rotate != null)
                    {
                        graphics.FillEllipse(Brushes.DimGray, box);
                        graphics.DrawEllipse(Pens.Silver, box);
                        PointF centre = Centre(box);
                        float r = Math.Min(box.Width, box.Height) * 0.42f;
                        double angle = key.Angle * Math.PI / 180;
                        graphics.DrawLine(Pens.White, centre.X, centre.Y, centre.X + r * (float)Math.Cos(angle), centre.Y + r * (float)Math.Sin(angle));
                    }
                    else graphics.FillRectangle(Brushes.Gray, box);
                    // A name that does not fit its key, and every knob's name, goes under it.
                    if (key.Rotate == null && size.Width <= box.Width + 2) graphics.DrawString(key.Name, font, Brushes.White, box, middle);
                    else graphics.DrawString(key.Name, font, Brushes.Gainsboro, box.Left + box.Width / 2f - size.Width / 2, box.Bottom);
                    if (ShowKeys) graphics.DrawRectangle(outline, box);
                }
        }

        void DrawReadout(Graphics graphics)
        {
            using (Brush back = new SolidBrush(Color.FromArgb(22, 44, 52)))
                graphics.FillRectangle(back, readout);
            string lamps = (Remote ? "REMOTE  " : "") + new[] { "", "NR  ", "BC  " }[NoiseReductionLamp] + (LockLamp != 0 ? "LOCK  " : "") + new[] { "", "NOTCH  ", "TRACK  " }[NotchLamp] + new[] { "", "NB 1", "NB 2" }[NoiseBlankerLamp];
            string frequency = State.Length == 16 ? (long.Parse(State.Substring(3, 10)) / 1000000m).ToString("0.000000") + " MHz" : "";
            string mode = State.Length == 16 ? Radio.Modes[State[2] - '0'] + "   " + Radio.Widths[State[1] - '0'] + (jst ? "   VFO " + Vfo : "") : "";
            string shift = (PassbandHz.HasValue ? "PBS " + PassbandHz + " Hz   " : "") + (BandwidthHz.HasValue ? "BW " + BandwidthHz + " Hz" : "");
            using (Brush text = new SolidBrush(Color.FromArgb(154, 237, 202)))
            using (Font large = new Font(Font.FontFamily, readout.Height / 5f, FontStyle.Bold))
            using (Font small = new Font(Font.FontFamily, readout.Height / 14f))
            {
                float line = readout.Height / 7f;
                graphics.DrawString(mode, small, text, readout.Left + 8, readout.Top + 4);
                graphics.DrawString(frequency, large, text, readout.Left + 8, readout.Top + line);
                graphics.DrawString(Entry.Length > 0 ? "ENTRY  " + Entry : shift, small, text, readout.Left + 8, readout.Top + line * 4);
                graphics.DrawString(lamps, small, Brushes.Orange, readout.Left + 8, readout.Top + line * 5);
                // The meter bar runs along the bottom, full at 255 or, on the JST-245, at 40.
                float width = (readout.Width - 16) * Math.Min(1f, Level / (jst ? 40f : 255f));
                graphics.FillRectangle(text, readout.Left + 8, readout.Bottom - line * 0.8f, width, line * 0.5f);
            }
        }
    }
}
