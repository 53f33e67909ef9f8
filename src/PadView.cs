/*
 * Draws a live view of a pad state: a round stick gauge near each side edge and two vertical
 * trigger bars around the centre. OnPaint works out the shared radius and positions from the
 * control's size and passes each axis to DrawStick or DrawTrigger. When Snapshot is null every
 * axis falls back to 0 and the stick dots turn grey. The dashed inner ring shows Deadzone scaled
 * against a full stick range of 32768.
 */
using System.Drawing.Drawing2D;

namespace ZalreNix;

/// <summary>Custom-drawn live view of an Xbox pad. Sticks round, triggers vertical.
/// Reads the latest <see cref="XInputPad.Snapshot"/>.</summary>
public sealed class PadView : Control
{
    public XInputPad.Snapshot? Snapshot { get; set; }
    public int Deadzone { get; set; } = 5500;

    public PadView()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.FromArgb(24, 26, 31);
        MinimumSize = new Size(360, 170);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);

        // The stick radius follows the height but is capped, so the gauge is at most 110 px
        // across. For example, at the minimum height of 170, Math.Min(140, 110) is 110, which
        // gives r = 55.
        int r = Math.Min(Height - 30, 110) / 2;
        int cy = Height / 2 - 6;
        DrawStick(g, new Point(r + 14, cy), r, Snapshot?.LX ?? 0, Snapshot?.LY ?? 0, "Esquerdo");
        DrawStick(g, new Point(Width - r - 14, cy), r, Snapshot?.RX ?? 0, Snapshot?.RY ?? 0, "Direito");
        int tw = 40, th = Height - 48, tx = Width / 2;
        DrawTrigger(g, new Rectangle(tx - 52, 18, tw, th), Snapshot?.LT ?? 0, "LT");
        DrawTrigger(g, new Rectangle(tx + 12, 18, tw, th), Snapshot?.RT ?? 0, "RT");
    }

    private void DrawStick(Graphics g, Point c, int r, float x, float y, string label)
    {
        using var ring = new Pen(Color.FromArgb(90, 96, 108), 2);
        using var dz = new Pen(Color.FromArgb(200, 120, 40), 1)
            { DashStyle = DashStyle.Dash };
        using var dot = new SolidBrush(Snapshot is null
            ? Color.Gray : Color.FromArgb(80, 200, 120));
        g.DrawEllipse(ring, c.X - r, c.Y - r, r * 2, r * 2);
        // The deadzone is scaled to the ring as a share of 32768. With r = 55 and the default
        // 5500, the dashed ring's radius is about 9.2 px.
        float dzr = r * Deadzone / 32768f;
        g.DrawEllipse(dz, c.X - dzr, c.Y - dzr, dzr * 2, dzr * 2);
        // Stick Y is positive-up; screen Y is positive-down.
        float px = c.X + x * r, py = c.Y - y * r;
        g.FillEllipse(dot, px - 6, py - 6, 12, 12);
        using var f = new Font("Segoe UI", 8);
        using var b = new SolidBrush(Color.Silver);
        var sz = g.MeasureString(label, f);
        g.DrawString(label, f, b, c.X - sz.Width / 2, c.Y + r + 2);
    }

    private void DrawTrigger(Graphics g, Rectangle rc, float v, string label)
    {
        using var trough = new SolidBrush(Color.FromArgb(44, 48, 56));
        using var fill = new SolidBrush(Color.FromArgb(80, 200, 120));
        g.FillRectangle(trough, rc);
        // The value is clamped so the fill never leaves the trough. For example, v = 0.5 on a 122
        // px bar fills 61 px, measured up from the bottom.
        int h = (int)(rc.Height * Math.Clamp(v, 0f, 1f));
        g.FillRectangle(fill, rc.X, rc.Bottom - h, rc.Width, h);
        using var f = new Font("Segoe UI", 8);
        using var b = new SolidBrush(Color.Silver);
        var sz = g.MeasureString(label, f);
        g.DrawString(label, f, b, rc.X + (rc.Width - sz.Width) / 2, rc.Bottom + 2);
    }
}
