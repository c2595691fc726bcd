namespace MSFS2024_VIP
{
    /// <summary>
    /// Value type: assigning or passing it copies every field. In a default instance, Title and
    /// AtcModel are null.
    /// </summary>
    public struct AircraftData
    {
        public double PlaneAltitude;
        public double GroundSpeed;
        public double IndicatedAirspeed;
        public double VerticalSpeed;
        public bool OnGround;
        public bool EngineRunning;
        public double Latitude;
        public double Longitude;
        public double HeadingDegrees;
        public double AltitudeAboveGround;
        public bool GearUp;
        public double FlapsPercent;
        public double Bank;
        public double FuelPercent;
        public double ZuluTimeSeconds;
        public double LocalTimeSeconds;
        public double SimulationRate;
        public string Title;
        public string AtcModel;
    }

    public enum FlightPhaseType
    {
        Preflight,
        Boarding,
        Taxi,
        Takeoff,
        Climb,
        Cruise,
        Descent,
        Approach,
        Landing,
        PostFlight
    }
}
