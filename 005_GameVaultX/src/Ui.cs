/*
 * Drawing helpers and owner-drawn WinForms controls share one pattern. RoundedRect builds a
 * rounded-corner path that FillRound, DrawRound and the controls reuse, and Glyph draws scalable
 * vector icons inside any bounding box. Each control turns on double-buffered user painting and
 * keeps hover, pressed or selected flags in fields. Mouse handlers and setters update those flags
 * and call Invalidate, so OnPaint redraws everything from the current state. Brushes, pens, fonts
 * and paths are created per paint and disposed there, while brushes passed in stay owned by the
 * caller.
 */
using System.Drawing.Drawing2D;

namespace GameVaultX;

internal static class Ui
{
    /// <summary>
    /// Joins four corner arcs of diameter d clockwise from the top-left, and GraphicsPath adds the
    /// straight edges between them. For example, r = (0,0,100,40) with rad 16 gives d = 32 and arcs
    /// at (0,0), (68,0), (68,8) and (0,8). The minimum diameter of 2 keeps corners slightly rounded
    /// even when rad is 0.
    /// </summary>
    public static GraphicsPath RoundedRect(Rectangle r, int rad)
    {
        int d = Math.Max(2, rad * 2);
        var p = new GraphicsPath();
        // A rectangle with no width or height returns an empty path, so filling or stroking it
        // paints nothing.
        if (r.Width <= 0 || r.Height <= 0)
        {
            return p;
        }
        p.AddArc(r.X, r.Y, d, d, 180, 90f);
        p.AddArc(r.Right - d, r.Y, d, d, 270, 90f);
        p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90f);
        p.AddArc(r.X, r.Bottom - d, d, d, 90, 90f);
        p.CloseFigure();
        return p;
    }

    public static void FillRound(Graphics g, Rectangle r, int rad, Brush b)
    {
        // The path is disposed here, but the brush belongs to the caller.
        using var p = RoundedRect(r, rad);
        g.FillPath(b, p);
    }

    public static void DrawRound(Graphics g, Rectangle r, int rad, Color c, float w = 1f)
    {
        // Width and height shrink by one so the stroke along the right and bottom edges lands on
        // the last visible pixel instead of just outside the rectangle.
        using var p = RoundedRect(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), rad);
        using var pen = new Pen(c, w);
        g.DrawPath(pen, p);
    }

    /// <summary>
    /// Returns a new w by h bitmap that the caller must dispose, scaled to fill it completely.
    /// </summary>
    public static Bitmap Cover(Image src, int w, int h, bool topAnchor = false)
    {
        w = Math.Max(2, w);
        h = Math.Max(2, h);
        var bmp = new Bitmap(w, h);
        using Graphics g = Graphics.FromImage(bmp);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        float sw = src.Width, sh = src.Height;
        // The larger ratio wins, so the image covers the whole area and the overflow is cropped.
        // Example: a 400x200 source into 100x100 gives scale 0.5 and a 200x100 draw at x = -50,
        // cropping 50 px on each side.
        float scale = Math.Max(w / sw, h / sh);
        float nw = sw * scale, nh = sh * scale;
        // With topAnchor the top edge is kept and all vertical overflow is cropped from the
        // bottom; otherwise the crop is split evenly.
        float ny = topAnchor ? 0f : (h - nh) / 2f;
        g.DrawImage(src, (w - nw) / 2f, ny, nw, nh);
        return bmp;
    }

    /// <summary>Native vector glyphs so nav and titles are crisp.</summary>
    public static void Glyph(Graphics g, UiGlyph kind, RectangleF b, Color c)
    {
        // Leaves the caller's Graphics in anti-alias mode after returning.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var br = new SolidBrush(c);
        // Stroke width is 9% of the box width, never under 1.6. An 18 px box gives 1.62.
        using var pen = new Pen(c, Math.Max(1.6f, b.Width * 0.09f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Every shape below is placed by fractions of the box, so a glyph scales with its bounds.
        float x = b.X, y = b.Y, w = b.Width, h = b.Height;
        switch (kind)
        {
            case UiGlyph.Home:
                g.FillPolygon(br, new[] { new PointF(x + w * .5f, y), new PointF(x + w, y + h * .45f), new PointF(x, y + h * .45f) });
                g.FillRectangle(br, x + w * .18f, y + h * .42f, w * .64f, h * .58f);
                // The door is painted over the body in a fixed color, the same as IconBtn's
                // resting background, rather than cut out.
                using (var cut = new SolidBrush(Color.FromArgb(255, 24, 21, 40)))
                {
                    g.FillRectangle(cut, x + w * .42f, y + h * .62f, w * .16f, h * .38f);
                }
                break;
            case UiGlyph.Gamepad:
                // The body is a rounded bar with a corner radius of 22% of the height; the two
                // lines below form the cross pad.
                FillRound(g, RectangleFToRect(x, y + h * .22f, w, h * .56f), (int)(h * .22f), br);
                g.DrawLine(pen, x + w * .18f, y + h * .5f, x + w * .32f, y + h * .5f);
                g.DrawLine(pen, x + w * .25f, y + h * .43f, x + w * .25f, y + h * .57f);
                g.FillEllipse(br, x + w * .66f, y + h * .42f, w * .08f, h * .14f);
                g.FillEllipse(br, x + w * .78f, y + h * .42f, w * .08f, h * .14f);
                break;
            case UiGlyph.Grid:
                // Two cells plus one gap use 86% of the width. Rows also use w, so the grid is
                // laid out assuming a square box.
                float cell = w * .38f, gap = w * .1f;
                FillRound(g, RectangleFToRect(x, y, cell, cell), 2, br);
                FillRound(g, RectangleFToRect(x + cell + gap, y, cell, cell), 2, br);
                FillRound(g, RectangleFToRect(x, y + cell + gap, cell, cell), 2, br);
                FillRound(g, RectangleFToRect(x + cell + gap, y + cell + gap, cell, cell), 2, br);
                break;
            case UiGlyph.Info:
                g.DrawEllipse(pen, x + w * .10f, y + h * .10f, w * .8f, h * .8f);
                g.FillEllipse(br, x + w * .45f, y + h * .22f, w * .1f, h * .1f);
                g.FillRectangle(br, x + w * .45f, y + h * .4f, w * .1f, h * .34f);
                break;
            case UiGlyph.Power:
                // Angles run clockwise from the x-axis, so starting at -60 and sweeping 300 leaves
                // a 60° gap from -120 to -60, centred at the top for the stroke below.
                g.DrawArc(pen, x + w * .12f, y + h * .12f, w * .76f, h * .76f, -60f, 300f);
                g.FillRectangle(br, x + w * .45f, y + h * .04f, w * .1f, h * .42f);
                break;
            case UiGlyph.Bell:
                g.FillEllipse(br, x + w * .18f, y + h * .12f, w * .64f, h * .62f);
                g.FillRectangle(br, x + w * .18f, y + h * .55f, w * .64f, h * .18f);
                g.FillEllipse(br, x + w * .42f, y + h * .76f, w * .16f, h * .14f);
                break;
            case UiGlyph.Search:
                g.DrawEllipse(pen, x + w * .12f, y + h * .12f, w * .5f, h * .5f);
                g.DrawLine(pen, x + w * .58f, y + h * .58f, x + w * .88f, y + h * .88f);
                break;
            case UiGlyph.Play:
                g.FillPolygon(br, new[] { new PointF(x + w * .3f, y + h * .16f), new PointF(x + w * .3f, y + h * .84f), new PointF(x + w * .84f, y + h * .5f) });
                break;
            case UiGlyph.Folder:
                FillRound(g, RectangleFToRect(x + w * .06f, y + h * .22f, w * .88f, h * .6f), 3, br);
                FillRound(g, RectangleFToRect(x + w * .06f, y + h * .12f, w * .4f, h * .22f), 3, br);
                break;
            case UiGlyph.Bolt:
                g.FillPolygon(br, new[] { new PointF(x + w * .58f, y), new PointF(x + w * .18f, y + h * .56f), new PointF(x + w * .44f, y + h * .56f), new PointF(x + w * .36f, y + h), new PointF(x + w * .82f, y + h * .42f), new PointF(x + w * .55f, y + h * .42f) });
                break;
            case UiGlyph.Star:
                var pts = new PointF[10];
                // Ten points alternate between the outer radius (50% of width) and the inner
                // radius (22%).
                float cx = x + w / 2f, cy = y + h / 2f, R = w * .5f, r2 = w * .22f;
                for (int i = 0; i < 10; i++)
                {
                    // Starts at -π/2, straight up, and steps 36°, so i = 0 is the top tip at (cx,
                    // cy - R).
                    float ang = (float)(-Math.PI / 2 + i * Math.PI / 5);
                    float rr = i % 2 == 0 ? R : r2;
                    pts[i] = new PointF(cx + (float)Math.Cos(ang) * rr, cy + (float)Math.Sin(ang) * rr);
                }
                g.FillPolygon(br, pts);
                break;
            case UiGlyph.Shield:
                using (var sp = new GraphicsPath())
                {
                    // A triangle from the top centre to shoulders at 18% of the height and a point
                    // at the bottom centre.
                    sp.AddLine(x + w * .5f, y, x + w * .95f, y + h * .18f);
                    sp.AddLine(x + w * .95f, y + h * .18f, x + w * .5f, y + h);
                    sp.AddLine(x + w * .5f, y + h, x + w * .05f, y + h * .18f);
                    sp.CloseFigure();
                    g.FillPath(br, sp);
                }
                break;
            case UiGlyph.Target:
                g.DrawEllipse(pen, x + w * .10f, y + h * .10f, w * .8f, h * .8f);
                g.DrawEllipse(pen, x + w * .30f, y + h * .30f, w * .4f, h * .4f);
                g.FillEllipse(br, x + w * .44f, y + h * .44f, w * .12f, h * .12f);
                break;
            case UiGlyph.Box:
                float mx = x + w / 2f;
                // Filled diamond for the top face; the lines draw the two side edges and the
                // bottom edges meeting at 96% of the height.
                var btop = new[] { new PointF(mx, y + h * .04f), new PointF(x + w * .92f, y + h * .30f), new PointF(mx, y + h * .56f), new PointF(x + w * .08f, y + h * .30f) };
                g.FillPolygon(br, btop);
                g.DrawLine(pen, x + w * .08f, y + h * .30f, x + w * .08f, y + h * .72f);
                g.DrawLine(pen, x + w * .92f, y + h * .30f, x + w * .92f, y + h * .72f);
                g.DrawLine(pen, mx, y + h * .56f, mx, y + h * .96f);
                g.DrawLine(pen, x + w * .08f, y + h * .72f, mx, y + h * .96f);
                g.DrawLine(pen, x + w * .92f, y + h * .72f, mx, y + h * .96f);
                break;
        }
    }

    private static Rectangle RectangleFToRect(float x, float y, float w, float h)
    {
        // Casts truncate toward zero, and width and height are floored at 2 to match RoundedRect's
        // minimum arc size.
        return new Rectangle((int)x, (int)y, Math.Max(2, (int)w), Math.Max(2, (int)h));
    }

    /// <summary>
    /// Adds a 20x20 child at (14,10) that paints the search glyph. BringToFront keeps it above any
    /// controls added to host earlier.
    /// </summary>
    public static void PlaceSearchGlyph(Panel host)
    {
        var g = new Panel { Size = new Size(20, 20), BackColor = Color.FromArgb(18, 16, 32), Location = new Point(14, 10) };
        g.Paint += (_, e) => Glyph(e.Graphics, UiGlyph.Search, new RectangleF(1, 1, 18, 18), Color.FromArgb(154, 147, 184));
        host.Controls.Add(g);
        g.BringToFront();
    }
}

/// <summary>Flicker-free rounded surface.</summary>
internal class RoundPanel : Panel
{
    /// <summary>
    /// Used for both the clip region and painting. Changing it without a resize repaints with the
    /// new radius but keeps the old Region.
    /// </summary>
    public int Radius = 16;
    public Color BorderCol = Color.Transparent;

    public RoundPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        using var p = Ui.RoundedRect(ClientRectangle, Radius);
        // Clips the control to the rounded shape so the parent shows through the corners. It is
        // rebuilt on every resize to follow the new size.
        Region = new Region(p);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var fill = new SolidBrush(BackColor);
        Ui.FillRound(e.Graphics, ClientRectangle, Radius, fill);
        // The default Transparent border has alpha 0, so no outline is drawn unless BorderCol is
        // set.
        if (BorderCol.A > 0)
        {
            Ui.DrawRound(e.Graphics, ClientRectangle, Radius, BorderCol, 1.2f);
        }
    }
}

