/*
 * Shows a borderless, topmost overlay that lights lamps over a background picture while device
 * buttons are pressed. A background thread, started from OnLoad, samples every button getter about
 * once per millisecond. It turns rising edges into timed lamp stretches and per-ring step queues,
 * then builds a snapshot of what should be lit. Only when that snapshot differs from the previous
 * one does it post the new state to the UI thread with BeginInvoke. The UI thread then sets the
 * Puls1 and Puls2 indicator panels and the rotary flags that OnPaint draws. Closing the form sets
 * a stop flag that ends the loop.
 */
using System.Runtime.InteropServices;

namespace SimConnect3;

/// <summary>
/// Borderless overlay: shows indicator lamps for the buttons of the connected devices.
/// Puls1 → 12 lamps at the left, Puls2 → 12 lamps at the right.
/// Rotary devices: 8 rotaries with 3 rings and a fill each, drawn over the shared background.
/// </summary>
internal class DevicesTestForm : Form
{
    // ── Overlay drag ─────────────────────────────────────────────────────────
    private const int WM_NCLBUTTONDOWN = 0xA1;
    /// <summary>
    /// Sent together with WM_NCLBUTTONDOWN, this value makes a click count as a click on a title
    /// bar, which the borderless form does not have; see the MouseDown handler.
    /// </summary>
    private const int HTCAPTION        = 0x2;

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern int SendMessage(nint hWnd, int Msg, int wParam, int lParam);

    /// <summary>
    /// Lime marks a short press or the green fill, DodgerBlue marks a held long press, the blue
    /// fill or the Gy ring, and Orange marks the outer ring.
    /// </summary>
    private static readonly Color ColLime   = Color.Lime;
    private static readonly Color ColBlue   = Color.DodgerBlue;
    private static readonly Color ColOrange = Color.Orange;

    // ── Rotary device geometry ───────────────────────────────────────────────
    private static RotaryRects MakeRects(int bx, int by) => new()
    {
        Inner  = new Rectangle(189 + bx,  53 + by, 40, 40),
        Gy     = new Rectangle(181 + bx,  45 + by, 56, 56),
        Orange = new Rectangle(173 + bx,  37 + by, 72, 72),
    };

    /// <summary>
    /// Coordinates are in background-image pixels. Each rotary gets three concentric circles
    /// centred at (209 + bx, 73 + by) with diameters 40, 56 and 72. For example, the Gy rect
    /// spanning x 181..237 shares its centre with the inner rect spanning 189..229. Indices 0..3
    /// form the top row from left to right. Indices 4..6 sit under columns 2..4 and index 7 under
    /// column 1, matching the getter rows T2R2, T2R3, T2R4 and T2GC.
    /// </summary>
    private static readonly RotaryRects[] _rects =
    {
        MakeRects(0, 0),    MakeRects(Rot2OffsetX, 0),   MakeRects(Rot3OffsetX, 0),   MakeRects(Rot4OffsetX, 0),
        MakeRects(Rot2OffsetX, T2GCOffsetY), MakeRects(Rot3OffsetX, T2GCOffsetY), MakeRects(Rot4OffsetX, T2GCOffsetY), MakeRects(0, T2GCOffsetY),
    };

    /// <summary>
    /// Column and row offsets in image pixels. Because they are const, the static initializer above
    /// can use them even though they are declared after it.
    /// </summary>
    private const int Rot2OffsetX = 126;
    private const int Rot3OffsetX = 253;
    private const int Rot4OffsetX = 380;
    private const int T2GCOffsetY = 150;

    // Getters per rotary. Order: [fill green, fill blue, inner CW, inner CCW, Gy CW, Gy CCW, orange CW, orange CCW].
    private readonly Func<bool>[][] _rotGetters;

    // T2 R4 B34..B38 getters: B34..B37 also drive the inner and Gy rings of rotary 6, B38 its green fill.
    private readonly Func<bool> _getT2R4_B34;
    private readonly Func<bool> _getT2R4_B35;
    private readonly Func<bool> _getT2R4_B36;
    private readonly Func<bool> _getT2R4_B37;
    private readonly Func<bool> _getT2R4_B38;
    /// <summary>
    /// Previous samples of B34..B38, used only to find their rising edges in PollLoop.
    /// </summary>
    private bool _prevT2R4B34;
    private bool _prevT2R4B35;
    private bool _prevT2R4B36;
    private bool _prevT2R4B37;
    private bool _prevT2R4B38;

    // ── Devices state ────────────────────────────────────────────────────────
    // Puls1
    private readonly Func<bool>[] _puls1;
    /// <summary>
    /// Long-press getters B13..B24, one per Puls1 lamp in the same order. While one is held, its
    /// lamp stays lit and turns blue.
    /// </summary>
    private readonly Func<bool>[] _puls1Sec;
    /// <summary>
    /// Indicator panels, created in the constructor at fixed image coordinates and scaled in
    /// ApplyDpiScale.
    /// </summary>
    private readonly Panel[]  _indB1 = new Panel[12];
    /// <summary>
    /// Per-lamp expiry in DateTime ticks (100 ns) until which a short press keeps its lamp lit.
    /// Zero, or any past tick, means off.
    /// </summary>
    private readonly long[]   _puls1Until = new long[12];
    /// <summary>
    /// Raw Puls1 button states from the previous pass, used for rising-edge detection.
    /// </summary>
    private readonly bool[]   _prevPuls1     = new bool[12];
    /// <summary>
    /// Lit and long-press states from the previous pass. PollLoop compares against them so the UI
    /// is only touched on a change.
    /// </summary>
    private readonly bool[]   _prevPuls1Comb = new bool[12];
    private readonly bool[]   _prevPuls1Long = new bool[12];

