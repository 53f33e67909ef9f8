/*
 * Builds the launcher window and keeps its controls in step with settings.ini. The constructor
 * lays out both pages and restores the saved values, and only then attaches the Changed handlers
 * that save. As a result, loading never writes a half-restored file, and every later edit rewrites
 * the whole file. A 30 ms timer polls the pad through ReadPad, which compares each snapshot with
 * the previous one held in _last. InstallAsync hands the package to GameFiles.Install on a worker
 * thread and reports back through Progress. Closing the form cancels that work, stops polling and
 * saves once more.
 */
using System.Drawing.Imaging;

namespace ZalreNix;

/// <summary>The launcher window: a sidebar of pages, "Jogo" installs the game and "Direção"
/// binds the driving actions to keys and pad inputs. Settings live in settings.ini.</summary>
public sealed class MainForm : Form
{
    /// <summary>The driving actions with their default key and pad input.</summary>
    static readonly (string Name, Keys Key, string Pad)[] Actions =
    {
        ("Acelerar", Keys.Up, "RT"), ("Frear", Keys.Down, "LT"), ("Esquerda", Keys.Left, "←"),
        ("Direita", Keys.Right, "→"), ("Freio de mão", Keys.Space, "A"),
    };

    /// <summary>
    /// Index order of DetectNewlyPressedPhysical: the buttons, then 14 for LT and 15 for RT.
    /// </summary>
    static readonly string[] PadInputs = XInputPad.ButtonNames.Select(b => b.Name).Concat(["LT", "RT"]).ToArray();

    readonly NavItem[] _nav;
    readonly Panel[] _pages;
    readonly DarkText _folder = new() { Location = new Point(40, 90), Width = 520, MaxLength = 260 };
    readonly FlatBtn _browse = new("Procurar…") { Location = new Point(570, 90) };
    readonly FlatBtn _install = new("INSTALAR", true) { Location = new Point(40, 146), Width = 680, Height = 56 };
    readonly Label _installStatus = new() { Location = new Point(40, 218), Size = new Size(680, 60), ForeColor = Theme.Dim, Font = Theme.F(11) };
    readonly FlatBtn _keyTab = new("Teclado") { Location = new Point(40, 36) };
    readonly FlatBtn _padTab = new("Controle") { Location = new Point(200, 36) };
    readonly Panel _keyPage = new() { Location = new Point(40, 96), Size = new Size(680, 520) };
    readonly Panel _padPage = new() { Location = new Point(40, 96), Size = new Size(680, 520) };
    readonly KeyBox[] _keys;
    readonly Select[] _pads;
    readonly PadView _padView = new() { Size = new Size(680, 170) };
    /// <summary>
    /// Slider clamps Value to 0..Max, so the dead zone runs from 0 to 32767, the scale that Read
    /// divides stick values by.
    /// </summary>
    readonly Slider _deadzone = new() { Location = new Point(220, 184), Width = 230, Max = 32767 };
    readonly Check _vibration = new("Vibração") { Location = new Point(470, 189), Width = 100 };
    readonly FlatBtn _testVibration = new("Testar vibração") { Location = new Point(570, 184), Width = 110 };
    readonly Label _padStatus = new() { Location = new Point(0, 480), Size = new Size(680, 30), ForeColor = Theme.Text, Font = Theme.F(11) };
    /// <summary>
    /// 30 ms gives about 33 pad reads a second.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 };
    /// <summary>
    /// Cancelled on close so an install still running on the worker stops.
    /// </summary>
    readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Previous pad reading. It is null while no pad answers, and the next reading then treats
    /// every held input as newly pressed.
    /// </summary>
    XInputPad.Snapshot? _last;
    /// <summary>
    /// Kept across ticks so the status still names an input after it is released.
    /// </summary>
    string _lastPressed = "";

    /// <summary>
    /// On Linux, ApplicationData follows XDG_CONFIG_HOME, which is how the tests redirect this
    /// file.
    /// </summary>
    static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalreNix", "settings.ini");

    public MainForm(int tab)
    {
        Text = "ZalreNix";
        BackColor = Theme.Bg;
        ClientSize = new Size(960, 640);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;

        var side = new Panel { Location = Point.Empty, Size = new Size(200, 640), BackColor = Theme.Side };
        _nav = [new NavItem { Number = "01", Caption = "Jogo" }, new NavItem { Number = "02", Caption = "Direção" }];
        _pages = [new Panel(), new Panel()];
        for (int i = 0; i < _pages.Length; i++)
        {
            // A per-iteration copy: the lambda must not capture the shared loop variable, which
            // would be 2 by the time any click runs.
            int page = i;
            // Item i sits at y = 40 + 44·i with height 40, leaving a 4 px gap. Its page fills the
            // 760 px to the right of the 200 px sidebar.
            _nav[i].SetBounds(0, 40 + i * 44, 200, 40);
            _nav[i].Click += (_, _) => ShowPage(page);
            side.Controls.Add(_nav[i]);
            _pages[i].SetBounds(200, 0, 760, 640);
            _pages[i].BackColor = Theme.Bg;
        }
        Controls.Add(side);
        Controls.AddRange(_pages);

        // Page "Jogo".
        _pages[0].Controls.AddRange([new Heading("Instalação") { Location = new Point(40, 36) },
            _folder, _browse, _install, _installStatus]);
        _browse.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog { SelectedPath = _folder.Text };
            if (dlg.ShowDialog(this) == DialogResult.OK) _folder.Text = dlg.SelectedPath;
        };
        // The package comes from the file dialog. The target folder is whatever the text box holds
        // when InstallAsync starts.
        _install.Click += async (_, _) =>
        {
            using var dlg = new OpenFileDialog { Filter = "Pacote do jogo (*.zip)|*.zip" };
            if (dlg.ShowDialog(this) == DialogResult.OK) await InstallAsync(dlg.FileName);
        };