/// <summary>Real sidebar nav button with glyph + hover/selected states.</summary>
internal sealed class NavBtn : Control
{
    private readonly UiGlyph _g;
    private readonly string _text;
    private bool _hover, _sel;

    /// <summary>
    /// The setter invalidates so a selection change repaints at once.
    /// </summary>
    public bool Selected { get => _sel; set { _sel = value; Invalidate(); } }

    public NavBtn(UiGlyph g, string text)
    {
        _g = g;
        _text = text;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = ClientRectangle;
        // Selected takes priority over hover, and the gradient replaces the hover fill.
        if (Selected)
        {
            using var path = Ui.RoundedRect(r, 12);
            using var lg = new LinearGradientBrush(r, Color.FromArgb(124, 58, 237), Color.FromArgb(147, 97, 247), LinearGradientMode.Horizontal);
            g.FillPath(lg, path);
        }
        else if (_hover)
        {
            using var hover = new SolidBrush(Color.FromArgb(33, 29, 54));
            Ui.FillRound(g, r, 12, hover);
        }
        // Selected is white, hover is lighter and idle is the muted tone; the same precedence
        // applies to the text brush below.
        Color col = Selected ? Color.White : (_hover ? Color.FromArgb(200, 195, 230) : Color.FromArgb(154, 147, 184));
        Ui.Glyph(g, _g, new RectangleF(16, r.Height / 2f - 9, 18, 18), col);
        using var f = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold);
        using var br = new SolidBrush(Selected ? Color.White : col);
        // Text starts at x 46, after the glyph, and ends 4 px before the right edge. It stays on
        // one line with an ellipsis when too long.
        g.DrawString(_text, f, br, new RectangleF(46, 0, r.Width - 50, r.Height), new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
    }
}

