/*
 * Keeps a SimConnect client for the main window: a UI timer retries Connect while the client is
 * null and, once it exists, requests the user aircraft's simvars and pumps messages every 250 ms.
 * Connect registers handlers and a data definition whose order must match Struct1's fields. Each
 * delivery then goes to the debug modes window with the session flag and flight file. The quit
 * message and closing the window dispose the client. The devices test button hands an owned
 * overlay a long list of button predicates that look controllers up again on every read.
 */
using System.Runtime.InteropServices;
using LorvaVia.Usb;
using Microsoft.FlightSimulator.SimConnect;

namespace SimConnect3;

/// <summary>
/// Main window: a SimConnect client that says whether the simulator is connected and opens the
/// debug modes window and the devices test overlay.
/// </summary>
public class frmMain : Form
{
    private enum DEFINITIONS { Struct1 }
    private enum DATA_REQUESTS { REQUEST_1 }
    private enum EVENTS { SIM, FLIGHT_LOADED }

    /// <summary>
    /// Sequential with Pack=1, so the marshaller reads the fields back to back in declaration
    /// order. Field n receives SimVars[n] by position, not by name, so cdi_scr, the sixth field,
    /// holds GPS DRIVES NAV1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct Struct1
    {
        /// <summary>
        /// 256 characters to match the STRING256 type Connect gives TITLE; any other size would
        /// shift every double after it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string title;
        public double ap_BC_active, ap_heading_lock, ap_VAPP_active, ap_approach_active, cdi_scr, nav_sel;
        public double nav1_has_loc, nav2_has_loc, ap_nav1_lock, fd_active, ap_wing_leveler;
        public double ap_vs_hold, ap_flc_active, ap_airspeed_hold, ap_alt_lock, ap_alt_arm;
        public double ap_gs_active, ap_gs_arm, ap_is_localizer, ap_bank_hold;
    }

    /// <summary>
    /// The simvars that Struct1 holds, in its field order.
    /// </summary>
    private static readonly string[] SimVars =
    {
        "TITLE", "AUTOPILOT BACKCOURSE HOLD", "AUTOPILOT HEADING LOCK", "AUTOPILOT APPROACH HOLD",
        "AUTOPILOT APPROACH ACTIVE", "GPS DRIVES NAV1", "AUTOPILOT NAV SELECTED", "NAV HAS LOCALIZER:1",
        "NAV HAS LOCALIZER:2", "AUTOPILOT NAV1 LOCK", "AUTOPILOT FLIGHT DIRECTOR ACTIVE", "AUTOPILOT WING LEVELER",
        "AUTOPILOT VERTICAL HOLD", "AUTOPILOT FLIGHT LEVEL CHANGE", "AUTOPILOT AIRSPEED HOLD", "AUTOPILOT ALTITUDE LOCK",
        "AUTOPILOT ALTITUDE ARM", "AUTOPILOT GLIDESLOPE ACTIVE", "AUTOPILOT GLIDESLOPE ARM",
        "AUTOPILOT APPROACH IS LOCALIZER", "AUTOPILOT BANK HOLD",
    };

    /// <summary>
    /// Null whenever no simulator is connected; PollSimulator treats null as the cue to call
    /// Connect again.
    /// </summary>
    private SimConnect? simconnect;
    /// <summary>
    /// Mirrors the last Sim event, where dwData 1 means running, and is passed with each delivery;
    /// Disconnect clears it.
    /// </summary>
    private bool isSessionActive;
    private string flightFile = "";
    private DebugModesForm? _debugForm;
    private readonly Label lblStatus;
    private readonly System.Windows.Forms.Timer _simTimer;

