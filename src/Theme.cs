/*
 * Holds the shared look: a fixed colour palette, one font family chosen at startup, and a
 * smoothing helper. It also holds the owner-drawn controls built on that look: a nav row, a
 * button, a dropdown, a checkbox, a slider, a heading and a text field. Each painted control
 * clears to its parent's background, draws flat rectangles in palette colours, and calls
 * Invalidate whenever hover, press or value flags change. Select, Check and Slider raise Changed
 * only when the stored value differs, whether the change comes from the user or from code.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace ZalreNix;

/// <summary>The look: black on near-black, a single red accent, square edges.</summary>
public static class Theme
{
    public static readonly Color Bg = Color.FromArgb(14, 14, 15);
    public static readonly Color Side = Color.FromArgb(20, 20, 22);
    public static readonly Color Line = Color.FromArgb(46, 46, 50);
    public static readonly Color Field = Color.FromArgb(32, 32, 35);
    public static readonly Color FieldHot = Color.FromArgb(44, 44, 48);
    public static readonly Color Red = Color.FromArgb(235, 41, 58);
    public static readonly Color RedHot = Color.FromArgb(255, 70, 86);
    public static readonly Color Text = Color.FromArgb(236, 236, 238);
    public static readonly Color Dim = Color.FromArgb(150, 150, 156);
    public static readonly Color Faint = Color.FromArgb(96, 96, 102);
    public static readonly Color Green = Color.FromArgb(76, 200, 110);
    public static readonly Color Amber = Color.FromArgb(240, 170, 50);

    // Type uses what the box actually has - Bahnschrift (ships Win10+), else
    // Segoe UI - resolved once from the installed font collection.
    private static readonly string Family = Pick("Bahnschrift", "Segoe UI");

    /// <summary>
    /// Returns the first listed family that is installed. If none is found it returns "Segoe UI"
    /// without checking that one. The font collection is disposed once the search ends.
    /// </summary>
    static string Pick(params string[] names)
    {
        using var installed = new InstalledFontCollection();
        foreach (var n in names)
            if (installed.Families.Any(f => f.Name == n)) return n;
        return "Segoe UI";
    }

    /// <summary>
    /// Sizes are in pixels, not points. Every call makes a new Font, so the caller must dispose it,
    /// as the paint methods do with using.
    /// </summary>
    public static Font F(float size, FontStyle st = FontStyle.Regular)
        => new(Family, size, st, GraphicsUnit.Pixel);

    /// <summary>Semibold for titles/buttons, by each family's own semibold face name.</summary>
    public static Font Semi(float size)
        => new(Family == "Bahnschrift" ? "Bahnschrift SemiBold" : "Segoe UI Semibold",
               size, FontStyle.Regular, GraphicsUnit.Pixel);

    /// <summary>
    /// Every control below calls this first, so shapes are antialiased and text uses ClearType grid
    /// fitting.
    /// </summary>
    public static void Smooth(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
    }
}

/// <summary>Sidebar navigation item: red number, clean caption. Selected fills the
/// whole row solid red - the single accent becomes the state colour.</summary>
public sealed class NavItem : Control
{
    bool _sel, _hot;
    /// <summary>
    /// The setter repaints even when the value is unchanged, and it raises no event.
    /// </summary>
    public bool Selected { get => _sel; set { _sel = value; Invalidate(); } }
    /// <summary>
    /// These are plain fields, so changing them does not repaint the row.
    /// </summary>
    public string Number = "", Caption = "";

    public NavItem()
    {
        // With UserPaint and AllPaintingInWmPaint, OnPaint draws the whole surface. Double
        // buffering avoids flicker, and ResizeRedraw repaints on every resize.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
        Height = 40;
    }
    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; Theme.Smooth(g);
        // Clearing to the parent's colour lets an idle row blend into the sidebar.
        g.Clear(Parent?.BackColor ?? Theme.Side);
        var r = new Rectangle(0, 0, Width, Height);
        // Selection takes priority over hover, so a hovered selected row stays red.
        if (_sel)
        {
            using var b = new SolidBrush(Theme.Red);
            g.FillRectangle(b, r);
        }
        else if (_hot)
        {
            using var b = new SolidBrush(Color.FromArgb(34, 34, 37));
            g.FillRectangle(b, r);
        }
        using var fNum = Theme.F(7);
        using var fCap = Theme.Semi(11.5f);
        using var nb = new SolidBrush(_sel ? Color.FromArgb(255, 220, 224) : Theme.Faint);
        using var cb = new SolidBrush(_sel ? Color.White : (_hot ? Theme.Text : Theme.Dim));
        // The fixed offsets assume the 40 px row height set in the constructor.
        g.DrawString(Number, fNum, nb, 14, 15);
        g.DrawString(Caption, fCap, cb, 44, 9);
    }
}

/// <summary>Button: square, flat; the primary one is solid red, everything else
/// quiet ghost.</summary>
public sealed class FlatBtn : Control
{
    public bool Primary;
    bool _hot, _down;

    public FlatBtn(string text, bool primary = false)
    {
        Text = text; Primary = primary;
        Cursor = Cursors.Hand; Height = 38; Width = 150;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }
    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Clearing _down on leave stops a button from keeping its pressed look after the pointer is
    /// dragged off it.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hot = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; Theme.Smooth(g);
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        // Colours are chosen in priority order: disabled first, then pressed, then hovered, then
        // resting. The primary and ghost kinds each have their own set.
        using var bg = new SolidBrush(
            !Enabled ? Color.FromArgb(40, 40, 43)
          : Primary ? (_down ? Color.FromArgb(200, 30, 46) : _hot ? Theme.RedHot : Theme.Red)
          : (_down ? Color.FromArgb(24, 24, 26) : _hot ? Theme.FieldHot : Theme.Field));
        g.FillRectangle(bg, 0, 0, Width, Height);
        // Primary buttons taller than 50 px get 20 px text, other primaries get 11 px, and ghost
        // buttons get 10 px.
        using var f = Primary ? Theme.Semi(Height > 50 ? 20 : 11) : Theme.F(10);
        using var sf = new StringFormat { Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center };
        using var tb = new SolidBrush(Enabled ? Color.White : Theme.Faint);
        g.DrawString(Text, f, tb, new RectangleF(0, 0, Width, Height), sf);
    }
}

/// <summary>Custom-drawn dropdown: the OS combo's own popup is Windows chrome and
/// jars with everything else. This one draws its list in the theme, in the theme's
/// font. Raises <see cref="Changed"/> on a new pick only.</summary>
public sealed class Select : Control
{
    /// <summary>
    /// Editing this list does not repaint the control or adjust the selected index. SelectedText
    /// guards against an index that is out of range.
    /// </summary>
    public readonly List<string> Items = [];

    /// <summary>
    /// -1 means nothing is selected.
    /// </summary>
    int _idx = -1;
    public event EventHandler? Changed;
    bool _hot;

    public int SelectedIndex
    {
        get => _idx;
        // The index is not range-checked here. Setting the current value returns early, so no
        // repaint or event follows.
        set { if (value == _idx) return; _idx = value; Invalidate(); Changed?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>Selects the entry with this text, appending it first if it is not
    /// listed yet, so a value from elsewhere still shows as current.</summary>
    public void SelectText(string t)
    {
        // For example, with Items ["a","b"], SelectText("c") appends "c", selects index 2 and
        // raises Changed. Calling SelectText("a") while "a" is already selected raises nothing.
        int i = Items.IndexOf(t);
        if (i < 0) { Items.Add(t); i = Items.Count - 1; }
        SelectedIndex = i;
    }

    /// <summary>
    /// An index outside the list yields null, which paints as an empty field.
    /// </summary>
    public string? SelectedText => _idx < 0 || _idx >= Items.Count ? null : Items[_idx];

    public Select() { Height = 38; Width = 230; Cursor = Cursors.Hand;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); }
    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }

    // The system renderer paints the strip grey, so the menu draws in-theme.
    sealed class DarkColors : ProfessionalColorTable
    {
        /// <summary>
        /// The dropdown background and the image-margin gradient all use the field colour, so the
        /// margin shows no separate band.
        /// </summary>
        public override Color ToolStripDropDownBackground => Theme.Field;
        public override Color ImageMarginGradientBegin => Theme.Field;
        public override Color ImageMarginGradientMiddle => Theme.Field;
        public override Color ImageMarginGradientEnd => Theme.Field;
        public override Color MenuBorder => Theme.Line;
        public override Color MenuItemBorder => Theme.Red;
        public override Color MenuItemSelected => Theme.Red;
    }
    sealed class DarkRenderer : ToolStripProfessionalRenderer
    {
        public DarkRenderer() : base(new DarkColors()) { }
        /// <summary>
        /// Draws a one-pixel border in the line colour around the whole strip.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        { using var p = new Pen(Theme.Line); e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1); }
        /// <summary>
        /// A hovered item is filled solid red and every other item gets the field colour.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        { using var b = new SolidBrush(e.Item.Selected ? Theme.Red : Theme.Field);
          e.Graphics.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size)); }
        /// <summary>
        /// Hovered text turns white against the red fill, and other items keep their own colour.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        { e.TextColor = e.Item.Selected ? Color.White : e.Item.ForeColor; base.OnRenderItemText(e); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // The font is not put in a using block because the open menu keeps using it. The Closed
        // handler disposes it.
        var font = Theme.F(10);
        // A new menu is built on every click. MinimumSize makes it at least as wide as the
        // control.
        var menu = new ToolStripDropDownMenu { BackColor = Theme.Field,
            ForeColor = Theme.Text, Renderer = new DarkRenderer(),
            ShowImageMargin = false, Font = font, MinimumSize = new Size(Width, 0) };
        // Once closed, the menu, its items and its font are released; posted, so a clicked item's
        // handler runs first.
        menu.Closed += (_, _) => BeginInvoke(new Action(() => { menu.Dispose(); font.Dispose(); }));
        for (int i = 0; i < Items.Count; i++)
        {
            // A for loop has only one i, so a lambda capturing it would see Items.Count after the
            // loop. Copying it to idx gives each item its own index.
            int idx = i;
            var item = new ToolStripMenuItem(Items[i]) { BackColor = Theme.Field,
                ForeColor = i == _idx ? Theme.Red : Theme.Text,
                Padding = new Padding(4, 5, 4, 5) };
            item.Click += (_, _) => SelectedIndex = idx;
            menu.Items.Add(item);
        }
        // The menu opens directly below the control.
        menu.Show(this, new Point(0, Height));
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; Theme.Smooth(g);
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        using (var b = new SolidBrush(_hot ? Theme.FieldHot : Theme.Field))
            g.FillRectangle(b, 0, 0, Width, Height);
        using var f = Theme.F(10.5f);
        using var tb = new SolidBrush(Theme.Text);
        using var sf = new StringFormat { LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter };
        // The text area leaves 38 px on the right for the arrow, and long entries end in an
        // ellipsis.
        g.DrawString(SelectedText ?? "", f, tb,
            new RectangleF(12, 0, Width - 38, Height), sf);
        using var ap = new Pen(Theme.Dim, 1.6f);
        int ax = Width - 18, ay = Height / 2;
        // Draws an 8 px-wide downward chevron, centred 18 px from the right edge.
        g.DrawLines(ap, [new Point(ax - 4, ay - 2), new Point(ax, ay + 2), new Point(ax + 4, ay - 2)]);
    }
}

/// <summary>The on/off switch, drawn as a box with a red fill rather than a
/// checkbox - square-edged like everything else, and explicit about its state.</summary>
public sealed class Check : Control
{
    bool _on, _hot;
    public bool Checked
    {
        // Assigning the current state returns early, so neither a repaint nor Changed happens.
        get => _on; set { if (_on == value) return; _on = value; Invalidate(); Changed?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler? Changed;
    public Check(string text)
    {
        Text = text; Height = 28; Width = 360; Cursor = Cursors.Hand;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }
    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// A click toggles through the Checked setter, so each click raises Changed.
    /// </summary>
    protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; Theme.Smooth(g);
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        // The 20 px box sits at y = 4, which centres it vertically in the 28 px control.
        var box = new Rectangle(0, 4, 20, 20);
        using (var b = new SolidBrush(_on ? Theme.Red : (_hot ? Theme.FieldHot : Theme.Field)))
            g.FillRectangle(b, box);
        if (_on)
        {
            using var p = new Pen(Color.White, 2.2f);
            g.DrawLines(p, [new Point(5, 14), new Point(9, 18), new Point(16, 9)]);
        }
        using var f = Theme.F(10.5f);
        using var tb = new SolidBrush(Theme.Text);
        g.DrawString(Text, f, tb, 30, 4);
    }
}

/// <summary>A flat track, a red fill, a square thumb. Raises <see cref="Changed"/>
/// only on an actual change, same rule as <see cref="Check"/>/<see cref="Select"/>.</summary>
public sealed class Slider : Control
{
    /// <summary>
    /// These bounds are plain fields, and setting them does not pass Value through the clamp again.
    /// </summary>
    public int Min, Max = 100;
    int _v; bool _drag;
    public int Value
    {
        get => _v;
        // The value is clamped before the comparison. For example, with Max = 100, assigning 150
        // stores 100, and if Value is already 100 no event is raised.
        set { value = Math.Clamp(value, Min, Max); if (value == _v) return; _v = value; Invalidate(); Changed?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler? Changed;

    public Slider() { Height = 30; Width = 280; Cursor = Cursors.Hand;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); }

    void Set(int x)
    {
        // Maps a pointer x to a value, with an 8 px inset on each side. With Width 280 and x =
        // 144, the fraction is 136/264 ≈ 0.515, which gives Value = 52 on 0..100. Positions beyond
        // either end clamp to Min or Max.
        Value = Min + (int)Math.Round((Max - Min) * Math.Clamp((double)(x - 8) / (Width - 16), 0, 1));
    }
    protected override void OnMouseDown(MouseEventArgs e) { _drag = true; Set(e.X); base.OnMouseDown(e); }
    /// <summary>
    /// Values track the pointer only between a mouse-down and the next mouse-up.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { if (_drag) Set(e.X); base.OnMouseMove(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _drag = false; base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; Theme.Smooth(g);
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        int track = Height / 2;
        // This is the inverse of Set: value 52 gives 8 + 264 × 52 / 100 ≈ 145.3. Math.Max(1, …)
        // keeps the division defined when Min equals Max.
        float tx = 8 + (float)((Width - 16) * (_v - Min)) / Math.Max(1, Max - Min);
        using (var trough = new SolidBrush(Theme.Field)) g.FillRectangle(trough, 8, track - 2, Width - 16, 4);
        using (var fill = new SolidBrush(Theme.Red)) g.FillRectangle(fill, 8, track - 2, tx - 8, 4);
        using var knob = new SolidBrush(Color.White);
        // The 8 px thumb is centred on the fill's end.
        g.FillRectangle(knob, tx - 4, track - 9, 8, 18);
    }
}

/// <summary>Section header: red rule + uppercase caption.</summary>
public sealed class Heading : Control
{
    public Heading(string text)
    {
        Text = text; Height = 34; Width = 400;
        // With a transparent BackColor, and no Clear in OnPaint, the parent's surface shows behind
        // the rule and caption.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; Theme.Smooth(g);
        using (var rule = new SolidBrush(Theme.Red))
            g.FillRectangle(rule, 0, 2, 3, 28);
        using var f = Theme.Semi(11.5f);
        using var b = new SolidBrush(Theme.Text);
        // The caption is upper-cased at paint time, while Text keeps its original casing.
        g.DrawString(Text.ToUpperInvariant(), f, b, 16, 5);
    }
}

/// <summary>TextBox with the theme's own surface: square corners and an internal gutter.
/// The native TextBox is wrapped borderless in a field-coloured panel; callers keep
/// <see cref="Text"/> and <see cref="MaxLength"/>.</summary>
public sealed class DarkText : Panel
{
    readonly TextBox _t;
    public DarkText()
    {
        // The native box has no border and matches the panel's colour, so the panel supplies the
        // visible square edges.
        _t = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Field,
            ForeColor = Theme.Text, Font = Theme.F(11) };
        Height = 38; Width = 230;
        BackColor = Theme.Field;
        Padding = new Padding(10, 0, 10, 0);
        Controls.Add(_t);
        // A y of 9 centres the single-line box in the 38 px panel. Width minus 20 leaves a 10 px
        // gutter on each side.
        _t.Location = new Point(10, 9); _t.Width = Width - 20;
        // Reapplies the gutter on every resize, so the inner box grows with the panel.
        Resize += (_, _) => _t.Width = Width - 20;
    }
    /// <summary>
    /// Text is forwarded to the inner box, so reads and writes go to the edited text rather than
    /// the panel's own Text.
    /// </summary>
    public override string Text { get => _t.Text; set => _t.Text = value; }
    public int MaxLength { get => _t.MaxLength; set => _t.MaxLength = value; }
}
