// Stand-in for the simulator's Microsoft.FlightSimulator.SimConnect library (only the members the
// program calls). It stands in for Microsoft Flight Simulator itself: it replays a recorded flight
// from the CSV file named by the SIMCONNECT_REPLAY environment variable. The header holds the datum
// names given to AddToDataDefinition; each row is one sample (numbers in invariant culture,
// booleans 0/1). Each ReceiveMessage after the open message hands the next row, filled into the
// registered struct in definition order; after the last row it raises OnRecvQuit. With no such
// file the constructor throws COMException, as when no simulator runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE
    {
        INVALID,
        INT32,
        INT64,
        FLOAT32,
        FLOAT64,
        STRING8,
        STRING32,
        STRING64,
        STRING128,
        STRING256,
        STRING260,
        STRINGV
    }

    public enum SIMCONNECT_PERIOD
    {
        NEVER,
        ONCE,
        VISUAL_FRAME,
        SIM_FRAME,
        SECOND
    }

    public enum SIMCONNECT_DATA_REQUEST_FLAG
    {
        DEFAULT = 0,
        CHANGED = 1,
        TAGGED = 2
    }

    public class SIMCONNECT_RECV
    {
        public uint dwID;
    }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
        public string szApplicationName = "";
    }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
        public uint dwException;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
        public uint dwDefineID;
        public object[] dwData = new object[0];
    }

    public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
    public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;

        private sealed class Datum
        {
            public string Name = "";
            public SIMCONNECT_DATATYPE Type;
        }

        private readonly string[] _header;
        private readonly List<string[]> _rows = new List<string[]>();
        private readonly Dictionary<uint, List<Datum>> _definitions = new Dictionary<uint, List<Datum>>();
        private readonly Dictionary<uint, Type> _structs = new Dictionary<uint, Type>();
        private uint? _requestId;
        private uint _requestDefinition;
        private int _nextRow;
        private bool _opened;
        private bool _quit;
        private bool _disposed;

        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvExceptionEventHandler OnRecvException;
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;

        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            string path = Environment.GetEnvironmentVariable("SIMCONNECT_REPLAY");
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new COMException("Error occured in SimConnect: no simulator is running.", unchecked((int)0x80004005));

            string[] lines = File.ReadAllLines(path);
            _header = lines.Length > 0 ? SplitRow(lines[0]) : new string[0];
            for (int i = 1; i < lines.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(lines[i]))
                    _rows.Add(SplitRow(lines[i]));
            }
        }

        /// <summary>
        /// UnitsName, fEpsilon and DatumID are ignored here and the CSV values are used as written,
        /// whereas the simulator converts each datum into the named units.
        /// </summary>
        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            ThrowIfDisposed();
            uint id = Convert.ToUInt32(DefineID);
            if (!_definitions.TryGetValue(id, out var list))
                _definitions[id] = list = new List<Datum>();
            list.Add(new Datum { Name = DatumName, Type = DatumType });
        }

        public void RegisterDataDefineStruct<T>(Enum dwID)
        {
            ThrowIfDisposed();
            _structs[Convert.ToUInt32(dwID)] = typeof(T);
        }

        /// <summary>
        /// ObjectID, Flags, origin, interval and limit are ignored, and every period other than
        /// NEVER acts the same way: one row per ReceiveMessage. The simulator sends data at the
        /// chosen period.
        /// </summary>
        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            ThrowIfDisposed();
            uint define = Convert.ToUInt32(DefineID);
            if (!_definitions.ContainsKey(define) || !_structs.ContainsKey(define))
            {
                OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION { dwException = 1 });
                return;
            }

            _requestId = Period == SIMCONNECT_PERIOD.NEVER ? (uint?)null : Convert.ToUInt32(RequestID);
            _requestDefinition = define;
        }

        /// <summary>
        /// Dispatches one message: the open message first, then one replay row per call while a
        /// request is active, then the quit message once the rows run out.
        /// </summary>
        public void ReceiveMessage()
        {
            ThrowIfDisposed();
            if (!_opened)
            {
                _opened = true;
                OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN { szApplicationName = "SimConnect replay" });
                return;
            }

            if (_quit || _requestId == null)
                return;

            if (_nextRow >= _rows.Count)
            {
                _quit = true;
                OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV());
                return;
            }

            object sample = BuildSample(_rows[_nextRow++]);
            OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA
            {
                dwRequestID = _requestId.Value,
                dwObjectID = SIMCONNECT_OBJECT_ID_USER,
                dwDefineID = _requestDefinition,
                dwData = new[] { sample }
            });
        }

        /// <summary>
        /// This only marks the object as disposed; the simulator's library also closes its
        /// connection here.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }

        private object BuildSample(string[] row)
        {
            Type type = _structs[_requestDefinition];
            List<Datum> datums = _definitions[_requestDefinition];
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            Array.Sort(fields, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
            object sample = Activator.CreateInstance(type);

            for (int i = 0; i < datums.Count && i < fields.Length; i++)
            {
                int column = Array.FindIndex(_header, h => string.Equals(h, datums[i].Name, StringComparison.OrdinalIgnoreCase));
                string raw = column >= 0 && column < row.Length ? row[column] : "";
                fields[i].SetValue(sample, Parse(raw, datums[i].Type, fields[i].FieldType));
            }

            return sample;
        }

        private static object Parse(string raw, SIMCONNECT_DATATYPE type, Type fieldType)
        {
            if (type >= SIMCONNECT_DATATYPE.STRING8)
                return raw;

            double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value);
            return Convert.ChangeType(value, fieldType, CultureInfo.InvariantCulture);
        }

        private static string[] SplitRow(string line)
        {
            string[] cells = line.Split(',');
            for (int i = 0; i < cells.Length; i++)
                cells[i] = cells[i].Trim().Trim('"');
            return cells;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(SimConnect));
        }
    }
}
