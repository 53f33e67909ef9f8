/*
 * Drives real MainForm instances: page switching, screenshots, settings round trips, install
 * reporting and the pad sub-tab. Each test gets a fresh temporary config folder and no pad until
 * it points ZALRENIX_PAD at a file itself.
 */
namespace ZalreNix.Tests;

/// <summary>The window as Program creates it, with its settings in a temporary folder.</summary>
public class MainFormTests
{
    public MainFormTests()
    {
        // A new config home per test gives each test its own settings.ini.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Support.TempDir());
        Environment.SetEnvironmentVariable("ZALRENIX_PAD", null);
    }

    /// <summary>Shown off-screen, as `--shot` places it.</summary>
    static MainForm Shown(int tab)
    {
        // Shown far off-screen so painting happens without a visible window.
        var f = new MainForm(tab) { StartPosition = FormStartPosition.Manual, Location = new Point(-3000, 0) };
        f.Show();
        return f;
    }

    [Fact]
    public void NavItemsSwitchPagesAndABadTabOpensTheFirst()
    {
        // Tab 7 names no page, so the window opens on page 0, the one holding the folder text box.
        using var f = Shown(7);
        var nav = Support.All(f).OfType<NavItem>().ToArray();
        Assert.True(nav[0].Selected);
        Assert.True(Support.All(f).OfType<DarkText>().Single().Parent!.Visible);

        Support.Raise(nav[1], "OnClick", EventArgs.Empty);

        Assert.Equal([false, true], nav.Select(n => n.Selected));
        Assert.False(Support.All(f).OfType<DarkText>().Single().Parent!.Visible);
        // The PadView's parent is the pad sub-page, whose parent is page "Direção".
        Assert.True(Support.All(f).OfType<PadView>().Single().Parent!.Parent!.Visible);
    }

    [Fact]
    public void ShotShowsThePageAndSubTab()
    {
        string png = Path.Combine(Support.TempDir(), "shot.png");
        using (var f = Shown(1))
        {
            f.SelectDriveTab(1);
            // Lets the queued painting and layout run before the shot is taken.
            Support.Pump(200);
            f.SaveShot(png);
        }
        using var bmp = new Bitmap(png);
        Assert.Equal(new Size(960, 640), bmp.Size);
        // Inside the PadView of the Controle sub-tab, over the page's background.
        Assert.Equal(Color.FromArgb(24, 26, 31).ToArgb(), bmp.GetPixel(250, 106).ToArgb());
        Assert.Equal(Theme.Bg.ToArgb(), bmp.GetPixel(230, 106).ToArgb());
    }

    [Fact]
    public void BindingsAreSavedAndReadBackByANewWindow()
    {
        // The window is never shown. Each edit below reaches the file through its control's
        // Changed handler, which calls SaveSettings.
        using (var f = new MainForm(1))
        {
            var key = Support.All(f).OfType<KeyBox>().First();
            Support.Raise(key, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Support.Raise(key, "OnKeyDown", new KeyEventArgs(Keys.W));
            // The last Select is the pad binding of "Freio de mão".
            Support.All(f).OfType<Select>().Last().SelectText("Y");
            Support.All(f).OfType<Slider>().Single().Value = 9000;
            Support.All(f).OfType<Check>().Single().Checked = false;
        }
        using var again = new MainForm(1);
        Assert.Equal((int)Keys.W, Support.All(again).OfType<KeyBox>().First().Vk);
        // The untouched second action keeps its default, Down.
        Assert.Equal((int)Keys.Down, Support.All(again).OfType<KeyBox>().ElementAt(1).Vk);
        Assert.Equal("Y", Support.All(again).OfType<Select>().Last().SelectedText);
        Assert.Equal(9000, Support.All(again).OfType<PadView>().Single().Deadzone);
        // Vibration saved as off leaves the test button disabled on load.
        Assert.False(Support.All(again).OfType<FlatBtn>().Single(b => b.Text == "Testar vibração").Enabled);
    }

    static Label InstallLabel(MainForm f, string zip, string folder)
    {
        var text = Support.All(f).OfType<DarkText>().Single();
        text.Text = folder;
        // RunUntilDone runs the install and its progress callbacks to completion on this thread.
        // The label is the only Label on page "Jogo".
        QueueContext.RunUntilDone(() => f.InstallAsync(zip));
        return Support.All(text.Parent!).OfType<Label>().Single();
    }

    [Fact]
    public void InstallShowsTheResultOrTheErrorInItsColour()
    {
        string dir = Support.TempDir();
        using var f = new MainForm(0);

        string zip = Support.Zip(dir, ("Jogo/jogo.exe", File.ReadAllBytes(Support.Exe)));
        var label = InstallLabel(f, zip, Path.Combine(dir, "jogo"));
        Assert.Contains(Path.Combine(dir, "jogo", "Jogo"), label.Text);
        Assert.Equal(Theme.Green, label.ForeColor);

        // A package with no exe still installs but ends amber.
        label = InstallLabel(f, Support.Zip(Support.TempDir(), ("leia.txt", [1])), Path.Combine(dir, "outro"));
        Assert.Equal(Theme.Amber, label.ForeColor);

        // An empty folder makes Install throw, so the error shows in red and the finally block
        // re-enables every button.
        label = InstallLabel(f, zip, "");
        Assert.Equal(Theme.Red, label.ForeColor);
        Assert.NotEmpty(label.Text);
        Assert.True(Support.All(f).OfType<FlatBtn>().All(b => b.Enabled));
    }

    [Fact]
    public void PadTabFollowsThePadAndTestsVibration()
    {
        string dir = Support.TempDir(), pad = Path.Combine(dir, "pad.txt"), rumble = Path.Combine(dir, "rumble.txt");
        // Slot 0, nothing pressed, RT full, and LX 16384, which reads as about 0.5.
        File.WriteAllText(pad, "0 0 0 255 16384 0 0 0\n");
        Environment.SetEnvironmentVariable("ZALRENIX_PAD", pad);
        Environment.SetEnvironmentVariable("ZALRENIX_RUMBLE", rumble);
        using var f = Shown(1);
        f.SelectDriveTab(1);
        Support.Pump(150);
        // Button bit 4096 appears between ticks, and the status names it as A.
        File.WriteAllText(pad, "0 4096 0 255 16384 0 0 0\n");
        Support.Pump(150);

        Assert.Equal(0.5f, Support.All(f).OfType<PadView>().Single().Snapshot!.LX, 3);
        // The pad status is added to the pad sub-page after every other Label.
        var status = Support.All(f).OfType<Label>().Last();
        Assert.StartsWith("Controle 1", status.Text);
        Assert.EndsWith("A", status.Text);

        var test = Support.All(f).OfType<FlatBtn>().Single(b => b.Text == "Testar vibração");
        // The click pulses slot 0, the slot of the last reading, for 300 ms. Waiting 500 ms lets
        // the stop line be written before the file is read.
        QueueContext.RunUntilDone(() => { Support.Raise(test, "OnClick", EventArgs.Empty); return Task.Delay(500); });
        Assert.Equal(["0 65535 65535", "0 0 0"], File.ReadAllLines(rumble));
    }
}