        // Page "Direção", with a sub-tab for the keyboard and one for the pad.
        _pages[1].Controls.AddRange([_keyTab, _padTab, _keyPage, _padPage]);
        _keyTab.Click += (_, _) => SelectDriveTab(0);
        _padTab.Click += (_, _) => SelectDriveTab(1);
        _keys = new KeyBox[Actions.Length];
        _pads = new Select[Actions.Length];
        _padPage.Controls.AddRange([_padView, Caption("Zona morta", 0, 190), _deadzone, _vibration, _testVibration]);
        for (int i = 0; i < Actions.Length; i++)
        {
            _keys[i] = new KeyBox { Location = new Point(220, i * 50) };
            _keyPage.Controls.AddRange([Caption(Actions[i].Name, 0, i * 50 + 8), _keys[i]]);
            _pads[i] = new Select { Location = new Point(220, 240 + i * 46) };
            _pads[i].Items.AddRange(PadInputs);
            _padPage.Controls.AddRange([Caption(Actions[i].Name, 0, 248 + i * 46), _pads[i]]);
        }
        _padPage.Controls.Add(_padStatus);
        // Uses the slot of the last reading, or slot 0 with no pad. It runs both motors at full
        // speed for 300 ms, and the task is discarded so the click returns at once.
        _testVibration.Click += (_, _) => _ = XInputPad.PulseAsync(_last?.Slot ?? 0, 1f, 1f, 300);

        LoadSettings();
        // Set by hand because the Changed handlers that normally copy these values are not
        // attached yet.
        _padView.Deadzone = _deadzone.Value;
        _testVibration.Enabled = _vibration.Checked;
        foreach (var k in _keys) k.Changed += (_, _) => SaveSettings();
        foreach (var p in _pads) p.Changed += (_, _) => SaveSettings();
        _deadzone.Changed += (_, _) => { _padView.Deadzone = _deadzone.Value; _padView.Invalidate(); SaveSettings(); };
        _vibration.Changed += (_, _) => { _testVibration.Enabled = _vibration.Checked; SaveSettings(); };
        // Cancel first so an install in progress stops. Stop the timer so no read runs against a
        // closing form. Then save the final state.
        FormClosed += (_, _) => { _closing.Cancel(); _timer.Stop(); SaveSettings(); };