/// <summary>Circular glyph icon button used in the title bar.</summary>
internal sealed class IconBtn : Control
{
    private readonly UiGlyph _g;
    private readonly string _tip;

    private bool _hover, _down;

    public IconBtn(UiGlyph g, string tip)
    {
        _g = g;
        _tip = tip;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    /// <summary>
    /// Leaving also clears _down, so the pressed look does not stick when the button is released
    /// outside the control.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _down = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); _down = true; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _down = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var r = ClientRectangle;
        // Pressed outranks hover, which outranks the resting color.
        Color bg = _down ? Color.FromArgb(40, 35, 66) : (_hover ? Color.FromArgb(33, 29, 54) : Color.FromArgb(24, 21, 40));
        using var bgBrush = new SolidBrush(bg);
        Ui.FillRound(g, r, 12, bgBrush);
        Ui.DrawRound(g, r, 12, Color.FromArgb(52, 45, 86));
        Ui.Glyph(g, _g, new RectangleF(r.Width / 2f - 9, r.Height / 2f - 9, 18, 18), Color.FromArgb(200, 195, 230));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The tooltip is attached once the window handle exists.
        new ToolTip().SetToolTip(this, _tip);
    }
}

internal sealed class GradientBtn : Control
{
    private readonly string _text;
    private readonly UiGlyph _g;
    private bool _hover, _down;

