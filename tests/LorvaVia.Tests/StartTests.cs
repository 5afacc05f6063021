/*
 * Runs the real entry point and closes the main window from an Idle handler once it is visible, so
 * Application.Run returns and the captured icon and status can be asserted.
 */
using SimConnect3;

namespace LorvaVia.Tests;

public class StartTests
{
    [Fact]
    public void StartOpensMainWindowWithIconAndSaysNotConnected()
    {
        Ui.Reset();
        frmMain? main = null;
        string status = "";
        EventHandler idle = (_, _) =>
        {
            main ??= Application.OpenForms.OfType<frmMain>().FirstOrDefault();
            if (main == null || !main.Visible) return;
            status = Ui.Get<Label>(main, "lblStatus").Text;
            main.Close();
        };
        Application.Idle += idle;
        try
        {
            typeof(frmMain).Assembly.EntryPoint.Invoke(null, null);
        }
        finally
        {
            Application.Idle -= idle;
        }
        Assert.NotNull(main);
        // Icons are compared by their saved bytes, since Icon has no value equality.
        Assert.Equal(Bytes(Properties.Resources.logo), Bytes(main!.Icon));
        Assert.Equal("Simulator: not connected", status);
    }

    private static byte[] Bytes(System.Drawing.Icon icon)
    {
        using var stream = new MemoryStream();
        icon.Save(stream);
        return stream.ToArray();
    }
}