        _timer.Tick += (_, _) => ReadPad();
        _timer.Start();
        ShowPage(tab);
        SelectDriveTab(0);
    }

    static Label Caption(string text, int x, int y)
        => new() { Text = text, Location = new Point(x, y), Size = new Size(200, 24), ForeColor = Theme.Text, Font = Theme.F(11) };

    /// <summary>Shows page i; an index that names no page shows page 0.</summary>
    void ShowPage(int i)
    {
        // The uint cast turns a negative index into a huge one, so -1 and 7 both fall back to page
        // 0.
        if ((uint)i >= _pages.Length) i = 0;
        for (int p = 0; p < _pages.Length; p++) { _pages[p].Visible = p == i; _nav[p].Selected = p == i; }
    }

    /// <summary>Shows the sub-tab of "Direção": 0 Teclado, 1 Controle.</summary>
    public void SelectDriveTab(int i)
    {
        // Any value other than 1 shows the keyboard sub-tab.
        _keyPage.Visible = i != 1; _padPage.Visible = i == 1;
        _keyTab.Primary = i != 1; _padTab.Primary = i == 1;
        _keyTab.Invalidate(); _padTab.Invalidate();
    }

    /// <summary>
    /// Installs the package into the typed folder off the UI thread; the label follows the
    /// progress and ends on the result, or on the error in red.
    /// </summary>
    internal async Task InstallAsync(string zipPath)
    {
        // Both buttons stay disabled until the finally block, so a second install cannot start
        // while one is running.
        _install.Enabled = _browse.Enabled = false;
        _installStatus.ForeColor = Theme.Dim;
        // Progress is created here on the UI thread, so its reports are posted back to that thread
        // and can set the label.
        var progress = new Progress<string>(s => _installStatus.Text = s);
        // Read now on the UI thread; the worker must not touch the text box.
        string folder = _folder.Text;
        try
        {
            var r = await Task.Run(() => GameFiles.Install(zipPath, folder, progress, _closing.Token));
            // An empty version string is shown as "desconhecida".
            _installStatus.Text = $"Instalado em {r.AppDir}, versão {(r.Version == "" ? "desconhecida" : r.Version)}";
            // Green when VersionOk, amber when the version is missing or not accepted.
            _installStatus.ForeColor = r.VersionOk ? Theme.Green : Theme.Amber;
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation or a bad folder, ends here with the exception's
            // message.
            _installStatus.Text = ex.Message;
            _installStatus.ForeColor = Theme.Red;
        }
        finally { _install.Enabled = _browse.Enabled = true; }
    }

    /// <summary>
    /// Puts the pad's state into the view and names the last newly pressed input in the status.
    /// </summary>
    void ReadPad()
    {
        var cur = XInputPad.Read();
        _padView.Snapshot = cur;
        _padView.Invalidate();
        // With no pad the status drops the last-pressed name from view, but _lastPressed itself is
        // kept.
        if (cur is null) _padStatus.Text = "Nenhum controle conectado";
        else
        {
            // Index into PadInputs, or -1 when nothing went from released to pressed since the
            // last tick.
            int i = XInputPad.DetectNewlyPressedPhysical(_last, cur);
            if (i >= 0) _lastPressed = PadInputs[i];
            // Slot is zero-based. For example, slot 0 with A last pressed shows "Controle 1  ·
            // A".
            _padStatus.Text = $"Controle {cur.Slot + 1}" + (_lastPressed == "" ? "" : $"  ·  {_lastPressed}");
        }
        // Stored even when null, so a reconnected pad starts from "nothing held".
        _last = cur;
    }

    /// <summary>Reads settings.ini; a missing file or line keeps the default.</summary>
    void LoadSettings()
    {
        var s = new Dictionary<string, string>();
        if (File.Exists(SettingsPath))
            foreach (var line in File.ReadAllLines(SettingsPath))
            {
                // The split is at the first '=', so values may contain '='. Lines with no '=' or
                // an empty key are skipped, and a repeated key keeps its last value.
                int eq = line.IndexOf('=');
                if (eq > 0) s[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        string Get(string key, string def) => s.TryGetValue(key, out var v) ? v : def;
        // An unparseable number falls back to the default, the same as a missing one.
        int Num(string key, int def) => int.TryParse(Get(key, ""), out var n) ? n : def;

        _folder.Text = Get("folder", "");
        _deadzone.Value = Num("deadzone", 5500);
        // Only the exact text "True", which is what SaveSettings writes for a checked box, turns
        // vibration on. A missing line also means on.
        _vibration.Checked = Get("vibration", "True") == "True";
        for (int i = 0; i < Actions.Length; i++)
        {
            // Keys are stored as their integer virtual-key value, for example 38 for Up.
            _keys[i].Vk = Num("key." + Actions[i].Name, (int)Actions[i].Key);
            _pads[i].SelectText(Get("pad." + Actions[i].Name, Actions[i].Pad));
        }
    }

    void SaveSettings()
    {
        // The whole file is rewritten from the controls each time. Booleans are written as "True"
        // or "False".
        var lines = new List<string> { "folder=" + _folder.Text, "deadzone=" + _deadzone.Value, "vibration=" + _vibration.Checked };
        for (int i = 0; i < Actions.Length; i++)
        {
            lines.Add($"key.{Actions[i].Name}={_keys[i].Vk}");
            lines.Add($"pad.{Actions[i].Name}={_pads[i].SelectedText}");
        }
        // Creates the ZalreNix folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllLines(SettingsPath, lines);
    }

    /// <summary>
    /// Saves the client area as a PNG. Under Mono DrawToBitmap clips to the control's Bounds and
    /// leaves out its children, so rather than the off-screen form itself each visible control is
    /// drawn in turn at its place in the client area.
    /// </summary>
    public void SaveShot(string path)
    {
        using var bmp = new Bitmap(ClientSize.Width, ClientSize.Height);
        // The Graphics is disposed before drawing starts, and the cleared background shows
        // wherever no control paints.
        using (var g = Graphics.FromImage(bmp)) g.Clear(Theme.Bg);
        Draw(this, Point.Empty);
        bmp.Save(path, ImageFormat.Png);

        void Draw(Control parent, Point at)
        {
            foreach (Control c in parent.Controls)
                if (c.Visible)
                {
                    // Each child's rectangle is its Location offset by its parent's place in the
                    // client area. For example, the pad sub-page at (40,96) inside the page at
                    // (200,0) lands at (240,96), and the PadView at its origin draws there too.
                    var r = new Rectangle(at + (Size)c.Location, c.Size);
                    c.DrawToBitmap(bmp, r);
                    Draw(c, r.Location);
                }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not a child control, so disposing the Controls collection would not reach
        // it.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
