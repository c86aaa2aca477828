/*
 * Captures 16-bit mono audio at 48 kHz from a waveIn device and scrolls it as a
 * frequency-against-time waterfall. AudioWaterfall drives the flow: Start opens an AudioInput,
 * which queues 24 buffers with the driver. A 40 ms timer then drains completed buffers through
 * Read into WaterfallPlot.Add, which draws one spectrum row per buffer and returns the peak
 * frequency for the status label. Read must consume buffers in the order they were queued, which
 * the head index enforces. Stop disposes the input, which resets the device before headers are
 * unprepared and freed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Nrd545 {
	// Reads live audio through the waveIn API. Samples arrive in small buffers that recycle in a ring.
	internal sealed class AudioInput : IDisposable {
		/// <summary>
		/// Count is samples per buffer: 2048 samples is 4096 bytes, or about 42.7 ms at 48000 Hz.
		/// </summary>
		internal const int Rate = 48000, Count = 2048;

		/// <summary>
		/// Mirrors WAVEFORMATEX; Pack = 2 keeps it at 18 bytes with no padding between fields.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 2)]
		private struct Format {
			public ushort tag, channels;
			public uint rate, bytesPerSecond;
			public ushort alignment, bits, extra;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct Caps {
			public ushort manufacturer, product;
			public uint version;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string name;
			public uint formats;
			public ushort channels, reserved;
		}

		/// <summary>
		/// Mirrors WAVEHDR; its pointer-sized fields change its size between 32-bit and 64-bit
		/// processes, so the size is measured with Marshal.SizeOf.
		/// </summary>
		private struct Header {
			public IntPtr data;
			public uint length, recorded;
			public UIntPtr user;
			public uint flags, loops;
			public IntPtr next;
			public UIntPtr reserved;
		}

		[DllImport("winmm")] private static extern uint waveInGetNumDevs();
		[DllImport("winmm", CharSet=CharSet.Unicode)] private static extern uint waveInGetDevCapsW(UIntPtr id, out Caps caps, int size);
		[DllImport("winmm")] private static extern uint waveInOpen(out IntPtr handle, uint id, ref Format format, IntPtr callback, IntPtr instance, uint flags);
		[DllImport("winmm")] private static extern uint waveInPrepareHeader(IntPtr handle, IntPtr header, int size);
		[DllImport("winmm")] private static extern uint waveInUnprepareHeader(IntPtr handle, IntPtr header, int size);
		[DllImport("winmm")] private static extern uint waveInAddBuffer(IntPtr handle, IntPtr header, int size);
		[DllImport("winmm")] private static extern uint waveInStart(IntPtr handle);
		[DllImport("winmm")] private static extern uint waveInReset(IntPtr handle);
		[DllImport("winmm")] private static extern uint waveInClose(IntPtr handle);
		[DllImport("winmm", CharSet=CharSet.Unicode)] private static extern uint waveInGetErrorTextW(uint code, StringBuilder text, int length);

		internal sealed class Device {
			internal uint Id;
			internal string Name;
			public override string ToString() { return Name; }
		}

		/// <summary>
		/// Device ids run from 0 to waveInGetNumDevs minus one; a device whose capability query
		/// fails is skipped, so the listed ids can have gaps.
		/// </summary>
		internal static IEnumerable<Device> Devices() {
			uint count = waveInGetNumDevs();
			for (uint i = 0; i < count; i++) {
				Caps caps;
				if (waveInGetDevCapsW((UIntPtr)i, out caps, Marshal.SizeOf(typeof(Caps))) == 0)
					yield return new Device { Id = i, Name = caps.name };
			}
		}

		private static void Check(uint code) {
			if (code == 0) return;
			StringBuilder text = new StringBuilder(256);
			waveInGetErrorTextW(code, text, text.Capacity);
			throw new InvalidOperationException("Audio input: " + text);
		}

		/// <summary>
		/// prepared records which headers Dispose must unprepare; head is the slot Read expects to
		/// complete next, since the driver fills queued buffers in order.
		/// </summary>
		private readonly IntPtr[] headers = new IntPtr[24], buffers = new IntPtr[24];
		private readonly bool[] prepared = new bool[24];
		private readonly int size = Marshal.SizeOf(typeof(Header));
		private IntPtr handle;
		private int head;

		internal AudioInput(uint id) {
			// Tag 1 is PCM; one 16-bit channel gives 2-byte frames and 96000 bytes per second.
			Format format = new Format { tag = 1, channels = 1, rate = Rate, bytesPerSecond = Rate * 2, alignment = 2, bits = 16 };
			// No callback is given, so completion is detected by polling each header's flags in
			// Read.
			Check(waveInOpen(out handle, id, ref format, IntPtr.Zero, IntPtr.Zero, 0));
			// Any failure here frees whatever was already allocated or prepared, because handle is
			// already set and Dispose runs.
			try {
				for (int i = 0; i < headers.Length; i++) {
					buffers[i] = Marshal.AllocHGlobal(Count * 2);
					headers[i] = Marshal.AllocHGlobal(size);
					Marshal.StructureToPtr(new Header { data = buffers[i], length = Count * 2 }, headers[i], false);
					Check(waveInPrepareHeader(handle, headers[i], size));
					prepared[i] = true;
					Check(waveInAddBuffer(handle, headers[i], size));
				}
				Check(waveInStart(handle));
			} catch { Dispose(); throw; }
		}

		/// <summary>
		/// Returns false while the head buffer is still filling; otherwise it copies the recorded
		/// samples, requeues the buffer and advances head. The samples array must hold at least
		/// Count values.
		/// </summary>
		internal bool Read(short[] samples) {
			Header header = (Header)Marshal.PtrToStructure(headers[head], typeof(Header));
			// Bit 1 of flags is the done flag, which the driver sets once the buffer is filled.
			if ((header.flags & 1) == 0) return false;
			int count = (int)Math.Min(header.recorded / 2u, Count);
			Marshal.Copy(buffers[head], samples, 0, count);
			// A short buffer is padded with zeros: 3000 recorded bytes give 1500 samples and 548
			// zeros.
			if (count < Count) Array.Clear(samples, count, Count - count);
			Check(waveInAddBuffer(handle, headers[head], size));
			head = (head + 1) % headers.Length;
			return true;
		}

		/// <summary>
		/// waveInReset returns every pending buffer so that the headers can be unprepared. A header
		/// whose unprepare fails keeps its memory, since the driver may still reference it.
		/// </summary>
		public void Dispose() {
			if (handle == IntPtr.Zero) return;
			waveInReset(handle);
			for (int i = 0; i < headers.Length; i++)
				if (!prepared[i] || waveInUnprepareHeader(handle, headers[i], size) == 0) {
					if (headers[i] != IntPtr.Zero) Marshal.FreeHGlobal(headers[i]);
					if (buffers[i] != IntPtr.Zero) Marshal.FreeHGlobal(buffers[i]);
				}
			waveInClose(handle);
			// Clearing the handle makes a second Dispose return at once.
			handle = IntPtr.Zero;
		}
	}

	// Continuous spectrum and waterfall for audible modes: a 2048 point fast Fourier transform
	// turns each block of audio into one row of frequency against time.
	internal sealed class WaterfallPlot : Control {
		/// <summary>
		/// Bins = 2048 / 4 + 1 = 513, spanning 0 to 512 × 48000 / 2048 = 12000 Hz, with each bin
		/// 23.4375 Hz wide.
		/// </summary>
		public const int Bins = AudioInput.Count / 4 + 1, Rows = 256;

		/// <summary>
		/// A ring of rows in which newest is the latest row; moving downward from newest wraps from
		/// newest to oldest.
		/// </summary>
		private readonly Bitmap history = new Bitmap(Bins, Rows, PixelFormat.Format32bppArgb);
		private readonly double[] real = new double[AudioInput.Count], imag = new double[AudioInput.Count], window = new double[AudioInput.Count];
		private readonly int[] colors = new int[256], row = new int[Bins];
		private int newest;

		public WaterfallPlot() {
			DoubleBuffered = true;
			BackColor = Color.FromArgb(9, 15, 23);
			Color[] stops = { BackColor, Color.MidnightBlue, Color.SteelBlue, Color.Turquoise, Color.Gold, Color.White };
			for (int i = 0; i < colors.Length; i++) {
				// Six stops give five segments: i = 128 gives value 2.51, so it is 51 percent of
				// the way from SteelBlue to Turquoise. At i = 255 the index is clamped to 4 with
				// ratio 1, giving White.
				double value = i * (stops.Length - 1) / 255.0;
				int index = Math.Min((int)value, stops.Length - 2);
				double ratio = value - index;
				Color a = stops[index], b = stops[index + 1];
				colors[i] = Color.FromArgb((int)(a.R + (b.R - a.R) * ratio), (int)(a.G + (b.G - a.G) * ratio), (int)(a.B + (b.B - a.B) * ratio)).ToArgb();
			}
			// A Hann window, which lowers spectral leakage between bins.
			for (int i = 0; i < window.Length; i++) window[i] = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / window.Length);
		}

		public void ClearHistory() {
			using (Graphics graphics = Graphics.FromImage(history)) graphics.Clear(BackColor);
			newest = 0;
			Invalidate();
		}

		/// <summary>
		/// Samples are windowed, scaled to the range −1 to 1 and loaded in bit-reversed order, then
		/// transformed in place by an iterative radix-2 FFT. Bin powers become one colored row, and
		/// the strongest non-DC bin becomes the returned frequency.
		/// </summary>
		public int Add(short[] samples) {
			int length = real.Length;
			// j counts in bit-reversed order by adding one from the top bit down. For length 8 it
			// runs 0, 4, 2, 6, 1, 5, 3, 7.
			for (int i = 0, j = 0; i < length; i++) {
				real[j] = samples[i] * window[i] / 32768.0;
				imag[j] = 0.0;
				int bit = length >> 1;
				for (; bit > 0 && (j & bit) != 0; j ^= bit, bit >>= 1) ;
				j ^= bit;
			}
			for (int size = 2; size <= length; size *= 2) {
				// The twiddle factor is advanced by one complex multiplication per butterfly
				// rather than by calling cos and sin each time.
				double angle = -2.0 * Math.PI / size, cos = Math.Cos(angle), sin = Math.Sin(angle);
				for (int start = 0; start < length; start += size) {
					double wr = 1.0, wi = 0.0;
					for (int i = 0; i < size / 2; i++) {
						int a = start + i, b = a + size / 2;
						double rb = wr * real[b] - wi * imag[b], ib = wi * real[b] + wr * imag[b];
						real[b] = real[a] - rb; imag[b] = imag[a] - ib;
						real[a] += rb; imag[a] += ib;
						double next = wr * cos - wi * sin; wi = wr * sin + wi * cos; wr = next;
					}
				}
			}
			int peak = 0;
			double peakPower = 0;
			for (int i = 0; i < Bins; i++) {
				// The Hann gain of 0.5 gives a sine of amplitude A a bin magnitude of about A × N
				// / 4. Scaling by 16 / N² turns that into A², so a full-scale sine reads 0 dB.
				double power = (real[i] * real[i] + imag[i] * imag[i]) * 16 / ((double)length * length);
				if (i > 0 && power > peakPower) { peakPower = power; peak = i; }
				double db = 10 * Math.Log10(Math.Max(1e-12, power));
				// −90 dB to 0 dB maps onto palette entries 0 to 255; for example, −45 dB gives
				// entry 127.
				row[i] = colors[(int)Math.Max(0, Math.Min(255, (db + 90) * 255 / 90))];
			}
			// Adding Rows − 1 steps back one row without going negative, so 0 wraps to 255.
			newest = (newest + Rows - 1) % Rows;
			BitmapData data = history.LockBits(new Rectangle(0, newest, Bins, 1), ImageLockMode.WriteOnly, history.PixelFormat);
			try { Marshal.Copy(row, 0, data.Scan0, Bins); }
			finally { history.UnlockBits(data); }
			Invalidate();
			// Bin 64 reports 64 × 48000 / 2048 = 1500 Hz. Below 1e-9 (−90 dB), 0 is returned,
			// which the caller shows as a low level.
			return peakPower < 1e-9 ? 0 : (int)Math.Round(peak * (double)AudioInput.Rate / length);
		}

		protected override void OnPaint(PaintEventArgs e) {
			const int right = 22, bottom = 37;
			int width = Width - 48 - right, height = Height - 8 - bottom;
			if (width < 20 || height < 20) return;
			Graphics graphics = e.Graphics;
			// Rows from newest to the end are drawn on top and rows 0 to newest − 1 below them.
			// With newest at 200, the top band holds 56 of the 256 rows.
			int split = (Rows - newest) * height / Rows;
			graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
			if (split > 0) graphics.DrawImage(history, new Rectangle(48, 8, width, split), 0, newest, Bins, Rows - newest, GraphicsUnit.Pixel);
			if (split < height) graphics.DrawImage(history, new Rectangle(48, 8 + split, width, height - split), 0, 0, Bins, newest, GraphicsUnit.Pixel);
			for (int kilohertz = 0; kilohertz <= 12; kilohertz += 2)
				graphics.DrawString(kilohertz + "k", Font, Brushes.White, 40 + width * kilohertz / 12, 10 + height);
			for (int seconds = 0; seconds <= 10; seconds += 2)
				graphics.DrawString(seconds + " s", Font, Brushes.White, 3, 8 + (float)(height * seconds * AudioInput.Rate / (Rows * (double)AudioInput.Count)));
		}

		protected override void Dispose(bool disposing) {
			if (disposing) history.Dispose();
			base.Dispose(disposing);
		}
	}

	internal sealed class AudioWaterfall : UserControl {
		private AudioInput input;
		private readonly ComboBox devices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 265 };
		private readonly Button start = new Button { Text = "Start", AutoSize = true };
		private readonly Button refresh = new Button { Text = "Refresh inputs", AutoSize = true };
		private readonly Label level = new Label { AutoSize = true, Padding = new Padding(4) };
		private readonly WaterfallPlot plot = new WaterfallPlot { Dock = DockStyle.Fill };
		/// <summary>
		/// 40 ms is close to one buffer's duration, so a tick usually reads about one buffer.
		/// </summary>
		private readonly Timer poll = new Timer { Interval = 40 };
		private readonly short[] samples = new short[AudioInput.Count];

		public AudioWaterfall() {
			FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
			top.Controls.Add(new Label { Text = "Audio input", AutoSize = true, Padding = new Padding(3) });
			top.Controls.Add(devices); top.Controls.Add(refresh); top.Controls.Add(start); top.Controls.Add(level);
			// Bringing the plot to the front makes it dock last, so it fills the space left below
			// the top panel.
			Controls.Add(plot); Controls.Add(top); plot.BringToFront();
			plot.ClearHistory();
			refresh.Click += delegate { LoadInputs(); };
			start.Click += delegate {
				if (input != null) { Stop(); return; }
				try {
					AudioInput.Device device = devices.SelectedItem as AudioInput.Device;
					if (device == null) return;
					// The device list and refresh button stay disabled while listening, so the
					// open device cannot change under the reader.
					input = new AudioInput(device.Id); plot.ClearHistory(); start.Text = "Stop"; devices.Enabled = refresh.Enabled = false;
					level.Text = "Listening"; poll.Start();
				} catch (Exception exception) { Stop(); level.Text = exception.Message; }
			};
			poll.Tick += delegate {
				try {
					// Draining stops at the first buffer that has not completed, or after 24
					// reads, which is the whole ring.
					for (int i = 0; i < 24 && input != null && input.Read(samples); i++) {
						int peak = plot.Add(samples);
						level.Text = peak == 0 ? "Low input level" : "Peak: " + peak + " Hz";
					}
				} catch (Exception exception) { Stop(); level.Text = exception.Message; }
			};
			LoadInputs();
		}

		private void LoadInputs() {
			// The previous selection is kept by its text; if it is gone, FindStringExact returns
			// −1 and the first device is selected.
			string wanted = devices.Text;
			devices.Items.Clear();
			foreach (AudioInput.Device device in AudioInput.Devices()) devices.Items.Add(device);
			start.Enabled = devices.Items.Count > 0;
			if (start.Enabled) {
				int same = devices.FindStringExact(wanted); devices.SelectedIndex = Math.Max(0, same);
			}
			level.Text = start.Enabled ? "Select the input connected to the radio." : "No audio input found.";
		}

		private void Stop() {
			// Stop is valid when nothing is running; it resets only the UI state.
			poll.Stop(); if (input != null) { input.Dispose(); input = null; }
			start.Text = "Start"; devices.Enabled = refresh.Enabled = true; level.Text = "Stopped";
		}

		protected override void Dispose(bool disposing) {
			// Stopping first releases the audio device before the control goes away.
			if (disposing) { Stop(); poll.Dispose(); }
			base.Dispose(disposing);
		}
	}
}
