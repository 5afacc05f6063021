// Stand-in for the rotAIR and PulsAIR USB controllers, a device that can't be attached here. The
// attached controllers are a text file, named by the environment variable LORVAVIA_DEVICES (default:
// devices.txt in the working folder); a missing file means nothing is attached. One line per attached
// controller, in the order they were attached: its product name (rotAIR GC, rotAIR ANA, rotAIR GC(AM)
// or PulsAIR), then the numbers of the buttons held down, e.g. "rotAIR GC 1 9" or "PulsAIR 13".
namespace LorvaVia.Usb;

internal sealed class UsbController
{
    public string Product = "";
    public HashSet<int> Held = new();

    public bool IsPressed(int button) => Held.Contains(button);
}

internal static class UsbControllers
{
    private static string DevicesFile => Environment.GetEnvironmentVariable("LORVAVIA_DEVICES") ?? "devices.txt";

    private static volatile UsbController[] _attached = Array.Empty<UsbController>();
    private static int _readAt;
    private static bool _read;

    /// <summary>
    /// The attached controllers. The file is read again at most every 5 ms, so that a poll loop may
    /// call this for every button of every cycle.
    /// </summary>
    public static UsbController[] Attached()
    {
        int now = Environment.TickCount;
        if (_read && unchecked(now - _readAt) < 5) return _attached;
        _read = true;
        _readAt = now;
        var attached = new List<UsbController>();
        if (File.Exists(DevicesFile))
            foreach (var line in File.ReadAllLines(DevicesFile))
            {
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                var controller = new UsbController();
                while (words.Count > 1 && int.TryParse(words[words.Count - 1], out int button))
                {
                    controller.Held.Add(button);
                    words.RemoveAt(words.Count - 1);
                }
                controller.Product = string.Join(" ", words);
                if (words.Count > 0) attached.Add(controller);
            }
        return _attached = attached.ToArray();
    }
}
