using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MSFS2024_VIP.Tests
{
    public class TelemetryFeedTests
    {
        /// <summary>
        /// The replay rows below give their values in this column order, one value per column.
        /// </summary>
        internal const string Header = "PLANE ALTITUDE,GROUND VELOCITY,AIRSPEED INDICATED,VERTICAL SPEED,SIM ON GROUND,GENERAL ENG COMBUSTION:1,"
            + "PLANE LATITUDE,PLANE LONGITUDE,PLANE HEADING DEGREES MAGNETIC,PLANE ALT ABOVE GROUND,GEAR HANDLE POSITION,FLAPS HANDLE PERCENT,"
            + "PLANE BANK DEGREES,FUEL TOTAL QUANTITY,FUEL TOTAL CAPACITY,ZULU TIME,LOCAL TIME,SIMULATION RATE,TITLE,ATC MODEL";

        private static string TempFolder()
        {
            string folder = Path.Combine(TestEnvironment.ConfigHome, "case-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void ReplayRowsReachAircraftDataThenTheSimulatorQuits()
        {
            string csv = Path.Combine(TempFolder(), "flight.csv");
            File.WriteAllLines(csv, new[]
            {
                Header,
                "1513.5,142.5,150.25,-720,0,1,37.6,-122.4,284.5,1500,1,30,-12.5,1600,6400,68400,43200,1,Airbus A320neo,A20N",
                "13,0,0,0,1,0,37.61,-122.41,90,0,0,0,0,3200,6400,68401,43201,2,Airbus A320neo,A20N"
            });
            // The variable is process-wide and stays set after the test, so each test here sets
            // its own path before opening.
            Environment.SetEnvironmentVariable("SIMCONNECT_REPLAY", csv);

            var samples = new List<AircraftData>();
            int disconnects = 0;
            using (var sim = new RealSimConnect())
            {
                sim.DataReceived += samples.Add;
                sim.Disconnected += () => disconnects++;
                Assert.True(sim.TryOpen(IntPtr.Zero));

                // There are four receive calls for two data rows. The calls after the last row
                // must close the feed exactly once and add no sample, as the asserts below check.
                for (int i = 0; i < 4; i++)
                    sim.ReceiveMessage();

                Assert.False(sim.IsOpen);
            }

            Assert.Equal(1, disconnects);
            Assert.Equal(2, samples.Count);
            AircraftData a = samples[0];
            Assert.Equal(1513.5, a.PlaneAltitude);
            Assert.Equal(142.5, a.GroundSpeed);
            Assert.Equal(150.25, a.IndicatedAirspeed);
            Assert.Equal(-720, a.VerticalSpeed);
            Assert.False(a.OnGround);
            Assert.True(a.EngineRunning);
            Assert.Equal(284.5, a.HeadingDegrees);
            Assert.Equal(1500, a.AltitudeAboveGround);
            // Gear handle 1 gives GearUp false; the second row's 0 gives true.
            Assert.False(a.GearUp);
            Assert.Equal(30, a.FlapsPercent);
            Assert.Equal(-12.5, a.Bank);
            // Fuel quantity over capacity: 1600 / 6400 = 25; the second row has 3200 / 6400 = 50.
            Assert.Equal(25, a.FuelPercent);
            Assert.Equal("Airbus A320neo", a.Title);
            Assert.Equal("A20N", a.AtcModel);

            AircraftData b = samples[1];
            Assert.True(b.OnGround);
            Assert.False(b.EngineRunning);
            Assert.True(b.GearUp);
            Assert.Equal(50, b.FuelPercent);
            Assert.Equal(2, b.SimulationRate);
        }

        [Fact]
        public void OpeningFailsWithoutASimulator()
        {
            // The file does not exist, so opening has to fail and leave the feed closed.
            Environment.SetEnvironmentVariable("SIMCONNECT_REPLAY", Path.Combine(TempFolder(), "none.csv"));
            using (var sim = new RealSimConnect())
            {
                Assert.False(sim.TryOpen(IntPtr.Zero));
                Assert.False(sim.IsOpen);
            }
        }

        [Fact]
        public void NewestPlanInTheFolderBecomesFlightPlanData()
        {
            string folder = TempFolder();
            string older = Path.Combine(folder, "old.pln");
            File.WriteAllText(older, Plan("UUEE", "ULLI", "<DeparturePosition>24C</DeparturePosition>", ""));
            // Backdating by an hour makes new.pln the newest no matter how fast the writes run.
            File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));
            File.WriteAllText(Path.Combine(folder, "new.pln"), Plan("KSFO", "KLAS",
                "<DeparturePosition>PARKING 12</DeparturePosition><DepartureDetails><RunwayNumberFP>28</RunwayNumberFP><RunwayDesignatorFP>RIGHT</RunwayDesignatorFP></DepartureDetails>",
                "<ArrivalDetails><RunwayNumberFP>19</RunwayNumberFP><RunwayDesignatorFP>NONE</RunwayDesignatorFP></ArrivalDetails>"));
            // sub/newest.pln is written last but sits in a subfolder; the KSFO asserts show it is
            // not picked.
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "newest.pln"), Plan("UUDD", "UUWW", "", ""));

            Assert.True(FlightPlanLoader.TryLoadNewest(folder, out FlightPlanData plan));
            Assert.Equal("KSFO", plan.DepartureIcao);
            Assert.Equal("KLAS", plan.ArrivalIcao);
            // Runway number 28 plus designator RIGHT gives "28R"; the designator NONE adds
            // nothing, so "19".
            Assert.Equal("28R", plan.DepartureRunway);
            Assert.Equal("19", plan.ArrivalRunway);
            Assert.Equal("IFR", plan.FlightType);
            // CruisingAlt "11000.000" becomes 11000.
            Assert.Equal(11000, plan.CruiseAltitudeFeet);
            Assert.True(plan.HasArrivalCoordinates);
            // The plan XML holds no coordinates, so this latitude does not come from the file.
            Assert.Equal(36.080056, plan.ArrivalLat, 6);

            FlightPlanData oldPlan = FlightPlanLoader.Parse(older);
            // With no runway details, the departure position 24C stands as the runway, and the
            // missing arrival details give "".
            Assert.Equal("24C", oldPlan.DepartureRunway);
            Assert.Equal("", oldPlan.ArrivalRunway);

            Assert.False(FlightPlanLoader.TryLoadNewest(Path.Combine(folder, "sub", "none"), out _));
        }

        private static string Plan(string departure, string arrival, string departureXml, string arrivalXml)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SimBase.Document Type=\"AceXML\" version=\"1,1\"><FlightPlan.FlightPlan>"
                + "<FPType>IFR</FPType><CruisingAlt>11000.000</CruisingAlt><DepartureID>" + departure + "</DepartureID><DestinationID>" + arrival + "</DestinationID>"
                + departureXml + arrivalXml + "</FlightPlan.FlightPlan></SimBase.Document>";
        }

        [Fact]
        public void SpeedProfilesResolveInFileOrderWithCategoryFallbacks()
        {
            // The active profile is static, so finally clears it and later tests start with no
            // profile.
            try
            {
                Resolve("Airbus A320neo Asobo", "A20N");
                AircraftSpeedProfile a320 = AircraftSpeedProfileManager.ActiveProfile;
                Assert.Equal("a320neo", a320.Id);
                Assert.Equal("V1 135-145 | VR 140-150 | V3 145-155", a320.DisplayLine);

                // Both patterns are in the title; the earlier profile wins.
                Resolve("a320 cabin 737 livery", null);
                Assert.Equal("a320neo", AircraftSpeedProfileManager.ActiveProfile.Id);

                // The 737 has no climb speed of its own: the category fills it, and it stands in
                // for the missing V2.
                Resolve("Boeing 737-800", "B738");
                Assert.Null(AircraftSpeedProfileManager.ActiveProfile.V2CalloutSpeed);
                Assert.Equal(170, AircraftSpeedProfileManager.ActiveProfile.SafeClimbCalloutSpeed);
                Assert.Equal("V1 140-150 | VR 145-155 | V3 170-180", AircraftSpeedProfileManager.ActiveDisplayLine);

                // The category turns callouts off although the profile turns them on.
                Resolve("Cessna Skyhawk G1000", "C172");
                Assert.False(AircraftSpeedProfileManager.ActiveProfile.CalloutsEnabled);
                Assert.Equal(75, AircraftSpeedProfileManager.ActiveProfile.SafeClimbCalloutSpeed);
                Assert.Equal("", AircraftSpeedProfileManager.ActiveDisplayLine);

                // Blank patterns in the file match nothing.
                Resolve("Zlin Savage Cub", "SAVG");
                Assert.Null(AircraftSpeedProfileManager.ActiveProfile);
                Resolve(null, null);
                Assert.Null(AircraftSpeedProfileManager.ActiveProfile);
            }
            finally
            {
                AircraftSpeedProfileManager.Clear();
            }
        }

        private static void Resolve(string title, string atcModel)
        {
            AircraftSpeedProfileManager.ResolveForCurrentAircraft(new AircraftData { Title = title, AtcModel = atcModel });
        }
    }
}
