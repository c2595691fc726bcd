using System;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Opens SimConnect, registers one data definition of the user aircraft, requests it every
    /// second and raises DataReceived with each sample as AircraftData. The owner pumps messages
    /// by calling ReceiveMessage.
    /// </summary>
    public sealed class RealSimConnect : IDisposable
    {
        /// <summary>
        /// SimConnect posts this message to windowHandle when data is waiting; ReceiveMessage
        /// dispatches it.
        /// </summary>
        private const uint WM_USER_SIMCONNECT = 0x0402;

        private enum Definitions
        {
            UserAircraft
        }

        private enum Requests
        {
            UserAircraft
        }

        /// <summary>
        /// Field order is the order of AddToDataDefinition calls in Open.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct SimVars
        {
            public double PlaneAltitude;
            public double GroundVelocity;
            public double AirspeedIndicated;
            public double VerticalSpeed;
            public double SimOnGround;
            public double EngineCombustion;
            public double Latitude;
            public double Longitude;
            public double HeadingMagnetic;
            public double AltitudeAboveGround;
            public double GearHandlePosition;
            public double FlapsHandlePercent;
            public double BankDegrees;
            public double FuelTotalQuantity;
            public double FuelTotalCapacity;
            public double ZuluTime;
            public double LocalTime;
            public double SimulationRate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Title;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string AtcModel;
        }

        private SimConnect? _simConnect;
        private bool _openFailureLogged;

        public event Action<AircraftData> DataReceived;
        /// <summary>
        /// Raised when the simulator quits or the connection fails; the connection is closed by then.
        /// </summary>
        public event Action Disconnected;

        public bool IsOpen => _simConnect != null;

        public bool TryOpen(IntPtr windowHandle)
        {
            // An open connection is reused without registering the definition again.
            if (_simConnect != null)
                return true;

            try
            {
                var sim = new SimConnect("FlightMSFS", windowHandle, WM_USER_SIMCONNECT, null, 0);
                sim.OnRecvOpen += (s, d) => Log("SimConnect opened");
                sim.OnRecvQuit += (s, d) =>
                {
                    Log("Simulator quit");
                    Close();
                };
                sim.OnRecvException += (s, d) => Log("SimConnect exception: " + d.dwException);
                sim.OnRecvSimobjectData += OnRecvSimobjectData;

                Add(sim, "PLANE ALTITUDE", "feet");
                Add(sim, "GROUND VELOCITY", "knots");
                Add(sim, "AIRSPEED INDICATED", "knots");
                Add(sim, "VERTICAL SPEED", "feet per minute");
                Add(sim, "SIM ON GROUND", "bool");
                Add(sim, "GENERAL ENG COMBUSTION:1", "bool");
                Add(sim, "PLANE LATITUDE", "degrees");
                Add(sim, "PLANE LONGITUDE", "degrees");
                Add(sim, "PLANE HEADING DEGREES MAGNETIC", "degrees");
                Add(sim, "PLANE ALT ABOVE GROUND", "feet");
                Add(sim, "GEAR HANDLE POSITION", "bool");
                Add(sim, "FLAPS HANDLE PERCENT", "percent");
                Add(sim, "PLANE BANK DEGREES", "degrees");
                Add(sim, "FUEL TOTAL QUANTITY", "gallons");
                Add(sim, "FUEL TOTAL CAPACITY", "gallons");
                Add(sim, "ZULU TIME", "seconds");
                Add(sim, "LOCAL TIME", "seconds");
                Add(sim, "SIMULATION RATE", "number");
                // The two strings are added last to match the last two struct fields.
                sim.AddToDataDefinition(Definitions.UserAircraft, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, uint.MaxValue);
                sim.AddToDataDefinition(Definitions.UserAircraft, "ATC MODEL", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, uint.MaxValue);
                // Must follow every AddToDataDefinition call for this definition.
                sim.RegisterDataDefineStruct<SimVars>(Definitions.UserAircraft);
                // One sample per second for the user aircraft, as long as the connection is open.
                sim.RequestDataOnSimObject(Requests.UserAircraft, Definitions.UserAircraft, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                // The field is set only after all setup calls succeed, so IsOpen stays false when
                // any of them throws.
                _simConnect = sim;
                // A success re-arms logging, so the next run of failures is logged once again.
                _openFailureLogged = false;
                Log("Connected to the simulator");
                return true;
            }
            catch (COMException ex)
            {
                // Logged once per run of failures, so the retry timer does not flood the log.
                if (!_openFailureLogged)
                    Log("SimConnect not available: " + ex.Message);
                _openFailureLogged = true;
                return false;
            }
        }

        public void ReceiveMessage()
        {
            try
            {
                // Does nothing while closed.
                _simConnect?.ReceiveMessage();
            }
            catch (COMException ex)
            {
                Log("SimConnect receive error: " + ex.Message);
                // A receive failure closes the connection, which raises Disconnected.
                Close();
            }
        }

        public void Close()
        {
            if (_simConnect == null)
                return;

            _simConnect.Dispose();
            // Cleared before Disconnected, so handlers see IsOpen false and a second Close does
            // nothing.
            _simConnect = null;
            Log("Disconnected from the simulator");
            Disconnected?.Invoke();
        }

        public void Dispose()
        {
            Close();
        }

        internal static AircraftData ToAircraftData(SimVars v)
        {
            return new AircraftData
            {
                PlaneAltitude = v.PlaneAltitude,
                GroundSpeed = v.GroundVelocity,
                IndicatedAirspeed = v.AirspeedIndicated,
                VerticalSpeed = v.VerticalSpeed,
                OnGround = v.SimOnGround != 0,
                EngineRunning = v.EngineCombustion != 0,
                Latitude = v.Latitude,
                Longitude = v.Longitude,
                HeadingDegrees = v.HeadingMagnetic,
                AltitudeAboveGround = v.AltitudeAboveGround,
                // The handle reads 1 when the gear is down.
                GearUp = v.GearHandlePosition == 0,
                FlapsPercent = v.FlapsHandlePercent,
                Bank = v.BankDegrees,
                FuelPercent = v.FuelTotalCapacity > 0 ? v.FuelTotalQuantity / v.FuelTotalCapacity * 100.0 : 0,
                ZuluTimeSeconds = v.ZuluTime,
                LocalTimeSeconds = v.LocalTime,
                SimulationRate = v.SimulationRate,
                Title = v.Title,
                AtcModel = v.AtcModel
            };
        }

        private void OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            // Other requests and empty payloads are ignored.
            if (data.dwRequestID != (uint)Requests.UserAircraft || data.dwData.Length == 0)
                return;

            // Raised on the thread that calls ReceiveMessage.
            DataReceived?.Invoke(ToAircraftData((SimVars)data.dwData[0]));
        }

        private static void Add(SimConnect sim, string datum, string units)
        {
            sim.AddToDataDefinition(Definitions.UserAircraft, datum, units, SIMCONNECT_DATATYPE.FLOAT64, 0.0f, uint.MaxValue);
        }

        private static void Log(string message)
        {
            AppLogger.Log("RealSimConnect", message);
        }
    }
}
