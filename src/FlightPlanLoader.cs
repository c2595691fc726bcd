using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Reads the newest MSFS flight plan (*.pln directly in the chosen folder) into FlightPlanData.
    /// </summary>
    public static class FlightPlanLoader
    {
        public static bool TryLoadNewest(string? folder, out FlightPlanData plan)
        {
            plan = default;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return false;

            // Only the folder itself is searched, not subfolders. The newest file is chosen by
            // last write time.
            string? newest = Directory.GetFiles(folder, "*.pln")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (newest == null)
                return false;

            try
            {
                // On any parse error, plan stays at its default and false is returned.
                plan = Parse(newest);
                AppLogger.Log("FlightPlanLoader", "Flight plan loaded: " + plan.DepartureIcao + " → " + plan.ArrivalIcao
                    + " | dep RWY " + plan.DepartureRunway + " | arr RWY " + plan.ArrivalRunway
                    + " | " + plan.FlightType + " | FL " + plan.CruiseAltitudeFeet + " | " + Path.GetFileName(newest));
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Log("FlightPlanLoader", "Flight plan read error: " + Path.GetFileName(newest) + " | " + ex.Message);
                return false;
            }
        }

        public static FlightPlanData Parse(string path)
        {
            // First throws when the file has no FlightPlan.FlightPlan element; TryLoadNewest
            // catches it.
            XElement fp = XDocument.Load(path).Descendants("FlightPlan.FlightPlan").First();
            var plan = new FlightPlanData
            {
                SourcePath = path,
                DepartureIcao = Text(fp, "DepartureID"),
                ArrivalIcao = Text(fp, "DestinationID"),
                FlightType = Text(fp, "FPType"),
                DepartureRunway = RunwayFromPosition(Text(fp, "DeparturePosition")) ?? Runway(fp.Element("DepartureDetails")) ?? "",
                ArrivalRunway = Runway(fp.Element("ApproachDetails")) ?? Runway(fp.Element("ArrivalDetails")) ?? ""
            };

            // The result is ignored, so a missing or unreadable altitude leaves 0, which turns off
            // the cruise-altitude match. The invariant culture reads "35000.0" the same under any
            // system locale.
            double.TryParse(Text(fp, "CruisingAlt"), NumberStyles.Float, CultureInfo.InvariantCulture, out double cruise);
            plan.CruiseAltitudeFeet = (int)Math.Round(cruise);

            // Arrival coordinates are set only when the airport is found.
            if (AirportDatabase.TryGetAirportCoordinates(plan.ArrivalIcao, out double lat, out double lon))
            {
                plan.ArrivalLat = lat;
                plan.ArrivalLon = lon;
            }

            return plan;
        }

        private static string Text(XElement parent, string name)
        {
            return parent.Element(name)?.Value.Trim() ?? "";
        }

        /// <summary>
        /// A departure position such as "28L" names a runway; a parking spot does not.
        /// </summary>
        private static string? RunwayFromPosition(string position)
        {
            return position.Length > 0 && char.IsDigit(position[0]) ? position : null;
        }

        private static string? Runway(XElement? details)
        {
            string number = details == null ? "" : Text(details, "RunwayNumberFP");
            if (number.Length == 0)
                return null;

            string designator = Text(details!, "RunwayDesignatorFP").ToUpperInvariant();
            // The switch binds tighter than +, so "28" with "LEFT" gives "28L". An unknown
            // designator leaves the bare number.
            return number + designator switch
            {
                "LEFT" => "L",
                "RIGHT" => "R",
                "CENTER" => "C",
                "WATER" => "W",
                _ => ""
            };
        }
    }
}