    public GradientBtn(string text, UiGlyph g)
    {
        _text = text;
        _g = g;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    /// <summary>
    /// Clears _down as well, so a press dragged off the button does not stay pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _down = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); _down = true; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _down = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = ClientRectangle;
        Color c1 = _down ? Color.FromArgb(100, 44, 200) : Color.FromArgb(124, 58, 237);
        // Pressing darkens both gradient stops, while hover lightens only the end stop.
        Color c2 = _down ? Color.FromArgb(128, 70, 225) : (_hover ? Color.FromArgb(178, 140, 255) : Color.FromArgb(155, 100, 250));
        // A radius of half the height gives fully round ends, a pill shape.
        using var p = Ui.RoundedRect(r, r.Height / 2);
        using var lg = new LinearGradientBrush(r, c1, c2, LinearGradientMode.Horizontal);
        g.FillPath(lg, p);
        Ui.Glyph(g, _g, new RectangleF(18, r.Height / 2f - 9, 18, 18), Color.White);
        using var f = new Font("Segoe UI Semibold", 13f, FontStyle.Bold);
        g.DrawString(_text, f, Brushes.White, new RectangleF(44, 0, r.Width - 50, r.Height), new StringFormat { LineAlignment = StringAlignment.Center });
    }
}

/// <summary>Circular progress ring.</summary>
internal sealed class RingBar : Control
{
    public float Value = 1f;
    public string CenterText = "";