    public frmMain()
    {
        Text            = "LorvaVia";
        Icon            = LorvaVia.Properties.Resources.logo;
        ClientSize      = new Size(320, 150);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox     = false;
        StartPosition   = FormStartPosition.CenterScreen;

        lblStatus = new Label { Text = "Simulator: not connected", Location = new Point(12, 12), Size = new Size(296, 24) };
        var btnDebugModes = new Button { Text = "DEBUG MODES", Location = new Point(12, 50), Size = new Size(296, 36) };
        btnDebugModes.Click += (_, _) => ShowDebugModes();
        var btnDevicesTest = new Button { Text = "DEVICES TEST", Location = new Point(12, 96), Size = new Size(296, 36) };
        btnDevicesTest.Click += (_, _) => ShowDevicesTest();
        Controls.AddRange(new Control[] { lblStatus, btnDebugModes, btnDevicesTest });

        // The client is polled on the UI thread: while no simulator runs it tries to connect, else it
        // asks for the user aircraft's data and dispatches what came in.
        _simTimer = new System.Windows.Forms.Timer { Interval = 250 };
        // A Windows Forms timer ticks on the UI thread, so every SimConnect handler runs there too
        // and may set lblStatus directly.
        _simTimer.Tick += (_, _) => PollSimulator();
        Connect();
        _simTimer.Start();
    }

