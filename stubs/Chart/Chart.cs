// Stand-in for System.Windows.Forms.DataVisualization.Charting, whose Mono assembly is an empty
// shell. It holds only the members ConsoleWindow uses and draws one line series on one area.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Only inserting and clearing repaint the chart here; removing or replacing an item does not,
    /// unlike the real chart collections, which redraw on any change.
    /// </summary>
    public enum SeriesChartType { Line }

    public enum ChartElementType { Nothing, PlottingArea, DataPoint }

    public class HitTestResult
    {
        public ChartElementType ChartElementType { get; internal set; }
    }

    /// <summary>
    /// A collection that repaints its chart whenever it changes.
    /// </summary>
    public class ChartCollection<T> : Collection<T>
    {
        internal Chart Owner;

        protected void Changed() { if (Owner != null) Owner.Invalidate(); }

        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); Changed(); }

        protected override void ClearItems() { base.ClearItems(); Changed(); }
    }

    public class DataPoint
    {
        public double XValue { get; set; }
        public double[] YValues { get; set; }
    }

    public class DataPointCollection : ChartCollection<DataPoint>
    {
        public int AddXY(double x, double y)
        {
            Add(new DataPoint { XValue = x, YValues = new[] { y } });
            return Count - 1;
        }
    }

    public class StripLine
    {
        public double IntervalOffset { get; set; }
        public Color BorderColor { get; set; }
        public int BorderWidth { get; set; } = 1;
    }

    public class StripLinesCollection : ChartCollection<StripLine> { }

    public class Series
    {
        public SeriesChartType ChartType { get; set; }
        public int BorderWidth { get; set; } = 1;
        /// <summary>
        /// A new series is always SteelBlue here, while the real Series starts with an empty color
        /// and takes one from the chart palette.
        /// </summary>
        public Color Color { get; set; } = Color.SteelBlue;
        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class Axis
    {
        internal Chart Owner;
        public string Title { get; set; } = "";
        public bool IsStartedFromZero { get; set; } = true;
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        public StripLinesCollection StripLines { get; } = new StripLinesCollection();

        /// <summary>
        /// The inverse of the X mapping that OnPaint draws with.
        /// </summary>
        public double PixelPositionToValue(double position)
        {
            Rectangle area = Owner.PlottingArea();
            double min, max;
            Owner.RangeX(out min, out max);
            // The result always uses the X range and the plot width, even when called on AxisY;
            // the real method converts along the axis it is called on.
            return min + (position - area.Left) * (max - min) / area.Width;
        }
    }

    public class ChartArea
    {
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
    }

    public class ChartAreaCollection : ChartCollection<ChartArea>
    {
        protected override void InsertItem(int index, ChartArea item)
        {
            item.AxisX.Owner = item.AxisY.Owner = item.AxisX.StripLines.Owner = Owner;
            base.InsertItem(index, item);
        }
    }

    public class SeriesCollection : ChartCollection<Series>
    {
        protected override void InsertItem(int index, Series item)
        {
            item.Points.Owner = Owner;
            base.InsertItem(index, item);
        }
    }

    public class Chart : Control
    {
        const int LeftMargin = 72, RightMargin = 20, TopMargin = 12, BottomMargin = 48;

        public ChartAreaCollection ChartAreas { get; }
        public SeriesCollection Series { get; }

        public Chart()
        {
            ChartAreas = new ChartAreaCollection { Owner = this };
            Series = new SeriesCollection { Owner = this };
            DoubleBuffered = true;
            BackColor = Color.White;
            ResizeRedraw = true;
        }

        internal Rectangle PlottingArea()
        {
            return new Rectangle(LeftMargin, TopMargin, Math.Max(1, Width - LeftMargin - RightMargin), Math.Max(1, Height - TopMargin - BottomMargin));
        }

        IEnumerable<DataPoint> Points() { return Series.SelectMany(s => s.Points); }

        /// <summary>
        /// X runs from the lowest to the highest point, or from zero where the axis starts there.
        /// </summary>
        internal void RangeX(out double min, out double max)
        {
            Axis axis = ChartAreas[0].AxisX;
            double[] x = Points().Select(p => p.XValue).ToArray();
            // AxisX.Minimum and Maximum are never read here, unlike the real chart, which fixes
            // the X range to them when they are set.
            min = x.Length == 0 ? 0 : x.Min();
            max = x.Length == 0 ? 1 : x.Max();
            if (axis.IsStartedFromZero) min = Math.Min(0, min);
            if (max <= min) { min -= 1; max += 1; }
        }

        void RangeY(out double min, out double max)
        {
            Axis axis = ChartAreas[0].AxisY;
            double[] y = Points().Select(p => p.YValues[0]).ToArray();
            // AxisY.IsStartedFromZero is ignored, so the automatic Y minimum always includes zero
            // here, while the real chart leaves zero out when it is false.
            min = !double.IsNaN(axis.Minimum) ? axis.Minimum : y.Length == 0 ? 0 : Math.Min(0, y.Min());
            max = !double.IsNaN(axis.Maximum) ? axis.Maximum : y.Length == 0 ? 1 : y.Max();
            if (max <= min) max = min + 1;
        }

        /// <summary>
        /// Maps a point to its pixel. The ranges are taken once, not for every point.
        /// </summary>
        Func<DataPoint, PointF> Pixel()
        {
            Rectangle area = PlottingArea();
            double xMin, xMax, yMin, yMax;
            RangeX(out xMin, out xMax);
            RangeY(out yMin, out yMax);
            return point => new PointF((float)(area.Left + (point.XValue - xMin) * area.Width / (xMax - xMin)), (float)(area.Bottom - (point.YValues[0] - yMin) * area.Height / (yMax - yMin)));
        }

        public HitTestResult HitTest(int x, int y)
        {
            // A point within 4 pixels of a data point hits that point.
            ChartElementType type = ChartElementType.Nothing;
            if (PlottingArea().Contains(x, y)) type = ChartElementType.PlottingArea;
            Func<DataPoint, PointF> pixel = Pixel();
            foreach (DataPoint point in Points())
            {
                PointF p = pixel(point);
                if (Math.Abs(p.X - x) <= 4 && Math.Abs(p.Y - y) <= 4) type = ChartElementType.DataPoint;
            }
            return new HitTestResult { ChartElementType = type };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ChartAreas.Count == 0) return;
            Graphics graphics = e.Graphics;
            Rectangle area = PlottingArea();
            ChartArea chartArea = ChartAreas[0];
            double xMin, xMax, yMin, yMax;
            RangeX(out xMin, out xMax);
            RangeY(out yMin, out yMax);
            graphics.DrawRectangle(Pens.Gray, area);
            for (int i = 0; i <= 4; i++)
            {
                // Five scale labels on each axis.
                float x = area.Left + area.Width * i / 4f, y = area.Bottom - area.Height * i / 4f;
                graphics.DrawLine(Pens.Gainsboro, x, area.Top, x, area.Bottom);
                graphics.DrawLine(Pens.Gainsboro, area.Left, y, area.Right, y);
                graphics.DrawString((xMin + (xMax - xMin) * i / 4).ToString("0.###"), Font, Brushes.Black, x - 20, area.Bottom + 3);
                graphics.DrawString((yMin + (yMax - yMin) * i / 4).ToString("0.#"), Font, Brushes.Black, area.Left - 2, y - 7, new StringFormat { Alignment = StringAlignment.Far });
            }
            graphics.DrawString(chartArea.AxisX.Title, Font, Brushes.Black, area.Left + area.Width / 2 - 50, area.Bottom + 22);
            GraphicsState state = graphics.Save();
            graphics.TranslateTransform(2, area.Top + area.Height / 2 + 80);
            graphics.RotateTransform(-90);
            graphics.DrawString(chartArea.AxisY.Title, Font, Brushes.Black, 0, 0);
            graphics.Restore(state);
            graphics.SetClip(area);
            Func<DataPoint, PointF> pixel = Pixel();
            foreach (Series series in Series)
            {
                PointF[] line = series.Points.Select(pixel).ToArray();
                using (Pen pen = new Pen(series.Color, series.BorderWidth))
                    if (line.Length > 1) graphics.DrawLines(pen, line);
                    else if (line.Length == 1) graphics.DrawEllipse(pen, line[0].X - 2, line[0].Y - 2, 4, 4);
            }
            foreach (StripLine strip in chartArea.AxisX.StripLines)
            {
                float x = (float)(area.Left + (strip.IntervalOffset - xMin) * area.Width / (xMax - xMin));
                using (Pen pen = new Pen(strip.BorderColor, strip.BorderWidth)) graphics.DrawLine(pen, x, area.Top, x, area.Bottom);
            }
        }
    }
}
