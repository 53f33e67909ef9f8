/*
 * KeyBox is a focusable control that captures one key press as a virtual-key code, and XInputPad
 * polls XInput gamepads and drives their rumble motors. Both XInputPad entry points first call
 * xinput1_4.dll; on DllNotFoundException they set the shared static _use910 flag, and every later
 * read or vibration call goes to xinput9_1_0.dll. Read turns the raw state into a normalized
 * Snapshot, and DetectNewlyPressedPhysical compares two successive snapshots to find the first
 * newly pressed button or trigger.
 */
using System.Runtime.InteropServices;

namespace ZalreNix;

/// Clique e pressione uma tecla para mapeá-la. Esc/modificadores puros cancelam a escuta.
public sealed class KeyBox : Control
{
    private int _vk;
    private bool _listening, _hot;
    /// <summary>
    /// Assigning Vk only repaints; Changed is raised only when a key is captured in OnKeyDown.
    /// </summary>
    public int Vk { get => _vk; set { _vk = value; Invalidate(); } }
    public event EventHandler? Changed;

    public KeyBox()
    {
        Height = 38; Width = 230;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
    }

    /// <summary>
    /// Returning true for every key lets arrows, Tab and Enter reach OnKeyDown instead of being
    /// used for focus navigation.
    /// </summary>
    protected override bool IsInputKey(Keys k) => true;

    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// A click starts listening, and losing focus below stops it without changing the key.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); _listening = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnLostFocus(EventArgs e) { _listening = false; Invalidate(); base.OnLostFocus(e); }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (!_listening) return;
        e.SuppressKeyPress = true; e.Handled = true;
        Keys k = e.KeyCode;
        // Esc and bare Shift, Ctrl or Alt (Menu) end listening but keep the old key.
        if (k != Keys.Escape && k != Keys.None && k != Keys.ShiftKey && k != Keys.ControlKey && k != Keys.Menu)
        { _vk = (int)k; Changed?.Invoke(this, EventArgs.Empty); }
        _listening = false;
        Invalidate();
    }

    /// <summary>
    /// Keys without a listed label fall back to the enum name, for example Keys.F5 gives "F5".
    /// </summary>
    public static string NameOf(int vk) => ((Keys)vk) switch
    {
        Keys.Left => "Seta ←",
        Keys.Up => "Seta ↑",
        Keys.Right => "Seta →",
        Keys.Down => "Seta ↓",
        Keys.Enter => "Enter",
        Keys.Escape => "Esc",
        Keys.Space => "Espaço",
        Keys.Tab => "Tab",
        Keys.Back => "Backspace",
        Keys.ShiftKey => "Shift",
        Keys.ControlKey => "Ctrl",
        Keys.LShiftKey => "Shift esq.",
        Keys.RShiftKey => "Shift dir.",
        Keys.LControlKey => "Ctrl esq.",
        Keys.RControlKey => "Ctrl dir.",
        var other => other.ToString(),
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        // Clearing with the parent's colour keeps the area around the fill in the surrounding
        // background.
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        var back = _listening ? Theme.Red : _hot ? Theme.FieldHot : Theme.Field;
        using (var fill = new SolidBrush(back)) g.FillRectangle(fill, 0, 0, Width, Height);
        string txt = _listening ? "Pressione uma tecla…" : NameOf(_vk);
        using var f = Theme.F(10.5f);
        using var brush = new SolidBrush(_listening ? Color.White : Theme.Text);
        using var sf = new StringFormat { LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Center };
        g.DrawString(txt, f, brush, new RectangleF(0, 0, Width, Height), sf);
    }
}

// ------------------------------------------------------------------ XInput (gamepad nativo, múltiplos controles)

public static class XInputPad
{
    /// <summary>
    /// Sticks are roughly -1..1, triggers 0..1, and Buttons is the raw bitmask that ButtonNames
    /// decodes.
    /// </summary>
    public sealed record Snapshot(int Slot, float LX, float LY, float RX, float RY, float LT, float RT, ushort Buttons);