    public RingBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Stroke thickness is Width/11, at least 5. The ellipse is inset by that much on each
        // side; for Width 110 that gives thick 10 and rect (10,10,90,90).
        float thick = Math.Max(5f, Width / 11f);
        var rect = new Rectangle((int)thick, (int)thick, (int)(Width - thick * 2), (int)(Height - thick * 2));
        using (var track = new Pen(Color.FromArgb(42, 36, 64), thick))
        {
            g.DrawEllipse(track, rect);
        }
        // Value is clamped to 0..1 before scaling. 0.25 gives a 90° sweep clockwise from the top
        // at -90.
        float sweep = Math.Max(0f, Math.Min(1f, Value)) * 360f;
        using (var arc = new Pen(Color.FromArgb(167, 139, 250), thick) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            // Sweeps of 1° or less, values up to 1/360, draw no arc and leave only the track.
            if (sweep > 1f)
            {
                g.DrawArc(arc, rect, -90, sweep);
            }
        }
        // Font size follows Width/6.2 with an 8 pt floor. The measured size centres the text in
        // both directions.
        using (var f = new Font("Segoe UI Semibold", Math.Max(8f, Width / 6.2f), FontStyle.Bold))
        {
            var sz = g.MeasureString(CenterText, f);
            g.DrawString(CenterText, f, Brushes.White, Width / 2f - sz.Width / 2f, Height / 2f - sz.Height / 2f);
        }
    }
}

internal sealed class Bar : Control
{
    public float Value = 1f;
    public Color Fill = Color.FromArgb(124, 58, 237);

    public Bar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = ClientRectangle;
        using var track = new SolidBrush(Color.FromArgb(42, 36, 64));
        Ui.FillRound(g, r, r.Height / 2, track);
        // Fill width is the clamped Value times the width. For example, 200 px at 0.3 gives 60 px.
        int w = (int)(r.Width * Math.Max(0f, Math.Min(1f, Value)));
        // Fills of 4 px or less are skipped, leaving only the track.
        if (w > 4)
        {
            // The fill uses the same half-height radius as the track, so its left end lines up
            // with the track's rounded end; a fill narrower than the height takes half its width.
            using var fill = new SolidBrush(Fill);
            Ui.FillRound(g, new Rectangle(r.X, r.Y, w, r.Height), Math.Min(w, r.Height) / 2, fill);
        }
    }
}

internal sealed class StatBox : Control
{
    public string Value = "0", Caption = "";

    public StatBox()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The value font scales to 36% of the control height, never below 11 pt.
        using var big = new Font("Segoe UI Semibold", Math.Max(11f, Height * 0.36f), FontStyle.Bold);
        using var small = new Font("Segoe UI Semibold", 9f);
        var valSize = g.MeasureString(Value, big);
        using var valueBrush = new SolidBrush(Color.FromArgb(243, 240, 255));
        using var captionBrush = new SolidBrush(Color.FromArgb(154, 147, 184));
        g.DrawString(Value, big, valueBrush, new RectangleF(0, 0, Width, valSize.Height + 2));
        // The caption goes 3 px below the measured value height, upper-cased, with at least 12 px
        // of height even when the value fills the control.
        g.DrawString(Caption.ToUpperInvariant(), small, captionBrush, new RectangleF(0, valSize.Height + 3, Width, Math.Max(12f, Height - valSize.Height - 3)));
    }
}
