/*
 * A dark, always-on-top window that shows lateral and vertical autopilot mode values from a
 * frmMain.Struct1 snapshot in two read-only text columns. The constructor lays out headers, a
 * divider and two text boxes at fixed pixel positions meant for 96 DPI. OnLoad then reads the
 * screen DPI and, if the scale exceeds 1, multiplies every position and size by it. UpdateModes
 * may be called from any thread: off the UI thread it re-posts itself with BeginInvoke, then
 * rewrites both columns in full. The form owns its two fonts and releases them in Dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SimConnect3
{
    /// <summary>
    /// Debug window that shows autopilot modes in real-time.
    /// </summary>
    internal class DebugModesForm : Form
    {
        private TextBox txtLateral;
        private TextBox txtVertical;
        private Label _lblLat;
        private Label _lblVert;
        private Label _sep;
        private Font _headerFont;
        private Font _dataFont;
        /// <summary>
        /// Ratio of screen DPI to 96, so 144 DPI gives 1.5; the default of 1.0 leaves the layout
        /// unscaled.
        /// </summary>
        private float _dpiScale = 1.0f;

        public DebugModesForm()
        {
            Text = "LAT / VERT MODES";
            BackColor = Color.FromArgb(20, 20, 20);
            ForeColor = Color.White;
            Size = new Size(700, 460);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(7F, 15F);
            // Turning off framework auto-scaling keeps ApplyDpiScale as the only scaling step, so
            // the layout is not enlarged twice.
            AutoScaleMode = AutoScaleMode.None;

            _headerFont = new Font("Dubai", 13, FontStyle.Bold);
            _dataFont   = new Font("Dubai", 12, FontStyle.Regular);

            // Column headers
            _lblLat = new Label {
                Text = "LATERAL MODES", Font = _headerFont,
                ForeColor = Color.Yellow, BackColor = Color.Transparent,
                Location = new Point(10, 10), Size = new Size(320, 26),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_lblLat);

            _lblVert = new Label {
                Text = "VERTICAL MODES", Font = _headerFont,
                ForeColor = Color.Yellow, BackColor = Color.Transparent,
                Location = new Point(350, 10), Size = new Size(320, 26),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_lblVert);

            // A 1-pixel-wide gray label acts as the vertical divider at x=340, in the gap between
            // the columns at x 10–330 and 350–670.
            _sep = new Label {
                BackColor = Color.Gray,
                Location = new Point(340, 10), Size = new Size(1, 410)
            };
            Controls.Add(_sep);

            txtLateral = new TextBox {
                Multiline = true, ReadOnly = true, BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = Color.LimeGreen, Font = _dataFont,
                BorderStyle = BorderStyle.None,
                Location = new Point(10, 44), Size = new Size(320, 380), ScrollBars = ScrollBars.None
            };
            Controls.Add(txtLateral);

            txtVertical = new TextBox {
                Multiline = true, ReadOnly = true, BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = Color.LimeGreen, Font = _dataFont,
                BorderStyle = BorderStyle.None,
                Location = new Point(350, 44), Size = new Size(320, 380), ScrollBars = ScrollBars.None
            };
            Controls.Add(txtVertical);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // A graphics object for the zero handle reports the desktop DPI; it is disposed at
            // once, and the scaling runs during load, before the form is first shown.
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
                _dpiScale = g.DpiX / 96f;
            ApplyDpiScale();
        }

        private void ApplyDpiScale()
        {
            var scale = _dpiScale;
            // Scales at or below 1 return early, so the layout never shrinks below its designed
            // size.
            if (scale <= 1f) return;

            // Resize the form to scale with DPI
            ClientSize = new Size((int)(ClientSize.Width * scale), (int)(ClientSize.Height * scale));

            // Scale all child controls
            foreach (Control ctrl in new Control[] { _lblLat, _lblVert, _sep, txtLateral, txtVertical })
            {
                // Each value is truncated by the int cast; at scale 1.5, txtVertical moves from
                // (350,44) to (525,66) and grows from 320x380 to 480x570.
                ctrl.Location = new Point((int)(ctrl.Left * scale), (int)(ctrl.Top * scale));
                ctrl.Size = new Size((int)(ctrl.Width * scale), (int)(ctrl.Height * scale));
            }
            // The fonts are sized in points, which already follow the DPI, so they keep their size.
        }

        protected override void Dispose(bool disposing)
        {
            // The fonts are released after the base class has disposed the controls that use them,
            // and only on the disposing path, not from a finalizer.
            base.Dispose(disposing);
            if (disposing) { _headerFont.Dispose(); _dataFont.Dispose(); }
        }

        public void UpdateModes(frmMain.Struct1 d, bool isSessionActive, string flightFile)
        {
            // Updates that arrive after the window has closed are dropped silently.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // The queued call runs later on the UI thread, where InvokeRequired is false, so
                // the text is set there; the caller does not wait for it.
                try { BeginInvoke(new Action(() => UpdateModes(d, isSessionActive, flightFile))); }
                catch (InvalidOperationException) { /* closed between the IsDisposed check and the post */ }
                return;
            }

            // Each call replaces the whole text rather than appending to it, and the multiline box
            // needs \r\n to break lines.
            txtLateral.Text =
                $"AUTOPILOT BACKCOURSE HOLD:        {d.ap_BC_active}\r\n" +
                $"AUTOPILOT HEADING LOCK:           {d.ap_heading_lock}\r\n" +
                $"AUTOPILOT APPROACH HOLD:          {d.ap_VAPP_active}\r\n" +
                $"AUTOPILOT APPROACH ACTIVE:        {d.ap_approach_active}\r\n" +
                $"GPS DRIVES NAV1:                  {d.cdi_scr}\r\n" +
                $"AUTOPILOT NAV SELECTED:           {d.nav_sel}\r\n" +
                $"NAV HAS LOCALIZER:1:              {d.nav1_has_loc}\r\n" +
                $"NAV HAS LOCALIZER:2:              {d.nav2_has_loc}\r\n" +
                $"AUTOPILOT NAV1 LOCK:              {d.ap_nav1_lock}\r\n" +
                $"AUTOPILOT FLIGHT DIRECTOR ACTIVE: {d.fd_active}\r\n" +
                $"AUTOPILOT WING LEVELER:           {d.ap_wing_leveler}";

            // Brackets around the title and flight file keep an empty or blank value visible;
            // session state is shown as YES or NO.
            txtVertical.Text =
                $"AUTOPILOT VERTICAL HOLD:          {d.ap_vs_hold}\r\n" +
                $"AUTOPILOT FLIGHT LEVEL CHANGE:    {d.ap_flc_active}\r\n" +
                $"AUTOPILOT AIRSPEED HOLD:          {d.ap_airspeed_hold}\r\n" +
                $"AUTOPILOT ALTITUDE LOCK:          {d.ap_alt_lock}\r\n" +
                $"AUTOPILOT ALTITUDE ARM:           {d.ap_alt_arm}\r\n" +
                $"AUTOPILOT GLIDESLOPE ACTIVE:      {d.ap_gs_active}\r\n" +
                $"AUTOPILOT GLIDESLOPE ARM:         {d.ap_gs_arm}\r\n" +
                $"AUTOPILOT APPROACH IS LOCALIZER:  {d.ap_is_localizer}\r\n" +
                $"AUTOPILOT BANK HOLD:              {d.ap_bank_hold}\r\n" +
                $"AIRCRAFT LOADED:                  {(isSessionActive ? "YES" : "NO")}\r\n" +
                $"TITLE: [{d.title}]\r\n" +
                $"FLIGHT FILE: [{flightFile}]";
        }
    }
}