    [StructLayout(LayoutKind.Sequential)]
    private struct Gamepad { public ushort Buttons; public byte LeftTrigger, RightTrigger; public short LX, LY, RX, RY; }
    [StructLayout(LayoutKind.Sequential)]
    private struct State { public uint PacketNumber; public Gamepad Pad; }
    [StructLayout(LayoutKind.Sequential)]
    private struct Vibration { public ushort LeftMotorSpeed; public ushort RightMotorSpeed; }

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")] private static extern uint GetState14(uint index, out State state);
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")] private static extern uint GetState910(uint index, out State state);
    [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")] private static extern uint SetState14(uint index, ref Vibration vib);
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputSetState")] private static extern uint SetState910(uint index, ref Vibration vib);

    private static bool _use910;

    public static void SetVibration(int slot, float leftMotor, float rightMotor)
    {
        // The cast to uint also rejects negative slots, so only slots 0 to 3 are accepted.
        if ((uint)slot > 3) return;
        var v = new Vibration
        {
            LeftMotorSpeed = (ushort)(Math.Clamp(leftMotor, 0f, 1f) * 65535),
            RightMotorSpeed = (ushort)(Math.Clamp(rightMotor, 0f, 1f) * 65535)
        };
        try
        {
            if (_use910) SetState910((uint)slot, ref v);
            else SetState14((uint)slot, ref v);
        }
        catch (DllNotFoundException)
        {
            if (_use910) return;
            _use910 = true;
            // Any exception from the fallback library is swallowed, so a missing DLL never leaves
            // this method.
            try { SetState910((uint)slot, ref v); } catch { }
        }
    }

    public static async Task PulseAsync(int slot, float leftMotor, float rightMotor, int durationMs)
    {
        SetVibration(slot, leftMotor, rightMotor);
        // The delay is clamped: 10 ms becomes 40 and 5000 becomes 1500; the motors are then
        // switched off.
        await Task.Delay(Math.Clamp(durationMs, 40, 1500));
        SetVibration(slot, 0f, 0f);
    }

    public static readonly (ushort Mask, string Name)[] ButtonNames =
    {
        (4096, "A"), (8192, "B"), (16384, "X"), (32768, "Y"),
        (256, "LB"), (512, "RB"), (64, "LS"), (128, "RS"),
        (16, "Start"), (32, "Back"),
        (1, "↑"), (2, "↓"), (4, "←"), (8, "→"),
    };

    /// <summary>
    /// The position in this array matches the index in ButtonNames, which is what
    /// DetectNewlyPressedPhysical returns.
    /// </summary>
    private static readonly ushort[] PhysMasks = ButtonNames.Select(b => b.Mask).ToArray();

    public static int DetectNewlyPressedPhysical(Snapshot? prev, Snapshot cur)
    {
        ushort prevB = prev?.Buttons ?? 0;
        // Only bits that are set now but were clear before count, so a held button is reported
        // once.
        ushort newPressed = (ushort)(cur.Buttons & ~prevB);
        for (int i = 0; i < PhysMasks.Length; i++)
            if ((newPressed & PhysMasks[i]) != 0) return i;
        const float thr = 0.55f;
        // Triggers return 14 and 15, the indices after the 14 buttons. A trigger counts only when
        // it rises past 0.55 (141/255 ≈ 0.553 passes, 140/255 ≈ 0.549 does not).
        if (cur.LT > thr && (prev == null || prev.LT <= thr)) return 14;
        if (cur.RT > thr && (prev == null || prev.RT <= thr)) return 15;
        return -1;
    }

    /// Lê o primeiro gamepad conectado (slots 0‑3).
    public static Snapshot? Read()
    {
        for (uint i = 0; i < 4; i++)
        {
            State st;
            uint r;
            try { r = _use910 ? GetState910(i, out st) : GetState14(i, out st); }
            catch (DllNotFoundException)
            {
                // If xinput9_1_0 is missing as well, no pad can be read. Otherwise the method
                // retries with the fallback, starting again at slot 0.
                if (_use910) return null;
                _use910 = true;
                return Read();
            }
            // A nonzero result means this slot returned no state, so the next slot is tried.
            if (r != 0) continue;
            var p = st.Pad;
            // Sticks are divided by 32767, so -32768 maps slightly below -1.
            return new Snapshot((int)i, p.LX / 32767f, p.LY / 32767f, p.RX / 32767f, p.RY / 32767f,
                p.LeftTrigger / 255f, p.RightTrigger / 255f, p.Buttons);
        }
        return null;
    }
}
