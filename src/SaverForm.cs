using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace MasterpieceSaver
{
    /// <summary>
    /// One full-screen face of the saver. Shows the paintings of the shared list in turn, each
    /// held for Settings.IntervalMs() and crossfaded over Program.FadeMs into the next. Any key,
    /// click or real mouse move closes it.
    /// </summary>
    internal class SaverForm : Form
    {
        private const int MouseSlackPx = 4;

        private readonly List<Artwork> _coll;
        private readonly int _holdMs;
        private readonly Timer _timer = new Timer();
        private readonly Stopwatch _clock = new Stopwatch();
        private Point? _mouseStart;

        // Slideshow state: the painting shown (index into _coll and its image), the one fading in
        // during a crossfade, and the time at which the current hold or fade began.
        private int _curIdx, _nextIdx;
        private Image _curImg, _nextImg;
        private long _phaseStart;
        private bool _fading;

        public SaverForm(Rectangle bounds, List<Artwork> coll)
        {
            _coll = coll;
            _holdMs = Settings.IntervalMs();

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            BackColor = Color.Black;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            KeyPreview = true;

            _timer.Interval = 40;
            _timer.Tick += delegate(object sender, EventArgs e)
            {
                // While a painting is held nothing changes, so only fades and their start repaint.
                if (_fading || _clock.ElapsedMilliseconds - _phaseStart >= _holdMs) Invalidate();
            };
        }

        /// <summary>
        /// Draws the frame that the form shows atMs after its start into a new bitmap.
        /// </summary>
        public Bitmap RenderShot(int width, int height, int atMs)
        {
            Reset();
            var bmp = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bmp)) DrawFrame(g, width, height, atMs);
            return bmp;
        }

        // The first painting is loaded here and by RenderShot, so /shot loads it only once.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Reset();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _clock.Start();
            _timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DrawFrame(e.Graphics, ClientSize.Width, ClientSize.Height, _clock.ElapsedMilliseconds);
        }

        protected override void OnKeyDown(KeyEventArgs e) { Close(); }

        protected override void OnMouseDown(MouseEventArgs e) { Close(); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The first event only tells where the pointer rests.
            if (_mouseStart == null) { _mouseStart = e.Location; return; }
            if (Math.Abs(e.X - _mouseStart.Value.X) > MouseSlackPx || Math.Abs(e.Y - _mouseStart.Value.Y) > MouseSlackPx)
                Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                DisposeImages();
            }
            base.Dispose(disposing);
        }

        // ---------- slideshow ----------
        private void Reset()
        {
            DisposeImages();
            _phaseStart = 0;
            _fading = false;
            _curImg = LoadFrom(0, out _curIdx);
        }

        // Steps through the holds and fades that end before t.
        private void Advance(long t)
        {
            while (true)
            {
                if (!_fading)
                {
                    if (t - _phaseStart < _holdMs) return;
                    _phaseStart += _holdMs;
                    _nextImg = LoadFrom(_curIdx + 1, out _nextIdx);
                    _fading = true;
                }
                else
                {
                    if (t - _phaseStart < Program.FadeMs) return;
                    _phaseStart += Program.FadeMs;
                    if (_curImg != null) _curImg.Dispose();
                    _curImg = _nextImg;
                    _curIdx = _nextIdx;
                    _nextImg = null;
                    _fading = false;
                }
            }
        }

        // The first painting from index start on (wrapping) whose image loads; the others are
        // passed over. Null when none loads.
        private Image LoadFrom(int start, out int idx)
        {
            for (int i = 0; i < _coll.Count; i++)
            {
                idx = (start + i) % _coll.Count;
                Image img = TryLoad(_coll[idx]);
                if (img != null) return img;
            }
            idx = 0;
            return null;
        }

        private static Image TryLoad(Artwork art)
        {
            try
            {
                string full = Path.IsPathRooted(art.File) ? art.File : Path.Combine(Program.ImagesDir, art.File);
                // Copied into memory so the file stays free for the background grow to delete.
                using (FileStream fs = File.OpenRead(full))
                using (Image src = Image.FromStream(fs))
                {
                    return new Bitmap(src);
                }
            }
            catch { return null; }
        }

        private void DisposeImages()
        {
            if (_curImg != null) _curImg.Dispose();
            if (_nextImg != null) _nextImg.Dispose();
            _curImg = null;
            _nextImg = null;
        }

        // ---------- drawing ----------
        private void DrawFrame(Graphics g, int w, int h, long t)
        {
            Advance(t);
            g.Clear(Color.Black);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            float a = _fading ? Math.Min(1f, (t - _phaseStart) / (float)Program.FadeMs) : 0f;
            if (_curImg != null) DrawArt(g, w, h, _coll[_curIdx], _curImg, 1f - a);
            if (_nextImg != null) DrawArt(g, w, h, _coll[_nextIdx], _nextImg, a);
        }

        // The painting scaled to fit above a caption band, and its caption, at the given opacity.
        private static void DrawArt(Graphics g, int w, int h, Artwork art, Image img, float opacity)
        {
            int band = h / 8;
            float scale = Math.Min((float)w / img.Width, (float)(h - band) / img.Height);
            int dw = (int)(img.Width * scale), dh = (int)(img.Height * scale);
            var dest = new Rectangle((w - dw) / 2, (h - band - dh) / 2, dw, dh);
            using (var ia = new ImageAttributes())
            {
                var cm = new ColorMatrix();
                cm.Matrix33 = opacity;
                ia.SetColorMatrix(cm);
                g.DrawImage(img, dest, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, ia);
            }

            string title = art.Title ?? "";
            string sub = string.IsNullOrEmpty(art.Date) ? (art.Artist ?? "")
                : (string.IsNullOrEmpty(art.Artist) ? art.Date : art.Artist + ", " + art.Date);
            int alpha = (int)(255 * opacity);
            float x = w / 25f, y = h - band + band * 0.12f;
            using (Font hf = Typo.Heading(title, h / 30f, GraphicsUnit.Pixel))
            using (Font bf = Typo.Body(sub, h / 48f, GraphicsUnit.Pixel))
            using (var hb = new SolidBrush(Color.FromArgb(alpha, Color.White)))
            using (var bb = new SolidBrush(Color.FromArgb(alpha, 190, 190, 190)))
            {
                g.DrawString(title, hf, hb, x, y);
                g.DrawString(sub, bf, bb, x, y + hf.GetHeight(g) * 1.15f);
            }
        }
    }
}
