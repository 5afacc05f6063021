/*
 * Drives the devices test overlay through the main window's button and rewrites the file at
 * Ui.DevicesFile to attach controllers and hold buttons. It checks the lamps, rotary rings, the
 * warning and closing. Each line of that file is expected to be one controller, product first,
 * then its held button numbers.
 */
using System.Drawing;
using SimConnect3;

namespace LorvaVia.Tests;

public class DevicesTestTests
{
    /// <summary>
    /// Opens the overlay from the main window's DEVICES TEST button, with the controllers attached
    /// that the devices file lists (none when it is null).
    /// </summary>
    private static void WithOverlay(string? devices, Action<frmMain, DevicesTestForm> test)
    {
        Ui.Reset();
        if (devices != null) File.WriteAllText(Ui.DevicesFile, devices);
        var main = Ui.StartMain();
        try
        {
            Ui.Click(main, "DEVICES TEST");
            test(main, main.OwnedForms.OfType<DevicesTestForm>().Single());
        }
        finally
        {
            main.Close();
        }
    }

    private static Panel Lamp(DevicesTestForm form, string lamps, int index) => Ui.Get<Panel[]>(form, lamps)[index];

    /// <summary>
    /// Reads the bool field named lit from the element at index of _rot by reflection, since the
    /// element type is not referenced here.
    /// </summary>
    private static bool Rotary(DevicesTestForm form, int index, string lit)
    {
        var rotary = Ui.Get<Array>(form, "_rot").GetValue(index);
        return (bool)rotary.GetType().GetField(lit).GetValue(rotary);
    }

    [Fact]
    public void HeldButtonsOfTheAttachedControllersLightTheOverlay() => WithOverlay("rotAIR GC 5\nPulsAIR 13\n", (main, form) =>
    {
        // The overlay is built from the main window's Bounds, so it is expected to cover the main
        // window completely.
        Assert.True(form.Bounds.Contains(main.Bounds));
        var lamp = Lamp(form, "_indB1", 0);
        Ui.WaitFor(() => lamp.Visible && lamp.BackColor == Color.DodgerBlue, "Puls1 lamp 0 in blue");
        Ui.WaitFor(() => Rotary(form, 0, "FillBlueLit"), "rotary 0 filled in blue");
    });

    [Fact]
    public void APressFlashesItsLampOnEitherPulsAIR() => WithOverlay(null, (_, form) =>
    {
        var seen = new List<string>();
        Panel puls1 = Lamp(form, "_indB1", 0), puls2 = Lamp(form, "_indP2", 0);
        puls1.VisibleChanged += (_, _) => seen.Add($"Puls1 {puls1.Visible} {puls1.BackColor.Name}");
        puls2.VisibleChanged += (_, _) => seen.Add($"Puls2 {puls2.Visible}");
        File.WriteAllText(Ui.DevicesFile, "PulsAIR 1\nPulsAIR 13\n");
        // Both buttons stay held in the file, so seeing each lamp go off expects a flash of
        // limited length rather than a lamp lit for as long as it is pressed.
        Ui.WaitFor(() => seen.Contains("Puls1 False Lime") && seen.Contains("Puls2 False"), "both flashes to end while held");
        Assert.Contains("Puls1 True Lime", seen);
        Assert.Contains("Puls2 True", seen);
    });

    [Fact]
    public void RotaryStepsLightTheirHalfRingOneAfterAnother() => WithOverlay(null, (_, form) =>
    {
        // Seeded with an empty entry and appended to only on change, so inner0 is the sequence of
        // distinct ring states of rotary 0. Holding 9 and 10 is expected to give a CW step, then a
        // CCW step, each followed by a dark ring.
        var inner0 = new List<string> { "" };
        bool t2r4Inner = false;
        form.Invalidated += (_, _) =>
        {
            var lit = (Rotary(form, 0, "InnerCircleLit") ? "CW" : "") + (Rotary(form, 0, "InnerAltCircleLit") ? "CCW" : "");
            if (lit != inner0.Last()) inner0.Add(lit);
            t2r4Inner |= Rotary(form, 6, "InnerCircleLit");
        };
        File.WriteAllText(Ui.DevicesFile, "rotAIR GC 9 10\n");
        Ui.WaitFor(() => inner0.Count >= 5, "the CW and the CCW step");
        Assert.Equal(new[] { "", "CW", "", "CCW", "" }, inner0.Take(5));

        // The first line keeps one controller of that product with nothing held, so button 34
        // belongs to the second one, which G2(34) reads.
        File.WriteAllText(Ui.DevicesFile, "rotAIR GC\nrotAIR GC 34\n");
        Ui.WaitFor(() => t2r4Inner, "GC2 B34 to step the inner ring of rotary 6");
    });

    [Fact]
    public void DetachedControllersAreBlankedAndANAModeWarns() => WithOverlay("rotAIR GC 5\nPulsAIR 13\n", (_, form) =>
    {
        var lamp = Lamp(form, "_indB1", 0);
        Ui.WaitFor(() => lamp.Visible && Rotary(form, 0, "FillBlueLit"), "the held buttons");
        Assert.False(Ui.Get<bool>(form, "_warningVisible"));

        // The file now lists only a controller with another product string, so the lamps and ring
        // are expected to blank and the warning to show.
        File.WriteAllText(Ui.DevicesFile, "rotAIR ANA 5\n");
        Ui.WaitFor(() => !lamp.Visible && !Rotary(form, 0, "FillBlueLit") && Ui.Get<bool>(form, "_warningVisible"),
            "a blank overlay with the warning");

        Ui.Get<Button>(form, "_closeButton").PerformClick();
        Assert.True(form.IsDisposed);
    });
}