    // Puls2
    private readonly Func<bool>[] _puls2;
    private readonly Panel[]   _indP2      = new Panel[12];
    private readonly long[]    _puls2Until = new long[12];
    /// <summary>
    /// Covers p2raw indices 0..24, the buttons that start lamp stretches. The long-press buttons
    /// 25..36 are not edge-tested, so they have no slot here.
    /// </summary>
    private readonly bool[]    _prevP2     = new bool[25];
    private readonly bool[]    _prevPuls2Comb = new bool[12];
    private readonly bool[]    _prevPuls2Long = new bool[12];

    // Rotary
    private readonly RotaryDevice[] _rot = new RotaryDevice[8];
    /// <summary>
    /// Indexed by rotary (0..7) and ring (0 inner, 1 Gy, 2 orange). Holds the count of clockwise
    /// steps queued but not yet shown.
    /// </summary>
    private readonly int[,]  _semCwQ   = new int[8, 3];
    /// <summary>
    /// Same layout, holding the count of queued counter-clockwise steps.
    /// </summary>
    private readonly int[,]  _semCcwQ  = new int[8, 3];
    /// <summary>
    /// Ring step state: 0 idle, 1 half ring lit, 2 dark gap before the next step.
    /// </summary>
    private readonly int[,]  _semState = new int[8, 3];
    /// <summary>
    /// Direction of the step being shown. True lights the right half of the ring, false the left
    /// half.
    /// </summary>
    private readonly bool[,] _semCw    = new bool[8, 3];
    /// <summary>
    /// Tick at which the current state 1 or state 2 ends.
    /// </summary>
    private readonly long[,] _semUntil = new long[8, 3];

    /// <summary>
    /// Ratio of the screen's horizontal DPI to 96, read in OnLoad.
    /// </summary>
    private float _dpiScale = 1f;

    // ── State ────────────────────────────────────────────────────────────────
    private readonly Thread _pollThread;
    /// <summary>
    /// Set by OnFormClosed on the UI thread and read by PollLoop on every pass. It is volatile so
    /// the loop sees the change.
    /// </summary>
    private volatile bool   _stop;
    private readonly Func<bool> _showWarning;
    /// <summary>
    /// Warning state last applied on the UI thread and read by OnPaint. _prevWarning is the poll
    /// thread's own copy, used only for change detection.
    /// </summary>
    private bool _warningVisible;
    private bool _prevWarning;
    /// <summary>
    /// GC1 gates rotaries 0..3, GC2 gates rotaries 4..7, and Puls1 and Puls2 gate their lamp sets.
    /// </summary>
    private readonly Func<bool> _isGC1Connected, _isGC2Connected, _isPuls1Connected, _isPuls2Connected;
    private Button _closeButton;

    /// <summary>
    /// Per-rotary state touched by two threads. PollLoop writes the Prev fields and
    /// FillGreenOnUntil. ApplyRotaryToUI writes the other Lit fields on the UI thread, and
    /// DrawRotaryDevice reads them.
    /// </summary>
    private struct RotaryDevice
    {
        /// <summary>
        /// Tick until which the green fill stays lit after a rising edge of the fill button.
        /// </summary>
        public long FillGreenOnUntil;
        /// <summary>
        /// Raw getter values from the last pass, used for edge detection.
        /// </summary>
        public bool PrevFill, PrevInnerCw, PrevInnerCcw, PrevGyCw, PrevGyCcw, PrevOrangeCw, PrevOrangeCcw;
        /// <summary>
        /// The frame produced by the last pass, used to decide whether to post to the UI.
        /// </summary>
        public bool PrevInnerLit, PrevGyLit, PrevOrangeLit, PrevFillGreenLit, PrevFillBlueLit;
        public bool PrevInnerAltLit, PrevGyAltLit, PrevOrangeAltLit;
        /// <summary>
        /// What OnPaint currently draws.
        /// </summary>
        public bool InnerCircleLit, GyCircleLit, OrangeCircleLit, FillGreenLit, FillBlueLit;
        public bool InnerAltCircleLit, GyAltCircleLit, OrangeAltCircleLit;
    }

    private struct RotaryRects
    {
        public Rectangle Inner, Gy, Orange;
    }

    /// <summary>
    /// Snapshot of one rotary's lamps. PollLoop computes it and hands it to the UI thread by value.
    /// </summary>
    private struct RotaryFrame
    {
        public bool Inner, InnerAlt, Gy, GyAlt, Orange, OrangeAlt, FillGreen, FillBlue;
    }

