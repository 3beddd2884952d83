/*
 * Draws a hue and saturation disc into a cached bitmap and lets the user drag a marker across it.
 * Angle from the centre gives hue and distance from the centre gives saturation. The bitmap is
 * rebuilt on resize and painted under a ring marker placed from Hue and Sat. Left-button presses
 * and drags update Hue and Sat and raise WheelChanged, and releasing the button raises
 * WheelCommitted. Picking never changes Value; only FromRgb and ScaleValue do. R, G, B and
 * CurrentScaled combine all three.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GameVaultXControl
{
    // continuous hue+saturation HSV picker. The wheel is drawn at full
    // brightness; Value is kept separately and set through ScaleValue
    // to darken the chosen color.
    internal class ColorWheel : Control
    {
        /// <summary>
        /// Cached disc, replaced on each successful rebuild and drawn unscaled at the origin by
        /// OnPaint.
        /// </summary>
        private Bitmap _bmp;
        /// <summary>
        /// Radius and centre are shared by RebuildBmp, DrawMarker and Pick. Until a rebuild sets
        /// them, radius is zero, so DrawMarker and Pick do nothing.
        /// </summary>
        private int _radius;
        private int _cx, _cy;

        public float Hue { get; private set; } = 160f;
        public float Sat { get; private set; } = 1.0f;
        public float Value { get; private set; } = 1.0f;

        public event EventHandler WheelChanged;
        public event EventHandler WheelCommitted;

        // color at the current position, scaled by Value
        public Color CurrentScaled
        {
            get { return HsvToRgb(Hue, Sat, Value); }
        }

        public ColorWheel() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Width = 150; Height = 150;
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); RebuildBmp(); Invalidate(); }

        private void RebuildBmp() {
            int w = Width, h = Height;
            // Below 8 px it returns before touching radius or centre, so those keep their earlier
            // values.
            if (w < 8 || h < 8) return;
            // The 3 px margin keeps the 2 px ring inside the control; for example, 150x150 gives
            // radius 72 and centre (75,75).
            _radius = Math.Min(w, h) / 2 - 3;
            _cx = w / 2; _cy = h / 2;
            // Here radius and centre are already updated, but the old bitmap is kept.
            if (_radius < 4) return;
            if (_bmp != null) { _bmp.Dispose(); _bmp = null; }
            _bmp = new Bitmap(w, h);
            _bmp.SetResolution(96, 96);
            // hue circle at full Value
            for (int py = 0; py < h; py++) {
                for (int px = 0; px < w; px++) {
                    float dx = px - _cx, dy = py - _cy;
                    float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (dist > _radius) continue;
                    // Atan2 returns -180..180 degrees, and adding 360 then taking % 360 maps that
                    // to [0,360). Screen y grows downward, so a pixel straight below the centre
                    // gets hue 90.
                    float hue = (float)((Math.Atan2(dy, dx) * 180.0 / Math.PI + 360.0) % 360.0);
                    // Saturation rises linearly from 0 at the centre to 1 at the rim.
                    float sat = Math.Min(1f, dist / _radius);
                    _bmp.SetPixel(px, py, HsvToRgb(hue, sat, 1f));
                }
            }
            // outer ring (quiet against dark bg)
            using (var g = Graphics.FromImage(_bmp))
            using (var ring = new Pen(Color.FromArgb(48, 56, 64), 2f))
            {
                g.DrawEllipse(ring, _cx - _radius, _cy - _radius, _radius * 2, _radius * 2);
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            // Builds lazily if no resize has produced a bitmap yet; it can still be null when the
            // control is too small.
            if (_bmp == null) RebuildBmp();
            if (_bmp != null) e.Graphics.DrawImageUnscaled(_bmp, 0, 0);
            DrawMarker(e.Graphics);
        }

        private void DrawMarker(Graphics g) {
            if (_radius <= 0) return;
            double hr = Hue * Math.PI / 180.0;
            // This is the same polar mapping as Pick, run in reverse. With Hue 160, Sat 1 and
            // radius 72 at centre (75,75), the marker sits near (7.3, 99.6).
            float mx = _cx + (float)(Math.Cos(hr) * _radius * Sat);
            float my = _cy + (float)(Math.Sin(hr) * _radius * Sat);
            using (var dark = new Pen(Color.FromArgb(28, 33, 38), 3f))
            using (var white = new Pen(Color.White, 1.6f))
            {
                // A wide dark ring under a thin white one keeps the marker visible on both light
                // and dark hues.
                g.DrawEllipse(dark, mx - 6, my - 6, 12, 12);
                g.DrawEllipse(white, mx - 6, my - 6, 12, 12);
            }
        }

        private void Pick(Point p) {
            if (_radius <= 0) return;
            float dx = p.X - _cx, dy = p.Y - _cy;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy);
            // Clicks up to 6 px outside the rim are accepted with saturation clamped to 1; farther
            // clicks are ignored and raise no event.
            if (dist > _radius + 6) return;
            float hue = (float)((Math.Atan2(dy, dx) * 180.0 / Math.PI + 360.0) % 360.0);
            Hue = hue;
            Sat = Math.Min(1f, dist / _radius);
            Invalidate();
            if (WheelChanged != null) WheelChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Capturing the mouse keeps move events arriving while a drag leaves the control.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { Capture = true; Pick(e.Location); } }
        protected override void OnMouseMove(MouseEventArgs e) { if (Capture && e.Button == MouseButtons.Left) Pick(e.Location); }
        /// <summary>
        /// WheelCommitted fires only when a captured drag ends with the left button.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { if (Capture) { Capture = false; if (e.Button == MouseButtons.Left && WheelCommitted != null) WheelCommitted(this, EventArgs.Empty); } }

        /// <summary>
        /// Sets all three components and repaints but raises neither event.
        /// </summary>
        public void FromRgb(int r, int g, int b) {
            float h, s, v;
            RgbToHsv(r, g, b, out h, out s, out v);
            Hue = h; Sat = s; Value = v;
            Invalidate();
        }

        public void ScaleValue(float v) {
            Value = Math.Max(0f, Math.Min(1f, v));
            Invalidate();
        }

        public int R { get { return HsvToRgb(Hue, Sat, Value).R; } }
        public int G { get { return HsvToRgb(Hue, Sat, Value).G; } }
        public int B { get { return HsvToRgb(Hue, Sat, Value).B; } }

        private static Color HsvToRgb(float h, float s, float v) {
            // With zero saturation hue is irrelevant, so the result is a gray of level v.
            if (s <= 0f) { int gr = (int)Math.Round(v * 255f); return Color.FromArgb(gr, gr, gr); }
            // Normalises any hue, including negatives, into [0,360); for example, -30 becomes 330.
            h = (h % 360 + 360) % 360;
            float c = v * s;
            // c is the chroma and x the middle component; m lifts all three channels to the right
            // brightness.
            float x = c * (1f - Math.Abs((h / 60f) % 2f - 1f));
            float m = v - c;
            float r=0, g=0, bl=0;
            // Each 60° sector assigns c and x to different channels. For h=160, s=1, v=1, c=1 and
            // x≈0.667 in the 120–180 sector, giving (0,255,170).
            if (h < 60) { r=c; g=x; }
            else if (h < 120) { r=x; g=c; }
            else if (h < 180) { g=c; bl=x; }
            else if (h < 240) { g=x; bl=c; }
            else if (h < 300) { r=x; bl=c; }
            else { r=c; bl=x; }
            return Color.FromArgb((int)Math.Round((r + m) * 255f),
                                   (int)Math.Round((g + m) * 255f),
                                   (int)Math.Round((bl + m) * 255f));
        }

        private static void RgbToHsv(int r, int g, int b, out float h, out float s, out float v) {
            float rf = r / 255f, gf = g / 255f, bf = b / 255f;
            float max = Math.Max(rf, Math.Max(gf, bf));
            float min = Math.Min(rf, Math.Min(gf, bf));
            float d = max - min;
            v = max;
            // Channels within this tolerance count as gray, so hue and saturation are both 0.
            if (d <= 0.0001f) { h = 0; s = 0; return; }
            s = d / max;
            // % keeps negative results negative, which the step after the branches corrects. For
            // example, (255,0,128) gives about -30.1 here and 329.9 after correction.
            if (max == rf) h = 60f * (((gf - bf) / d) % 6f);
            else if (max == gf) h = 60f * (((bf - rf) / d) + 2f);
            else h = 60f * (((rf - gf) / d) + 4f);
            if (h < 0) h += 360f;
        }
    }
} // namespace GameVaultXControl
