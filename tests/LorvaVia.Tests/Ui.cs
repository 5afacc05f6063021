using System.Diagnostics;
using System.Reflection;
using SimConnect3;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorvaVia.Tests;

/// <summary>
/// Runs the program's windows on the test thread: the simulator and controller files live in a
/// fresh folder, and waits pump the message loop.
/// </summary>
internal static class Ui
{
    public static readonly string SimFile = Path.Combine(Path.GetTempPath(), "lorvavia-tests", "sim.txt");
    public static readonly string DevicesFile = Path.Combine(Path.GetTempPath(), "lorvavia-tests", "devices.txt");

    public static void Reset()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SimFile));
        File.Delete(SimFile);
        File.Delete(DevicesFile);
        Environment.SetEnvironmentVariable("LORVAVIA_SIM", SimFile);
        Environment.SetEnvironmentVariable("LORVAVIA_DEVICES", DevicesFile);
    }

    /// <summary>
    /// Pumps messages until the condition holds; fails after a generous bound.
    /// </summary>
    public static void WaitFor(Func<bool> condition, string what)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < 10000, "timed out waiting for " + what);
            Application.DoEvents();
            Thread.Sleep(2);
        }
    }

    public static frmMain StartMain()
    {
        var main = new frmMain();
        main.Show();
        return main;
    }

    public static void Click(Form form, string text)
        => form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();

    public static T Get<T>(object target, string field)
        => (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target)!;
}
