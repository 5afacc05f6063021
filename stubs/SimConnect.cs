// Stand-in for the managed SimConnect client (Microsoft.FlightSimulator.SimConnect), which ships only
// with the simulator's SDK; the simulator itself can't run here. It holds only the members that frmMain
// calls. Its simulator is a text file, named by the environment variable LORVAVIA_SIM (default: sim.txt
// in the working folder), of NAME=value lines: simvars by name (an unlisted one reads 0, or empty for a
// string), Sim=1 or Sim=0 for the Sim system event and FlightLoaded=<.FLT path> for FlightLoaded.
// While the file is missing no simulator runs: connecting fails, and a connected client gets quit.
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { FLOAT64, STRING256 }

public enum SIMCONNECT_SIMOBJECT_TYPE { USER }

public class SIMCONNECT_RECV { }

public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
{
    public uint uEventID;
    public uint dwData;
}

public class SIMCONNECT_RECV_EVENT_FILENAME : SIMCONNECT_RECV_EVENT
{
    public string szFileName = "";
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV
{
    public object[] dwData = Array.Empty<object>();
}

public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;

    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
    public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
    public delegate void RecvEventFilenameEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME data);
    public delegate void RecvSimobjectDataBytypeEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data);

    public event RecvQuitEventHandler? OnRecvQuit;
    public event RecvEventEventHandler? OnRecvEvent;
    public event RecvEventFilenameEventHandler? OnRecvEventFilename;
    public event RecvSimobjectDataBytypeEventHandler? OnRecvSimobjectDataBytype;

    private static string SimFile => Environment.GetEnvironmentVariable("LORVAVIA_SIM") ?? "sim.txt";

    private readonly Dictionary<Enum, List<(string Name, SIMCONNECT_DATATYPE Type)>> _definitions = new();
    private readonly Dictionary<Enum, Type> _structs = new();
    private readonly Dictionary<string, Enum> _events = new();
    private readonly Dictionary<string, string> _eventValues = new();
    private readonly List<(Enum Request, Enum Define)> _requests = new();
    private bool _closed;

    public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle? hEventHandle, uint ConfigIndex)
    {
        if (!File.Exists(SimFile))
            throw new COMException("Error occurred in SimConnect: the simulator is not running.", unchecked((int)0x80004005));
    }

    public void AddToDataDefinition(Enum DefineID, string DatumName, string? UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
    {
        if (!_definitions.TryGetValue(DefineID, out var datums)) _definitions[DefineID] = datums = new();
        datums.Add((DatumName, DatumType));
    }

    public void RegisterDataDefineStruct<T>(Enum dwID) => _structs[dwID] = typeof(T);

    public void SubscribeToSystemEvent(Enum EventID, string SystemEventName) => _events[SystemEventName] = EventID;

    public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
        => _requests.Add((RequestID, DefineID));

    /// <summary>
    /// Reads the simulator file once and dispatches, on the calling thread, what changed since the last
    /// call: quit, changed system events, then one delivery per pending data request.
    /// </summary>
    public void ReceiveMessage()
    {
        if (_closed) return;
        if (!File.Exists(SimFile))
        {
            _closed = true;
            OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV());
            return;
        }
        var values = new Dictionary<string, string>();
        foreach (var line in File.ReadAllLines(SimFile))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }

        foreach (var ev in _events)
        {
            values.TryGetValue(ev.Key, out var value);
            _eventValues.TryGetValue(ev.Key, out var last);
            if ((value ?? "") == (last ?? "")) continue;
            _eventValues[ev.Key] = value ?? "";
            uint id = Convert.ToUInt32(ev.Value);
            if (ev.Key == "FlightLoaded")
                OnRecvEventFilename?.Invoke(this, new SIMCONNECT_RECV_EVENT_FILENAME { uEventID = id, szFileName = value ?? "" });
            else
                OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = id, dwData = uint.TryParse(value, out var n) ? n : 0 });
        }

        var requests = _requests.ToArray();
        _requests.Clear();
        foreach (var (_, define) in requests)
        {
            // The registered struct's fields take the defined simvars in definition order.
            object data = Activator.CreateInstance(_structs[define]);
            var fields = data.GetType().GetFields().OrderBy(f => f.MetadataToken).ToArray();
            var datums = _definitions[define];
            for (int i = 0; i < datums.Count; i++)
            {
                values.TryGetValue(datums[i].Name, out var value);
                fields[i].SetValue(data, datums[i].Type == SIMCONNECT_DATATYPE.STRING256
                    ? value ?? ""
                    : double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0.0);
            }
            OnRecvSimobjectDataBytype?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwData = new[] { data } });
        }
    }

    public void Dispose() => _closed = true;
}