    private void Connect()
    {
        try
        {
            // IntPtr.Zero and event 0 mean no window is notified; messages wait until
            // PollSimulator calls ReceiveMessage.
            simconnect = new SimConnect("LorvaVia", IntPtr.Zero, 0, null, 0);
        }
        catch (COMException)
        {
            // No simulator answered: simconnect stays null and the label unchanged, and the next
            // tick retries.
            return;
        }
        simconnect.OnRecvQuit += (_, _) => Disconnect();
        simconnect.OnRecvEvent += (_, data) =>
        {
            if (data.uEventID == (uint)EVENTS.SIM) isSessionActive = data.dwData == 1;
        };
        simconnect.OnRecvEventFilename += (_, data) => flightFile = data.szFileName;
        // With the struct registered below, dwData[0] arrives as a Struct1 and is cast back; the
        // ?. drops deliveries while no debug window was ever opened.
        simconnect.OnRecvSimobjectDataBytype += (_, data) =>
            _debugForm?.UpdateModes((Struct1)data.dwData[0], isSessionActive, flightFile);

        // TITLE at index 0 is added as a string with no unit, every other entry as a FLOAT64
        // Number, in SimVars order so the nth simvar added lands in Struct1's nth field.
        for (int i = 0; i < SimVars.Length; i++)
            simconnect.AddToDataDefinition(DEFINITIONS.Struct1, SimVars[i], i == 0 ? null : "Number",
                i == 0 ? SIMCONNECT_DATATYPE.STRING256 : SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
        simconnect.RegisterDataDefineStruct<Struct1>(DEFINITIONS.Struct1);
        simconnect.SubscribeToSystemEvent(EVENTS.SIM, "Sim");
        simconnect.SubscribeToSystemEvent(EVENTS.FLIGHT_LOADED, "FlightLoaded");
        lblStatus.Text = "Simulator: connected";
    }

    /// <summary>
    /// Runs on the quit message; nulling the client makes the next tick reconnect, so a restarted
    /// simulator is picked up without user action.
    /// </summary>
    private void Disconnect()
    {
        simconnect?.Dispose();
        simconnect = null;
        isSessionActive = false;
        lblStatus.Text = "Simulator: not connected";
    }

    /// <summary>
    /// Each tick either tries Connect or asks once for the user aircraft's data and dispatches
    /// queued messages. Radius 0 with the USER type returns only the user's own aircraft, and the
    /// answer reaches OnRecvSimobjectDataBytype when ReceiveMessage dispatches it, on this tick or
    /// a later one.
    /// </summary>
    private void PollSimulator()
    {
        if (simconnect == null)
        {
            Connect();
            return;
        }
        simconnect.RequestDataOnSimObjectType(DATA_REQUESTS.REQUEST_1, DEFINITIONS.Struct1, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
        simconnect.ReceiveMessage();
    }

    /// <summary>
    /// Creates a new window when none exists or the user closed it, since a closed form is disposed
    /// and cannot be shown again.
    /// </summary>
    private void ShowDebugModes()
    {
        if (_debugForm == null || _debugForm.IsDisposed) _debugForm = new DebugModesForm();
        _debugForm.Show();
        _debugForm.BringToFront();
    }

    /// <summary>
    /// GC1 and GC2 are the first and second rotAIR in GC mode, Puls1 and Puls2 the first and second
    /// PulsAIR, in the order they were attached.
    /// </summary>
    private static UsbController? Device(string product, int index)
        => UsbControllers.Attached().Where(c => c.Product == product).ElementAtOrDefault(index);

    /// <summary>
    /// Each predicate looks its device up by product and position when read, so attaching or
    /// detaching a controller while the overlay is open is reflected. A missing one reads false
    /// through == true. Show(this) makes this window the owner.
    /// </summary>
    private void ShowDevicesTest()
    {
        // Example: G2(34) stays false while only one controller of that product is attached, since
        // Device returns null for index 1.
        Func<bool> G1(int button) => () => Device("rotAIR GC", 0)?.IsPressed(button) == true;
        Func<bool> G2(int button) => () => Device("rotAIR GC", 1)?.IsPressed(button) == true;
        Func<bool> P1(int button) => () => Device("PulsAIR", 0)?.IsPressed(button) == true;
        Func<bool> P2(int button) => () => Device("PulsAIR", 1)?.IsPressed(button) == true;

        new DevicesTestForm(Bounds,
            G1(1), P1(1), P1(2), P1(3), P1(4), P1(5), P1(6), P1(7), P1(8), P1(9), P1(10), P1(11), P1(12),
            P1(13), P1(14), P1(15), P1(16), P1(17), P1(18), P1(19), P1(20), P1(21), P1(22), P1(23), P1(24),
            G1(9), G1(10), G1(17), G1(18), G1(5), G1(25), G1(26),
            P2(1), P2(2), P2(3), P2(4), P2(5), P2(6), P2(7), P2(8), P2(9), P2(10), P2(11), P2(12), P2(13),
            P2(14), P2(15), P2(16), P2(17), P2(18), P2(19), P2(20), P2(21), P2(22), P2(23), P2(24), P2(25),
            P2(26), P2(27), P2(28), P2(29), P2(30), P2(31), P2(32), P2(33), P2(34), P2(35), P2(36), P2(37),
            G1(2), G1(6), G1(10), G1(11), G1(18), G1(19), G1(26), G1(27),
            G1(3), G1(7), G1(13), G1(14), G1(21), G1(22), G1(29), G1(30),
            G1(4), G1(8), G1(15), G1(16), G1(23), G1(24), G1(31), G1(32),
            G2(1), G2(5), G2(9), G2(10), G2(17), G2(18), G2(25), G2(26),
            G2(2), G2(6), G2(10), G2(11), G2(19), G2(20), G2(27), G2(28),
            G2(3), G2(7), G2(13), G2(14), G2(21), G2(22), G2(29), G2(30),
            G2(4), G2(8), G2(15), G2(16), G2(23), G2(24), G2(31), G2(32),
            G2(34), G2(35), G2(36), G2(37), G2(38),
            () => UsbControllers.Attached().Any(c => c.Product is "rotAIR ANA" or "rotAIR GC(AM)"),
            () => Device("rotAIR GC", 0) != null, () => Device("rotAIR GC", 1) != null,
            () => Device("PulsAIR", 0) != null, () => Device("PulsAIR", 1) != null).Show(this);
    }

    /// <summary>
    /// Stopping the timer first keeps a tick from running against the client being disposed.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _simTimer.Stop();
        simconnect?.Dispose();
        base.OnFormClosed(e);
    }
}
