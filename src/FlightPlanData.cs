/*
 * Holds flight plan values. Arrival coordinates count as present only when latitude or longitude
 * differs from zero by more than 0.0001.
 */
using System;

namespace MSFS2024_VIP
{
    public struct FlightPlanData
    {
        public string SourcePath;
        public string DepartureIcao;
        public string ArrivalIcao;
        public string DepartureRunway;
        public string ArrivalRunway;
        public string FlightType;
        public int CruiseAltitudeFeet;
        public double ArrivalLat;
        public double ArrivalLon;
        public bool HasArrivalCoordinates => Math.Abs(ArrivalLat) > 0.0001 || Math.Abs(ArrivalLon) > 0.0001;
    }
}
