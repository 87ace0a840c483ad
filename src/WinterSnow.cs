/*
 * Animates a fixed set of snowflakes over the top band of a form and draws them from the form's
 * own Paint event. Attach builds an instance that callers never hold; it is reached only through
 * the event handlers and timer it wires up. Flake state lives in parallel arrays indexed by flake
 * number. A timer firing about 30 times a second moves the flakes and repaints only the band, and
 * the paint handler draws from the same arrays. Closing the form stops and disposes the timer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

namespace ObbeDor
{
    /// <summary>
    /// Decorative winter snowfall painted over the top band of a form.
    /// </summary>
    public sealed class WinterSnow
    {
        readonly Form _form;
        readonly int _height;
        readonly Timer _timer;
        readonly Random _rng;
        readonly int _count;
        /// <summary>
        /// Parallel arrays of length _count. One index describes one flake: position, radius, fall
        /// and drift per tick, sway phase and amplitude, opacity and depth layer 0 to 2.
        /// </summary>
        readonly float[] _x;
        readonly float[] _y;
        readonly float[] _r;
        readonly float[] _vy;
        readonly float[] _vx;
        readonly float[] _phase;
        readonly float[] _amp;
        readonly int[] _alpha;
        readonly int[] _layer;

        public static void Attach(Form form, int artHeight)
        {
            if (form == null) return;
            new WinterSnow(form, artHeight);
        }

        WinterSnow(Form form, int artHeight)
        {
            _form = form;
            // Heights of 80 or less fall back to 343.
            _height = artHeight > 80 ? artHeight : 343;
            // A fixed seed gives the same flake sequence on every run.
            _rng = new Random(20261123);
            _count = 68;
            _x = new float[_count];
            _y = new float[_count];
            _r = new float[_count];
            _vy = new float[_count];
            _vx = new float[_count];
            _phase = new float[_count];
            _amp = new float[_count];
            _alpha = new int[_count];
            _layer = new int[_count];

            try
            {
                // DoubleBuffered is not public on Control, so it is set through reflection. Any
                // exception is ignored, and the form's buffering setting stays as it was.
                PropertyInfo dbp = typeof(Control).GetProperty(
                    "DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
                if (dbp != null) dbp.SetValue(_form, true, null);
            }
            catch { }

            // Widths of 200 or less, such as before layout, fall back to 1024.
            int w = _form.ClientSize.Width > 200 ? _form.ClientSize.Width : 1024;
            // Passing true spreads the first flakes through the whole band instead of starting
            // them all above it.
            for (int i = 0; i < _count; i++) InitFlake(i, w, true);

            _form.Paint += OnPaint;
            _form.FormClosed += OnClosed;

            _timer = new Timer();
            _timer.Interval = 33;
            _timer.Tick += OnTick;
            _timer.Start();
        }

        void InitFlake(int i, int width, bool randomY)
        {
            // The layer is chosen by index, not at random. In each run of ten indices, 0–4 go to
            // layer 0, 5–7 to layer 1 and 8–9 to layer 2, so 68 flakes split 35/21/12.
            int roll = i % 10;
            int layer = roll < 5 ? 0 : (roll < 8 ? 1 : 2);
            _layer[i] = layer;
            _x[i] = (float)(_rng.NextDouble() * width);
            _y[i] = randomY
                ? (float)(_rng.NextDouble() * _height)
                : (float)(-4.0 - _rng.NextDouble() * 18.0);
            _phase[i] = (float)(_rng.NextDouble() * Math.PI * 2.0);

            // Higher layers get a larger radius and faster fall, drift and sway. The alpha ranges
            // are 75–129, 125–189 and 105–164.
            if (layer == 0)
            {
                _r[i] = 1.1f + (float)(_rng.NextDouble() * 0.8);
                _vy[i] = 0.45f + (float)(_rng.NextDouble() * 0.35);
                _vx[i] = 0.08f + (float)(_rng.NextDouble() * 0.14);
                _amp[i] = 0.16f + (float)(_rng.NextDouble() * 0.14);
                _alpha[i] = 75 + _rng.Next(55);
            }
            else if (layer == 1)
            {
                _r[i] = 1.9f + (float)(_rng.NextDouble() * 1.1);
                _vy[i] = 0.82f + (float)(_rng.NextDouble() * 0.48);
                _vx[i] = 0.14f + (float)(_rng.NextDouble() * 0.20);
                _amp[i] = 0.30f + (float)(_rng.NextDouble() * 0.22);
                _alpha[i] = 125 + _rng.Next(65);
            }
            else
            {
                _r[i] = 3.1f + (float)(_rng.NextDouble() * 1.7);
                _vy[i] = 1.15f + (float)(_rng.NextDouble() * 0.62);
                _vx[i] = 0.22f + (float)(_rng.NextDouble() * 0.25);
                _amp[i] = 0.42f + (float)(_rng.NextDouble() * 0.30);
                _alpha[i] = 105 + _rng.Next(60);
            }
        }

        void OnTick(object sender, EventArgs e)
        {
            if (_form == null || _form.IsDisposed || !_form.Visible) return;
            if (_form.WindowState == FormWindowState.Minimized) return;
            int width = _form.ClientSize.Width > 200 ? _form.ClientSize.Width : 1024;
            for (int i = 0; i < _count; i++)
            {
                // Each tick adds 0.042 radians, so one sway cycle takes about 150 ticks, roughly 5
                // seconds.
                _phase[i] += 0.042f;
                _y[i] += _vy[i];
                _x[i] += _vx[i] + (float)Math.Sin(_phase[i]) * _amp[i];
                // A flake more than 6 px below the band respawns above it with fresh properties.
                // Sideways exits wrap to the other edge inside the margin, so the wrap does not
                // trigger again on the next tick.
                if (_y[i] > _height + 6f)
                    InitFlake(i, width, false);
                else if (_x[i] > width + 8f)
                    _x[i] = -6f;
                else if (_x[i] < -8f)
                    _x[i] = width + 6f;
            }
            // Only the band is invalidated, and passing false leaves child controls out of the
            // repaint.
            _form.Invalidate(new Rectangle(0, 0, width, _height), false);
        }

        void OnPaint(object sender, PaintEventArgs e)
        {
            if (_form == null || _form.IsDisposed) return;
            Graphics g = e.Graphics;
            // Saving and restoring the state keeps this clip and smoothing mode from affecting
            // anything drawn after this handler.
            GraphicsState state = g.Save();
            try
            {
                g.SetClip(new Rectangle(0, 0, _form.ClientSize.Width, _height),
                    CombineMode.Intersect);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                for (int i = 0; i < _count; i++)
                {
                    float r = _r[i];
                    float x = _x[i];
                    float y = _y[i];
                    int alpha = _alpha[i];
                    // Flakes fade over the bottom 36 px of the band. For example, with a height of
                    // 343 and y at 325, fade is 0.5, so alpha 100 becomes 50. Flakes that end up
                    // below alpha 8 are skipped.
                    if (y > _height - 36f)
                    {
                        float fade = (_height - y) / 36f;
                        if (fade <= 0) continue;
                        alpha = (int)(alpha * fade);
                    }
                    if (alpha < 8) continue;

                    // Layer 2 flakes get a halo at 1.45× radius with a third of the alpha, and a
                    // brighter core at 0.72× radius is drawn on top of it.
                    if (_layer[i] == 2)
                    {
                        using (SolidBrush glow = new SolidBrush(
                            Color.FromArgb(alpha / 3, 186, 228, 255)))
                        {
                            g.FillEllipse(glow, x - r * 1.45f, y - r * 1.45f,
                                r * 2.9f, r * 2.9f);
                        }
                        using (SolidBrush core = new SolidBrush(
                            Color.FromArgb(alpha, 240, 249, 255)))
                        {
                            g.FillEllipse(core, x - r * 0.72f, y - r * 0.72f,
                                r * 1.44f, r * 1.44f);
                        }
                        continue;
                    }

                    Color color = _layer[i] == 1
                        ? Color.FromArgb(alpha, 232, 245, 255)
                        : Color.FromArgb(alpha, 194, 224, 252);
                    using (SolidBrush brush = new SolidBrush(color))
                    {
                        g.FillEllipse(brush, x - r, y - r, r * 2f, r * 2f);
                    }
                }
            }
            finally
            {
                g.Restore(state);
            }
        }

        void OnClosed(object sender, FormClosedEventArgs e)
        {
            // After the timer is stopped and disposed, no further ticks move the flakes or
            // invalidate the form.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
            }
        }
    }
}