    // ── Constructor ──────────────────────────────────────────────────────────
    public DevicesTestForm(
        Rectangle ownerBounds,
        Func<bool> getRotAIRB1,   Func<bool> getPulsAIRB1,   Func<bool> getPulsAIRB2,
        Func<bool> getPulsAIRB3,  Func<bool> getPulsAIRB4,   Func<bool> getPulsAIRB5,
        Func<bool> getPulsAIRB6,  Func<bool> getPulsAIRB7,   Func<bool> getPulsAIRB8,
        Func<bool> getPulsAIRB9,  Func<bool> getPulsAIRB10,  Func<bool> getPulsAIRB11,
        Func<bool> getPulsAIRB12, Func<bool> getB13,         Func<bool> getB14,
        Func<bool> getB15,        Func<bool> getB16,         Func<bool> getB17,
        Func<bool> getB18,        Func<bool> getB19,         Func<bool> getB20,
        Func<bool> getB21,        Func<bool> getB22,         Func<bool> getB23,
        Func<bool> getB24,
        Func<bool> getB9,         Func<bool> getB10,         Func<bool> getRotB17,      Func<bool> getRotB18,
        Func<bool> getB5,         Func<bool> getB25,         Func<bool> getB26,
        Func<bool> getP2B1,       Func<bool> getP2B2,       Func<bool> getP2B3,
        Func<bool> getP2B4,       Func<bool> getP2B5,       Func<bool> getP2B6,
        Func<bool> getP2B7,       Func<bool> getP2B8,       Func<bool> getP2B9,
        Func<bool> getP2B10,      Func<bool> getP2B11,      Func<bool> getP2B12,
        Func<bool> getP2B13,      Func<bool> getP2B14,      Func<bool> getP2B15,
        Func<bool> getP2B16,      Func<bool> getP2B17,      Func<bool> getP2B18,
        Func<bool> getP2B19,      Func<bool> getP2B20,      Func<bool> getP2B21,
        Func<bool> getP2B22,      Func<bool> getP2B23,      Func<bool> getP2B24,
        Func<bool> getP2B25,      Func<bool> getP2B26,      Func<bool> getP2B27,
        Func<bool> getP2B28,      Func<bool> getP2B29,      Func<bool> getP2B30,
        Func<bool> getP2B31,      Func<bool> getP2B32,      Func<bool> getP2B33,
        Func<bool> getP2B34,      Func<bool> getP2B35,      Func<bool> getP2B36,
        Func<bool> getP2B37,
        Func<bool> getRotAIR2B2,  Func<bool> getR2B6,       Func<bool> getR2B10,
        Func<bool> getR2B11,      Func<bool> getR2RotB18,   Func<bool> getR2RotB19,
        Func<bool> getR2B26,      Func<bool> getR2B27,
        Func<bool> getRotAIR3B3,  Func<bool> getR3B7,       Func<bool> getR3B13,
        Func<bool> getR3B14,      Func<bool> getR3RotB21,   Func<bool> getR3RotB22,
        Func<bool> getR3B29,      Func<bool> getR3B30,
        Func<bool> getRotAIR4B4,  Func<bool> getR4B8,       Func<bool> getR4B15,
        Func<bool> getR4B16,      Func<bool> getR4RotB23,   Func<bool> getR4RotB24,
        Func<bool> getR4B31,      Func<bool> getR4B32,
        Func<bool> getT2GC_B1,   Func<bool> getT2GC_B5,   Func<bool> getT2GC_B9,
        Func<bool> getT2GC_B10,  Func<bool> getT2GC_B17,  Func<bool> getT2GC_B18,
        Func<bool> getT2GC_B25,  Func<bool> getT2GC_B26,
        Func<bool> getT2R2_B2,   Func<bool> getT2R2_B6,   Func<bool> getT2R2_B10,
        Func<bool> getT2R2_B11,  Func<bool> getT2R2_B19,  Func<bool> getT2R2_B20,
        Func<bool> getT2R2_B27,  Func<bool> getT2R2_B28,
        Func<bool> getT2R3_B3,   Func<bool> getT2R3_B7,   Func<bool> getT2R3_B13,
        Func<bool> getT2R3_B14,  Func<bool> getT2R3_B21,  Func<bool> getT2R3_B22,
        Func<bool> getT2R3_B29,  Func<bool> getT2R3_B30,
        Func<bool> getT2R4_B4,   Func<bool> getT2R4_B8,   Func<bool> getT2R4_B15,
        Func<bool> getT2R4_B16,  Func<bool> getT2R4_B23,  Func<bool> getT2R4_B24,
        Func<bool> getT2R4_B31,  Func<bool> getT2R4_B32,
        Func<bool> getT2R4_B34,  Func<bool> getT2R4_B35,  Func<bool> getT2R4_B36,
        Func<bool> getT2R4_B37,  Func<bool> getT2R4_B38,
        Func<bool> showWarning,
        Func<bool> isGC1Connected,   Func<bool> isGC2Connected,   Func<bool> isPuls1Connected, Func<bool> isPuls2Connected)
    {
        // One getter row per rotary. Order per rotary: [fill green, fill blue, inner CW, inner CCW, Gy CW, Gy CCW, orange CW, orange CCW].
        _rotGetters = new[]
        {
            new Func<bool>[] { getRotAIRB1,  getB5,      getB9,      getB10,     getRotB17,   getRotB18,   getB25,      getB26 },
            new Func<bool>[] { getRotAIR2B2, getR2B6,    getR2B11,   getR2B10,   getR2RotB19, getR2RotB18, getR2B27,    getR2B26 },
            new Func<bool>[] { getRotAIR3B3, getR3B7,    getR3B13,   getR3B14,   getR3RotB21, getR3RotB22, getR3B29,    getR3B30 },
            new Func<bool>[] { getRotAIR4B4, getR4B8,    getR4B15,   getR4B16,   getR4RotB23, getR4RotB24, getR4B31,    getR4B32 },
            new Func<bool>[] { getT2R2_B2,   getT2R2_B6, getT2R2_B10, getT2R2_B11, getT2R2_B19, getT2R2_B20, getT2R2_B27, getT2R2_B28 },
            new Func<bool>[] { getT2R3_B3,   getT2R3_B7, getT2R3_B13, getT2R3_B14, getT2R3_B21, getT2R3_B22, getT2R3_B29, getT2R3_B30 },
            new Func<bool>[] { getT2R4_B4,   getT2R4_B8, getT2R4_B15, getT2R4_B16, getT2R4_B23, getT2R4_B24, getT2R4_B31, getT2R4_B32 },
            new Func<bool>[] { getT2GC_B1,   getT2GC_B5, getT2GC_B9,  getT2GC_B10, getT2GC_B17, getT2GC_B18, getT2GC_B25, getT2GC_B26 },
        };
        // Kept apart from the rows because in PollLoop these only add steps to rotary 6's inner
        // and Gy rings and light its green fill.
        _getT2R4_B34 = getT2R4_B34; _getT2R4_B35 = getT2R4_B35; _getT2R4_B36 = getT2R4_B36;
        _getT2R4_B37 = getT2R4_B37; _getT2R4_B38 = getT2R4_B38;

        // ── Button getter tables ──
        _puls1    = new[] { getPulsAIRB1, getPulsAIRB2, getPulsAIRB3, getPulsAIRB4, getPulsAIRB5,
                             getPulsAIRB6, getPulsAIRB7, getPulsAIRB8, getPulsAIRB9, getPulsAIRB10,
                             getPulsAIRB11, getPulsAIRB12 };
        _puls1Sec = new[] { getB13, getB14, getB15, getB16, getB17, getB18, getB19, getB20,
                             getB21, getB22, getB23, getB24 };
        // Thirty-seven getters. Indices 0..24 start lamp stretches, and indices 25..36 are the
        // long presses for lamps 0..11.
        _puls2    = new[] { getP2B1, getP2B2, getP2B3, getP2B4, getP2B5, getP2B6, getP2B7, getP2B8,
                             getP2B9, getP2B10, getP2B11, getP2B12, getP2B13, getP2B14, getP2B15, getP2B16,
                             getP2B17, getP2B18, getP2B19, getP2B20, getP2B21, getP2B22, getP2B23, getP2B24,
                             getP2B25, getP2B26, getP2B27, getP2B28, getP2B29, getP2B30, getP2B31, getP2B32,
                             getP2B33, getP2B34, getP2B35, getP2B36, getP2B37 };

        // ── Form setup ──────────────────────────────────────────────────────
        AutoScaleDimensions = new(7f, 15f);
        // With None, WinForms does no automatic rescaling. ApplyDpiScale scales by hand in OnLoad
        // instead.
        AutoScaleMode = AutoScaleMode.None;
        Text               = "DEVICES TEST";
        FormBorderStyle    = FormBorderStyle.None;
        StartPosition      = FormStartPosition.Manual;
        BackColor          = Color.Black;
        DoubleBuffered     = true;

        // The stream stays open, since the image reads from it for as long as it is in use.
        var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("LorvaVia.Resources.devices_test_background_b.png");
        // Without the resource the form gets a fixed 500 x 200 client area, and OnPaint returns
        // before drawing rotaries or the warning.
        if (stream is not null)
        {
            BackgroundImage       = Image.FromStream(stream);
            BackgroundImageLayout = ImageLayout.Stretch;
            // The client area matches the image pixels, so panel and ring coordinates line up one
            // to one before DPI scaling.
            ClientSize            = new Size(BackgroundImage.Width, BackgroundImage.Height);
        }
        else
        {
            ClientSize = new Size(500, 200);
        }

        _closeButton = new Button
        {
            Text      = "✕",
            Size      = new Size(28, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(180, 0, 0),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 10, FontStyle.Bold),
            Cursor    = Cursors.Default,
        };
        _closeButton.FlatAppearance.BorderSize = 0;
        // Placed at the top-right corner. This is repeated after scaling in ApplyDpiScale because
        // the client width changes there.
        _closeButton.Location = new Point(ClientSize.Width - _closeButton.Width, 0);
        _closeButton.Click += (_, _) => Close();
        Controls.Add(_closeButton);

        MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                // Releasing mouse capture and then sending a caption click hands the drag to
                // Windows. The user can then move the overlay by pressing the left button anywhere
                // on the form's background.
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
            }
        };

        // ── Create indicator panels (12 Puls1 + 12 Puls2) ──
        int[] b1X = { 33, 33, 33, 32, 32, 32, 85, 85, 85, 85, 85, 85 };
        // Image-pixel positions for the 12 lamps of each device, in two columns of six. Within
        // each column, the first three lamps are 34 px apart, then a larger gap comes before the
        // last three.
        int[] b1Y = { 41, 75, 109, 169, 203, 237, 41, 75, 109, 170, 204, 238 };
        int[] p2X = { 684, 684, 684, 685, 685, 685, 736, 736, 736, 738, 738, 738 };
        int[] p2Y = { 41, 75, 109, 169, 203, 237, 41, 75, 109, 170, 204, 238 };
        for (int i = 0; i < 12; i++)
        {
            _indB1[i]  = MakePanel(b1X[i], b1Y[i]);
            _indP2[i]  = MakePanel(p2X[i], p2Y[i]);
        }

        foreach (var p in _indB1)  Controls.Add(p);
        foreach (var p in _indP2)  Controls.Add(p);

        _showWarning          = showWarning;
        _isGC1Connected      = isGC1Connected;
        _isGC2Connected      = isGC2Connected;
        _isPuls1Connected    = isPuls1Connected;
        _isPuls2Connected    = isPuls2Connected;

        // Background thread, so an open overlay never keeps the process alive. OnLoad starts it
        // once the form has a handle, since BeginInvoke can only succeed then.
        _pollThread = new Thread(PollLoop) { IsBackground = true, Name = "DevicesTestPoll" };
        // Centres the form on the owner rectangle using the size set above, before OnLoad applies
        // DPI scaling. Example: an owner with Left 100 and width 1000 and a form 800 wide gives
        // Left 200.
        Location = new Point(
            ownerBounds.Left + (ownerBounds.Width - Width) / 2,
            ownerBounds.Top + (ownerBounds.Height - Height) / 2);
        TopMost = true;

        // Lamps start hidden and lime. PollLoop's posted delegate toggles Visible and BackColor.
        Panel MakePanel(int x, int y) => new()
        {
            Location  = new Point(x, y),
            Size      = new Size(30, 20),
            BackColor = ColLime,
            Visible   = false,
        };
    }

    // ── DPI scaling ─────────────────────────────────────────────────────────
    private void ApplyDpiScale()
    {
        float scale = _dpiScale;
        // Only scales up; at 96 DPI or below nothing changes. Example: 144 DPI gives 1.5, so a 30
        // x 20 lamp at (33, 41) becomes 45 x 30 at (49, 61) after truncation.
        if (scale <= 1f) return;
        // Rotary rects are not touched here. OnPaint scales the whole drawing from the new client
        // size instead.
        ClientSize = new Size((int)(ClientSize.Width * scale), (int)(ClientSize.Height * scale));
        foreach (var p in _indB1) { p.Location = new Point((int)(p.Left  * scale), (int)(p.Top  * scale)); p.Size = new Size((int)(p.Width  * scale), (int)(p.Height * scale)); }
        foreach (var p in _indP2) { p.Location = new Point((int)(p.Left  * scale), (int)(p.Top  * scale)); p.Size = new Size((int)(p.Width  * scale), (int)(p.Height * scale)); }
        _closeButton.Size = new Size((int)(_closeButton.Width * scale), (int)(_closeButton.Height * scale));
        _closeButton.Location = new Point(ClientSize.Width - _closeButton.Width, 0);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Graphics on the zero window handle reports the screen's DPI.
        using (var g = Graphics.FromHwnd(IntPtr.Zero)) _dpiScale = g.DpiX / 96f;
        ApplyDpiScale();
        _pollThread.Start();
    }

    // ── Rendering ────────────────────────────────────────────────────────────
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Rotary geometry is in image pixels, so without an image to scale against nothing further
        // is drawn.
        if (BackgroundImage == null) return;

        // Maps image pixels onto the client area. After a 1.5 DPI scale both factors are about
        // 1.5, so _rects need no scaling of their own.
        float scaleX = (float)ClientSize.Width / BackgroundImage.Width;
        float scaleY = (float)ClientSize.Height / BackgroundImage.Height;
        e.Graphics.ScaleTransform(scaleX, scaleY);

        for (int i = 0; i < 8; i++)
            DrawRotaryDevice(e.Graphics, i);

        if (_warningVisible)
        {
            // The warning box is laid out in client pixels, so the transform is cleared first. The
            // box spans the width minus 10 px margins and is 90 px tall around the vertical
            // centre.
            e.Graphics.ResetTransform();
            int cw = ClientSize.Width, ch = ClientSize.Height;
            var rect = new Rectangle(10, ch / 2 - 45, cw - 20, 90);
            using var bg = new SolidBrush(Color.FromArgb(200, 20, 0, 0));
            e.Graphics.FillRectangle(bg, rect);
            using var border = new Pen(Color.OrangeRed, 2f);
            e.Graphics.DrawRectangle(border, rect);
            using var font = new Font("Arial", 13, FontStyle.Bold);
            using var brush = new SolidBrush(Color.Yellow);
            var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            e.Graphics.DrawString(
                "WARNING: To run the DEVICES TEST, connect the rotAIR in GC mode.\nANA and GC(AM) modes are not supported.",
                font, brush, rect, sf);
        }
    }

    private void DrawRotaryDevice(Graphics g, int i)
    {
        var r = _rects[i];
        // Blue is drawn first on the 56 px Gy circle, then green on the 40 px inner circle. When
        // both fills are lit, green covers the blue centre.
        if (_rot[i].FillBlueLit)
            using (var b = new SolidBrush(ColBlue))  g.FillEllipse(b, r.Gy);
        if (_rot[i].FillGreenLit)
            using (var b = new SolidBrush(ColLime))      g.FillEllipse(b, r.Inner);
        // GDI+ angles run clockwise from 3 o'clock. Starting at -90 with a 180 sweep draws the
        // right half (clockwise step), and starting at 90 draws the left half (counter-clockwise
        // step).
        if (_rot[i].InnerCircleLit)
            using (var p = new Pen(ColLime, 4f))     g.DrawArc(p, r.Inner,  -90, 180);
        if (_rot[i].InnerAltCircleLit)
            using (var p = new Pen(ColLime, 4f))     g.DrawArc(p, r.Inner,   90, 180);
        if (_rot[i].GyCircleLit)
            using (var p = new Pen(ColBlue, 4f))    g.DrawArc(p, r.Gy,     -90, 180);
        if (_rot[i].GyAltCircleLit)
            using (var p = new Pen(ColBlue, 4f))    g.DrawArc(p, r.Gy,      90, 180);
        if (_rot[i].OrangeCircleLit)
            using (var p = new Pen(ColOrange, 4f))   g.DrawArc(p, r.Orange, -90, 180);
        if (_rot[i].OrangeAltCircleLit)
            using (var p = new Pen(ColOrange, 4f))   g.DrawArc(p, r.Orange,  90, 180);
    }

    // ── Polling ──────────────────────────────────────────────────────────────
    private void PollLoop()
    {
        // Each pass samples all inputs once, then updates timers and queues, builds the frame and
        // posts it if it changed. Only then does it store this pass's values as the previous ones.
        // Those stores must stay at the end so every edge is measured against the last pass.
        while (!_stop)
        {
            // ── Puls1 sample ──
            var puls1Raw = new bool[12];
            for (int i = 0; i < 12; i++) puls1Raw[i] = _puls1[i]();
            var puls1Long = new bool[12];
            for (int i = 0; i < 12; i++) puls1Long[i] = _puls1Sec[i]();

            // ── Puls2 sample ──
            var p2raw = new bool[37];
            for (int i = 0; i < 37; i++) p2raw[i] = _puls2[i]();

            // ── Rotary sample (one getter row per rotary) ──
            var rotRaw = new bool[8][];
            for (int d = 0; d < 8; d++)
            {
                rotRaw[d] = new bool[8];
                for (int k = 0; k < 8; k++) rotRaw[d][k] = _rotGetters[d][k]();
            }

            // T2 R4 buttons 34..37 add to the inner and Gy rings of rotary 6, button 38 to its green fill.
            bool r4b34 = _getT2R4_B34(), r4b35 = _getT2R4_B35(), r4b36 = _getT2R4_B36();
            bool r4b37 = _getT2R4_B37(), r4b38 = _getT2R4_B38();

            bool warn = _showWarning();

            // Ticks are 100 ns, so 400000 is 40 ms, 300000 is 30 ms and 150000 is 15 ms.
            var now = DateTime.UtcNow.Ticks;

            // ── Device disconnect cleanup (runs every cycle, covers mid-monitor disconnect) ──
            for (int d = 0; d < 8; d++)
            {
                // Pending fills and queued steps of a disconnected GC are dropped, so they cannot
                // play later.
                if (d < 4 ? !_isGC1Connected() : !_isGC2Connected())
                {
                    _rot[d].FillGreenOnUntil = 0;
                    _semState[d, 0] = _semState[d, 1] = _semState[d, 2] = 0;
                    _semCwQ[d, 0] = _semCwQ[d, 1] = _semCwQ[d, 2] = 0;
                    _semCcwQ[d, 0] = _semCcwQ[d, 1] = _semCcwQ[d, 2] = 0;
                }
            }
            // Clearing the expiry times ends any stretch that is still running.
            if (!_isPuls1Connected()) Array.Clear(_puls1Until, 0, 12);
            if (!_isPuls2Connected()) Array.Clear(_puls2Until, 0, 12);
            // ── Puls1 rising-edge → 40 ms visual stretch ──
            for (int i = 0; i < 12; i++)
                if (puls1Raw[i] && !_prevPuls1[i])
                    _puls1Until[i] = now + 400000L;

            // ── Puls2 rising-edge → 40 ms visual stretch ──
            // Some lamps are also lit by a second and third button range.
            if (p2raw[0] && !_prevP2[0] || (p2raw[12] && !_prevP2[12]) || (p2raw[18] && !_prevP2[18])) _puls2Until[0] = now + 400000L;
            if (p2raw[1] && !_prevP2[1] || (p2raw[13] && !_prevP2[13]) || (p2raw[19] && !_prevP2[19])) _puls2Until[1] = now + 400000L;
            if (p2raw[2] && !_prevP2[2] || (p2raw[14] && !_prevP2[14]) || (p2raw[20] && !_prevP2[20])) _puls2Until[2] = now + 400000L;
            // Lamps 3, 5, 9, 10 and 11 have a single source. Lamp 4 also takes button 24. Lamps
            // 0..2 and 6..8 also take buttons 12..17 and 18..23, in that order.
            if (p2raw[3] && !_prevP2[3]) _puls2Until[3] = now + 400000L;
            if (p2raw[4] && !_prevP2[4] || (p2raw[24] && !_prevP2[24])) _puls2Until[4] = now + 400000L;
            if (p2raw[5] && !_prevP2[5]) _puls2Until[5] = now + 400000L;
            if (p2raw[6] && !_prevP2[6] || (p2raw[15] && !_prevP2[15]) || (p2raw[21] && !_prevP2[21])) _puls2Until[6] = now + 400000L;
            if (p2raw[7] && !_prevP2[7] || (p2raw[16] && !_prevP2[16]) || (p2raw[22] && !_prevP2[22])) _puls2Until[7] = now + 400000L;
            if (p2raw[8] && !_prevP2[8] || (p2raw[17] && !_prevP2[17]) || (p2raw[23] && !_prevP2[23])) _puls2Until[8] = now + 400000L;
            if (p2raw[9] && !_prevP2[9]) _puls2Until[9] = now + 400000L;
            if (p2raw[10] && !_prevP2[10]) _puls2Until[10] = now + 400000L;
            if (p2raw[11] && !_prevP2[11]) _puls2Until[11] = now + 400000L;

            // ── Rotary fill-green on rising-edge ──
            for (int d = 0; d < 8; d++)
                if (rotRaw[d][0] && !_rot[d].PrevFill)
                    _rot[d].FillGreenOnUntil = now + 400000L;

            // T2 R4 B38 rising edge lights the green fill of rotary 6.
            if (r4b38 && !_prevT2R4B38)
                _rot[6].FillGreenOnUntil = now + 400000L;

            // ── Rotary semaphore: queue rising edges per ring (3 rings per device) ──
            for (int d = 0; d < 8; d++)
            {
                // Each rising edge adds one step to the ring's queue, so turns are kept even when
                // edges arrive faster than the 45 ms a step takes to show.
                bool innerCw = rotRaw[d][2] && !_rot[d].PrevInnerCw, innerCcw = rotRaw[d][3] && !_rot[d].PrevInnerCcw;
                bool gyCw = rotRaw[d][4] && !_rot[d].PrevGyCw, gyCcw = rotRaw[d][5] && !_rot[d].PrevGyCcw;
                // Rotary 6's inner and Gy edges are ORed with B34..B37. If both sources rise in
                // the same pass, only one step is queued.
                if (d == 6)
                {
                    innerCw |= r4b34 && !_prevT2R4B34;
                    innerCcw |= r4b35 && !_prevT2R4B35;
                    gyCw |= r4b36 && !_prevT2R4B36;
                    gyCcw |= r4b37 && !_prevT2R4B37;
                }
                if (innerCw)  { _semCwQ[d, 0]++; }
                if (innerCcw)  { _semCcwQ[d, 0]++; }
                if (gyCw)  { _semCwQ[d, 1]++; }
                if (gyCcw)  { _semCcwQ[d, 1]++; }
                if (rotRaw[d][6] && !_rot[d].PrevOrangeCw)  { _semCwQ[d, 2]++; }
                if (rotRaw[d][7] && !_rot[d].PrevOrangeCcw)  { _semCcwQ[d, 2]++; }
            }

            // Each queued step lights its half ring for 30 ms, followed by a 15 ms gap.
            for (int d = 0; d < 8; d++)
            {
                for (int r = 0; r < 3; r++)
                {
                    // A lit step that has ended moves into the 15 ms gap. The check below cannot
                    // also end that gap in this pass, because its end lies in the future.
                    if (_semState[d, r] == 1 && now >= _semUntil[d, r]) { _semState[d, r] = 2; _semUntil[d, r] = now + 150000L; }
                    if (_semState[d, r] == 2 && now >= _semUntil[d, r])
                    {
                        // After the gap the next step starts at once, and clockwise steps drain
                        // before counter-clockwise ones. Example: with 2 CW and 1 CCW queued, the
                        // ring shows right, right, left, each lasting about 45 ms with its gap,
                        // then goes idle.
                        if (_semCwQ[d, r] > 0) { _semCwQ[d, r]--; _semCw[d, r] = true; _semState[d, r] = 1; _semUntil[d, r] = now + 300000L; }
                        else if (_semCcwQ[d, r] > 0) { _semCcwQ[d, r]--; _semCw[d, r] = false; _semState[d, r] = 1; _semUntil[d, r] = now + 300000L; }
                        else { _semState[d, r] = 0; }
                    }
                    // An idle ring starts its first step in the same pass as the edge that queued
                    // it.
                    if (_semState[d, r] == 0)
                    {
                        if (_semCwQ[d, r] > 0) { _semCwQ[d, r]--; _semCw[d, r] = true; _semState[d, r] = 1; _semUntil[d, r] = now + 300000L; }
                        else if (_semCcwQ[d, r] > 0) { _semCcwQ[d, r]--; _semCw[d, r] = false; _semState[d, r] = 1; _semUntil[d, r] = now + 300000L; }
                    }
                }
            }

            // ── Build display arrays (visual stretch OR long press) ──
            // For Puls1 and Puls2 the screen LED turns BLUE while the matching
            // long press (B13..B24, P2B26..P2B37) is held, and GREEN otherwise.
            var p1comb = new bool[12];
            // A lamp is lit while its stretch runs or while its long press is held.
            for (int i = 0; i < 12; i++) p1comb[i] = now < _puls1Until[i] || puls1Long[i];

            var p2comb = new bool[12];
            var p2long = new bool[12];
            for (int i = 0; i < 12; i++)
            {
                // The long press for lamp i is Puls2 button 25 + i; for example, lamp 0 uses index
                // 25.
                p2long[i] = p2raw[25 + i];
                p2comb[i] = now < _puls2Until[i] || p2long[i];
            }

            // When the matching device isn't connected, ignore sampled presses and stretches.
            if (!_isPuls1Connected()) { Array.Clear(p1comb, 0, 12); Array.Clear(puls1Long, 0, 12); }
            if (!_isPuls2Connected()) { Array.Clear(p2comb, 0, 12); Array.Clear(p2long, 0, 12); }

            // Lit half rings follow the semaphores; the blue fill follows its button directly.
            var rotFrames = new RotaryFrame[8];
            for (int i = 0; i < 8; i++)
            {
                rotFrames[i].Inner      = _semState[i, 0] == 1 && _semCw[i, 0];
                rotFrames[i].InnerAlt   = _semState[i, 0] == 1 && !_semCw[i, 0];
                rotFrames[i].Gy          = _semState[i, 1] == 1 && _semCw[i, 1];
                rotFrames[i].GyAlt       = _semState[i, 1] == 1 && !_semCw[i, 1];
                rotFrames[i].Orange       = _semState[i, 2] == 1 && _semCw[i, 2];
                rotFrames[i].OrangeAlt   = _semState[i, 2] == 1 && !_semCw[i, 2];
                rotFrames[i].FillGreen  = now < _rot[i].FillGreenOnUntil;
                rotFrames[i].FillBlue    = rotRaw[i][1];
            }

            // A disconnected GC blanks its four rotaries even if their getters still report
            // presses.
            if (!_isGC1Connected()) for (int i = 0; i < 4; i++) rotFrames[i] = default;
            if (!_isGC2Connected()) for (int i = 4; i < 8; i++) rotFrames[i] = default;

            // ── UI callback ──
            bool rotChanged = false;
            // Compared against the frame from the last pass, so a change is posted only in the
            // pass where it appears.
            for (int i = 0; i < 8; i++)
            {
                var f = rotFrames[i];
                if (f.Inner != _rot[i].PrevInnerLit || f.InnerAlt != _rot[i].PrevInnerAltLit || f.Gy != _rot[i].PrevGyLit || f.GyAlt != _rot[i].PrevGyAltLit ||
                    f.Orange != _rot[i].PrevOrangeLit || f.OrangeAlt != _rot[i].PrevOrangeAltLit || f.FillGreen != _rot[i].PrevFillGreenLit || f.FillBlue != _rot[i].PrevFillBlueLit)
                    rotChanged = true;
            }

            // Only marshal to the UI thread when something changed — otherwise Invoke with an
            // empty body would dispatch to the WinForms pump at ~1 kHz and starve its timers.
            bool btnChanged = false;
            for (int i = 0; i < 12; i++) btnChanged |= (p1comb[i] != _prevPuls1Comb[i]) || (puls1Long[i] != _prevPuls1Long[i]);
            for (int i = 0; i < 12; i++) btnChanged |= (p2comb[i] != _prevPuls2Comb[i]) || (p2long[i] != _prevPuls2Long[i]);
            bool changed = btnChanged || rotChanged || warn != _prevWarning;

            if (changed && !IsDisposed)
            {
                // The delegate gets its own copies of every array it reads on the UI thread.
                bool[] comb = (bool[])p1comb.Clone(), comb2 = (bool[])p2comb.Clone();
                var comb1l = (bool[])puls1Long.Clone();
                var comb2l = (bool[])p2long.Clone();
                var frames = (RotaryFrame[])rotFrames.Clone();
                bool warnCap = warn;
                try
                {
                    BeginInvoke(() =>
                    {
                        // The form can be disposed between posting and the delegate running.
                        if (IsDisposed) return;
                        for (int i = 0; i < 12; i++)
                        {
                            _indB1[i].Visible = comb[i];
                            // Blue marks a held long press, lime a short press.
                            _indB1[i].BackColor = comb1l[i] ? ColBlue : ColLime;
                        }
                        for (int i = 0; i < 12; i++)
                        {
                            _indP2[i].Visible = comb2[i];
                            _indP2[i].BackColor = comb2l[i] ? ColBlue : ColLime;
                        }
                        // ApplyRotaryToUI invalidates the form itself when a ring or fill changed.
                        for (int i = 0; i < 8; i++) ApplyRotaryToUI(i, frames[i]);
                        // The warning is drawn only in OnPaint, so a change needs a repaint.
                        bool wNeeds = warnCap != _warningVisible;
                        _warningVisible = warnCap;
                        if (wNeeds) Invalidate();
                    });
                }
                catch { /* form closed between IsDisposed check and Invoke */ }
            }

            Array.Copy(puls1Raw, _prevPuls1, 12);
            Array.Copy(p1comb, _prevPuls1Comb, 12);
            Array.Copy(puls1Long, _prevPuls1Long, 12);
            // Only indices 0..24 are kept, the same range edge-tested above.
            Array.Copy(p2raw, _prevP2, 25);
            Array.Copy(p2comb, _prevPuls2Comb, 12);
            Array.Copy(p2long, _prevPuls2Long, 12);
            for (int i = 0; i < 8; i++)
            {
                _rot[i].PrevFill    = rotRaw[i][0];
                _rot[i].PrevInnerCw = rotRaw[i][2]; _rot[i].PrevInnerCcw = rotRaw[i][3];
                _rot[i].PrevGyCw     = rotRaw[i][4];    _rot[i].PrevGyCcw     = rotRaw[i][5];
                _rot[i].PrevOrangeCw = rotRaw[i][6]; _rot[i].PrevOrangeCcw = rotRaw[i][7];
                // Stored for the next pass's change test against the new frame.
                _rot[i].PrevInnerLit = rotFrames[i].Inner;
                _rot[i].PrevInnerAltLit = rotFrames[i].InnerAlt;
                _rot[i].PrevGyLit     = rotFrames[i].Gy;
                _rot[i].PrevGyAltLit = rotFrames[i].GyAlt;
                _rot[i].PrevOrangeLit = rotFrames[i].Orange;
                _rot[i].PrevOrangeAltLit = rotFrames[i].OrangeAlt;
                _rot[i].PrevFillGreenLit = rotFrames[i].FillGreen;
                _rot[i].PrevFillBlueLit = rotFrames[i].FillBlue;
            }
            _prevT2R4B34 = r4b34; _prevT2R4B35 = r4b35; _prevT2R4B36 = r4b36;
            _prevT2R4B37 = r4b37; _prevT2R4B38 = r4b38;
            _prevWarning = warn;
            // Yields between passes. The real pass rate depends on the system timer resolution.
            Thread.Sleep(1);
        }
    }

    // Copy rotary visuals into the per-device state; only ask WinForms to redraw
    // when the visible lamps actually changed.
    private void ApplyRotaryToUI(int i, RotaryFrame f)
    {
        // Runs on the UI thread from the posted delegate. The Lit fields written here are what
        // DrawRotaryDevice reads.
        bool changed = _rot[i].FillGreenLit != f.FillGreen || _rot[i].FillBlueLit != f.FillBlue || _rot[i].InnerCircleLit != f.Inner ||
            _rot[i].InnerAltCircleLit != f.InnerAlt ||
            _rot[i].GyCircleLit != f.Gy || _rot[i].GyAltCircleLit != f.GyAlt ||
            _rot[i].OrangeCircleLit != f.Orange || _rot[i].OrangeAltCircleLit != f.OrangeAlt;
        _rot[i].FillGreenLit = f.FillGreen;
        _rot[i].FillBlueLit   = f.FillBlue;
        _rot[i].InnerCircleLit = f.Inner;
        _rot[i].InnerAltCircleLit = f.InnerAlt;
        _rot[i].GyCircleLit    = f.Gy;
        _rot[i].GyAltCircleLit = f.GyAlt;
        _rot[i].OrangeCircleLit   = f.Orange;
        _rot[i].OrangeAltCircleLit = f.OrangeAlt;
        // Invalidate repaints the whole form, so every rotary is redrawn, not just this one.
        if (changed) Invalidate();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The poll loop sees the flag at its next check and ends. An update already posted still
        // checks IsDisposed before touching controls.
        _stop = true;
        base.OnFormClosed(e);
    }
}
