/*
 * Unit tests for the custom controls and for XInputPad. The pad is read from, and its rumble
 * written to, text files named by the ZALRENIX_PAD and ZALRENIX_RUMBLE environment variables.
 */
namespace ZalreNix.Tests;

public class ControlsTests
{
    [Fact]
    public void KeyBoxStoresAKeyButEscAndBareModifiersKeepTheBinding()
    {
        var box = new KeyBox { Vk = (int)Keys.Up };
        int changed = 0;
        box.Changed += (_, _) => changed++;
        // A mouse down puts the box into listening mode; the key that follows is taken as the new
        // binding.
        void Press(Keys k)
        {
            Support.Raise(box, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Support.Raise(box, "OnKeyDown", new KeyEventArgs(k));
        }

        // Escape and bare Shift, Ctrl and Alt each end the listen without changing Vk or raising
        // Changed.
        foreach (var k in new[] { Keys.Escape, Keys.ShiftKey, Keys.ControlKey, Keys.Menu }) Press(k);
        Assert.Equal(((int)Keys.Up, 0), (box.Vk, changed));

        // A key that arrives when the box is not listening is ignored.
        Support.Raise(box, "OnKeyDown", new KeyEventArgs(Keys.A));
        Press(Keys.Q);
        Assert.Equal(((int)Keys.Q, 1), (box.Vk, changed));
    }

    [Fact]
    public void SelectTextReusesOrAppendsAndChangedFiresOnlyOnARealChange()
    {
        var s = new Select();
        s.Items.AddRange(["A", "B"]);
        int changed = 0;
        s.Changed += (_, _) => changed++;

        // Choosing "B" fires Changed once. Choosing "B" again, or setting index 1 directly, is no
        // change and fires nothing.
        s.SelectText("B");
        s.SelectText("B");
        s.SelectedIndex = 1;
        Assert.Equal((1, 1, 2), (s.SelectedIndex, changed, s.Items.Count));

        // Text not in the list is appended as a third item and selected.
        s.SelectText("LT");
        Assert.Equal((2, "LT", 3), (s.SelectedIndex, s.SelectedText, s.Items.Count));
    }

    [Fact]
    public void SliderClampsToItsRange()
    {
        var s = new Slider { Max = 32767 };
        int changed = 0;
        s.Changed += (_, _) => changed++;
        // 40000 clamps to 32767 and fires once. 50000 clamps to the same value, so Changed does
        // not fire again.
        s.Value = 40000;
        s.Value = 50000;
        Assert.Equal((32767, 1), (s.Value, changed));
        s.Value = -5;
        Assert.Equal(0, s.Value);
    }

    /// <summary>
    /// Record order is slot, LX, LY, RX, RY, LT, RT, buttons.
    /// </summary>
    static XInputPad.Snapshot Pad(ushort buttons, float lt = 0, float rt = 0) => new(0, 0, 0, 0, 0, lt, rt, buttons);

    [Fact]
    public void NewlyPressedTakesTheLowestIndexIgnoresHeldInputsAndCountsTriggersOnce()
    {
        // B (8192) and ↑ (1) together: B comes first in ButtonNames.
        Assert.Equal(1, XInputPad.DetectNewlyPressedPhysical(null, Pad(8192 | 1)));
        // B is already held, so only the new ↑ counts, at index 10.
        Assert.Equal(10, XInputPad.DetectNewlyPressedPhysical(Pad(8192), Pad(8192 | 1)));
        Assert.Equal(-1, XInputPad.DetectNewlyPressedPhysical(Pad(4096), Pad(4096)));

        // Trigger indices come after the buttons: 14 for LT, 15 for RT. An LT still held stays -1,
        // while a new RT press is reported even with LT down.
        Assert.Equal(14, XInputPad.DetectNewlyPressedPhysical(Pad(0, lt: 0.5f), Pad(0, lt: 0.6f)));
        Assert.Equal(-1, XInputPad.DetectNewlyPressedPhysical(Pad(0, lt: 0.6f), Pad(0, lt: 0.9f)));
        Assert.Equal(15, XInputPad.DetectNewlyPressedPhysical(Pad(0, lt: 0.9f), Pad(0, lt: 0.9f, rt: 0.56f)));
        // Without a previous reading, a trigger at 0.55 does not count as pressed.
        Assert.Equal(-1, XInputPad.DetectNewlyPressedPhysical(null, Pad(0, lt: 0.55f)));
    }

    [Fact]
    public void ReadFindsTheListedSlotAndScalesItsValues()
    {
        string dir = Support.TempDir(), pad = Path.Combine(dir, "pad.txt");
        Environment.SetEnvironmentVariable("ZALRENIX_PAD", pad);
        Assert.Null(XInputPad.Read());

        // The file line is slot, buttons, LT, RT, LX, LY, RX, RY. LT 51/255 gives 0.2, and sticks
        // are divided by 32767.
        File.WriteAllText(pad, "2 4097 51 255 16384 -32768 32767 0\n");
        var s = XInputPad.Read()!;
        Assert.Equal((2, (ushort)4097), (s.Slot, s.Buttons));
        Assert.Equal([16384 / 32767f, -32768 / 32767f, 1f, 0f, 0.2f, 1f], [s.LX, s.LY, s.RX, s.RY, s.LT, s.RT]);
    }

    [Fact]
    public async Task PulseClampsItsSpeedsAndDurationThenStops()
    {
        string dir = Support.TempDir(), pad = Path.Combine(dir, "pad.txt"), rumble = Path.Combine(dir, "rumble.txt");
        File.WriteAllText(pad, "1 0 0 0 0 0 0 0\n");
        Environment.SetEnvironmentVariable("ZALRENIX_PAD", pad);
        Environment.SetEnvironmentVariable("ZALRENIX_RUMBLE", rumble);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Speed 2 clamps to 65535 and -1 to 0, and a 5 ms duration is lengthened: at least 35 ms
        // must pass before the stop line "1 0 0" is written.
        await XInputPad.PulseAsync(1, 2f, -1f, 5);

        Assert.True(sw.ElapsedMilliseconds >= 35);
        Assert.Equal(["1 65535 0", "1 0 0"], File.ReadAllLines(rumble));
    }
}
