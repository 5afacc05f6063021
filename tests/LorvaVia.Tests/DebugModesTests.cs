/*
 * Checks the debug modes window opened from the main window and fed from another thread, and the
 * main window's connected and not connected status. The tests write the file at Ui.SimFile and
 * expect the shown text and label to follow it.
 */
using SimConnect3;

namespace LorvaVia.Tests;

public class DebugModesTests
{
    private static string Shown(DebugModesForm form)
        => Ui.Get<TextBox>(form, "txtLateral").Text + "\r\n" + Ui.Get<TextBox>(form, "txtVertical").Text;

    [Fact]
    public void DebugWindowShowsTheSimulatorsModesAndFollowsTheFile()
    {
        Ui.Reset();
        File.WriteAllText(Ui.SimFile,
            "TITLE=Cessna 172\nAUTOPILOT HEADING LOCK=1\nNAV HAS LOCALIZER:1=1\nAUTOPILOT ALTITUDE LOCK=1\n" +
            "Sim=1\nFlightLoaded=C:\\flights\\vfr.FLT\n");
        var main = Ui.StartMain();
        Ui.Click(main, "DEBUG MODES");
        var debug = Application.OpenForms.OfType<DebugModesForm>().Single();
        try
        {
            Ui.WaitFor(() => Shown(debug).Contains("TITLE: [Cessna 172]"), "the first delivery");
            var shown = Shown(debug);
            // Each label is padded to 34 characters before its value, e.g. the 23-character
            // AUTOPILOT HEADING LOCK: plus 11 spaces, so these strings also pin the column layout.
            Assert.Contains("AUTOPILOT HEADING LOCK:           1", shown);
            Assert.Contains("NAV HAS LOCALIZER:1:              1", shown);
            Assert.Contains("AUTOPILOT ALTITUDE LOCK:          1", shown);
            // Vertical hold is absent from the file, so missing simvars are expected to read 0.
            Assert.Contains("AUTOPILOT VERTICAL HOLD:          0", shown);
            Assert.Contains("AIRCRAFT LOADED:                  YES", shown);
            Assert.Contains("FLIGHT FILE: [C:\\flights\\vfr.FLT]", shown);

            // Rewriting with fewer keys expects every value to be replaced: heading lock drops to
            // 0, and Sim=0 turns AIRCRAFT LOADED to NO through the session flag frmMain keeps from
            // the Sim event.
            File.WriteAllText(Ui.SimFile, "TITLE=Piper\nAUTOPILOT VERTICAL HOLD=1\nSim=0\n");
            Ui.WaitFor(() => Shown(debug).Contains("TITLE: [Piper]"), "the edited file");
            shown = Shown(debug);
            Assert.Contains("AUTOPILOT HEADING LOCK:           0", shown);
            Assert.Contains("AUTOPILOT VERTICAL HOLD:          1", shown);
            Assert.Contains("AIRCRAFT LOADED:                  NO", shown);
        }
        finally
        {
            debug.Close();
            main.Close();
        }
    }

    [Fact]
    public void UpdatesFromAnotherThreadReachTheWindowAndAreDroppedOnceClosed()
    {
        var debug = new DebugModesForm();
        debug.Show();
        var data = new frmMain.Struct1 { title = "A320", ap_gs_arm = 1 };
        // UpdateModes is called off the UI thread and waited on, so any exception would surface
        // from Wait.
        Task.Run(() => debug.UpdateModes(data, true, "x.FLT")).Wait();
        Ui.WaitFor(() => Shown(debug).Contains("TITLE: [A320]"), "the update");
        Assert.Contains("AUTOPILOT GLIDESLOPE ARM:         1", Shown(debug));

        debug.Close();
        Assert.True(debug.IsDisposed);
        // This call passes only if UpdateModes returns without throwing on a disposed window.
        Task.Run(() => debug.UpdateModes(data, false, "y.FLT")).Wait();
    }

    [Fact]
    public void MainWindowConnectsWhileTheSimulatorRunsAndNotAfterItQuits()
    {
        Ui.Reset();
        var main = Ui.StartMain();
        var status = Ui.Get<Label>(main, "lblStatus");
        try
        {
            File.WriteAllText(Ui.SimFile, "Sim=1\n");
            Ui.WaitFor(() => status.Text == "Simulator: connected", "a connection");
            File.Delete(Ui.SimFile);
            // frmMain shows not connected again only in Disconnect, which is reached from the quit
            // message.
            Ui.WaitFor(() => status.Text == "Simulator: not connected", "the quit");
        }
        finally
        {
            main.Close();
        }
    }
}
