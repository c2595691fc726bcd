using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace MSFS2024_VIP.Tests
{
    public class FlightPhaseTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own manager and an empty
        /// phase list.
        /// </summary>
        private readonly FlightPhaseManager _manager = new FlightPhaseManager();
        private readonly List<FlightPhaseType> _phases = new List<FlightPhaseType>();

        public FlightPhaseTests()
        {
            TestEnvironment.Reset();
            Program.DialogueManager = new DialogueManager();
            Program.PhaseManager = _manager;
            _manager.PhaseChanged += _phases.Add;
        }

        public void Dispose()
        {
            // The profile chosen by UseAircraft is static, so it is cleared to keep it out of
            // other tests.
            AircraftSpeedProfileManager.Clear();
            Program.PhaseManager = null;
        }

        private static AircraftData Ground(double groundSpeed, double ias = 0, bool engine = true)
        {
            // Ground uses PlaneAltitude 13 and Air uses agl + 13, so both share a field elevation
            // of 13 ft.
            return new AircraftData { OnGround = true, GroundSpeed = groundSpeed, IndicatedAirspeed = ias, EngineRunning = engine, PlaneAltitude = 13, FlapsPercent = 10 };
        }

        private static AircraftData Air(double agl, double vs, double ias = 200, double flaps = 0, double? altitude = null)
        {
            return new AircraftData
            {
                OnGround = false, AltitudeAboveGround = agl, PlaneAltitude = altitude ?? agl + 13, VerticalSpeed = vs,
                IndicatedAirspeed = ias, GroundSpeed = ias, FlapsPercent = flaps, EngineRunning = true, GearUp = true
            };
        }

        private static void UseAircraft(string title)
        {
            AircraftSpeedProfileManager.ResolveForCurrentAircraft(new AircraftData { Title = title });
        }

        private void Fly(params AircraftData[] samples)
        {
            foreach (AircraftData sample in samples)
                _manager.Update(sample);
        }

        [Fact]
        public void WholeFlightRunsThePhasesAndEachCalloutOnce()
        {
            UseAircraft("Airbus A320neo");
            _manager.SetFlightPlan(new FlightPlanData { CruiseAltitudeFeet = 11000 });
            Program.FlightCycleArmed = true;
            _manager.ResetToPreflight();
            Program.OnUserClickedBoardingButton();

            // Standing still after the boarding click gives Boarding, but boarding is completed
            // only once the aircraft moves at 10 kt.
            Fly(Ground(0), Ground(0));
            Assert.Equal(FlightPhaseType.Boarding, _manager.CurrentPhase);
            Assert.False(Program.BoardingCompleted);
            Fly(Ground(10, 10));
            Assert.True(Program.BoardingCompleted);

            // Altitude 10100 and then 11000 with zero vertical speed reaches the 11000 ft cruise
            // from the plan.
            Fly(Ground(60, 60), Ground(136, 136), Ground(136, 136), Ground(141, 141),
                Air(60, 1500, 146, 10), Air(1100, 2500, 160, 10), Air(3100, 2500, 200), Air(5100, 2500, 240),
                Air(7000, 2500, 260), Air(9987, 2500, 250, altitude: 10100), Air(10987, 0, 280, altitude: 11000),
                Air(10987, 0, 280, altitude: 11000));
            Assert.Equal(FlightPhaseType.Cruise, _manager.CurrentPhase);

            Fly(Air(10787, -1500, 280, altitude: 10800), Air(9887, -1500, 250, altitude: 9900), Air(5000, -1500, 240),
                Air(2900, -1000, 180, 30), Air(450, -800, 140, 100), Air(250, -800, 140, 100), Air(90, -700, 140, 100),
                Air(60, -600, 135, 100), Air(45, -400, 135, 100), Air(20, -300, 135, 100), Air(8, -180, 132, 100),
                Ground(120, 120), Ground(30, 30), Ground(0.5, 0), Ground(0, 0, engine: false), Ground(0, 0, engine: false));

            Assert.Equal(new[]
            {
                FlightPhaseType.Boarding, FlightPhaseType.Taxi, FlightPhaseType.Takeoff, FlightPhaseType.Climb, FlightPhaseType.Cruise,
                FlightPhaseType.Descent, FlightPhaseType.Approach, FlightPhaseType.Landing, FlightPhaseType.PostFlight
            }, _phases.ToArray());
            // Each callout appears once per cycle, in order. The last vertical speed before
            // touchdown (-180) gives "landing rate 180 fpm".
            Assert.Equal(new[]
            {
                "acceleration.wav", "V1.mp3", "V2.mp3", "V3.mp3", "raising.wav", "retractflaps.wav", "1000.wav", "3000.wav", "5000.wav",
                "speedup.wav", "GO FL100 goFL100.wav", "echelon.ogg", "VIPworkingheight.ogg", "decline-phase.mp3", "VIPdecline.ogg",
                "DOWN FL100 dwnFL100.wav", "500.wav", "300.wav", "100.wav", "70.wav", "50.wav", "25.wav", "10.wav",
                "knitting.wav", "landing rate 180 fpm", "VIPPasout.ogg"
            }, _manager.CalloutsThisCycle);

            // The passenger exit ends the cycle on its own thread.
            SpinWait.SpinUntil(() => !Program.FlightCycleArmed, 5000);
            Assert.False(Program.FlightCycleArmed);
            Assert.False(Program.BoardingStarted);
            Assert.False(Program.BoardingCompleted);

            _manager.ResetToPreflight();
            Assert.Equal(FlightPhaseType.Preflight, _manager.CurrentPhase);
            // ResetToPreflight also empties the callout list.
            Assert.Empty(_manager.CalloutsThisCycle);
        }

        [Fact]
        public void NothingMovesWhileTheCycleIsNotArmed()
        {
            // While the cycle is unarmed, samples still update LastData but move no phase and
            // trigger no callout.
            Fly(Ground(10, 10), Ground(80, 80), Air(1500, 2000));
            Assert.Equal(FlightPhaseType.Preflight, _manager.CurrentPhase);
            Assert.Empty(_phases);
            Assert.Empty(_manager.CalloutsThisCycle);
            Assert.Equal(1500, _manager.LastData.AltitudeAboveGround);
        }

        [Fact]
        public void VSpeedCalloutsNeedAProfileWithCalloutsOn()
        {
            Program.FlightCycleArmed = true;
            // With no profile chosen at 160 kt, and then a profile whose callouts are off, no V
            // callout may fire.
            Fly(Ground(160, 160));
            UseAircraft("Cessna 172 Skyhawk");
            Fly(Ground(170, 170), Air(100, 800, 180));
            Assert.DoesNotContain(_manager.CalloutsThisCycle, c => c.StartsWith("V"));

            // The 737 has no V2: its safe-climb speed (170) takes its place.
            UseAircraft("Boeing 737-800");
            // 169 is one knot short of the 737's 170, so V3 must not fire yet; 171 fires V1, V2
            // and V3 in order.
            Fly(Air(150, 800, 169));
            Assert.DoesNotContain("V3.mp3", _manager.CalloutsThisCycle);
            Fly(Air(200, 800, 171));
            Assert.Equal(new[] { "V1.mp3", "V2.mp3", "V3.mp3" }, _manager.CalloutsThisCycle.Where(c => c.StartsWith("V")));
        }

        [Fact]
        public void PhasesNeverGoBack()
        {
            Program.FlightCycleArmed = true;
            Program.BoardingStarted = true;
            // BoardingStarted is set directly, so the list must begin at Taxi and stopping again
            // must not step back.
            Fly(Ground(10, 10), Ground(0, 0));
            Assert.Equal(FlightPhaseType.Taxi, _manager.CurrentPhase);

            Fly(Ground(50, 50), Air(1200, 1500), Air(4000, 0));
            Assert.Equal(FlightPhaseType.Cruise, _manager.CurrentPhase);
            // Climbing again after reaching cruise leaves the phase at Cruise.
            Fly(Air(4500, 1500));
            Assert.Equal(FlightPhaseType.Cruise, _manager.CurrentPhase);
            Assert.Equal(new[] { FlightPhaseType.Taxi, FlightPhaseType.Takeoff, FlightPhaseType.Climb, FlightPhaseType.Cruise }, _phases.ToArray());
        }

        [Fact]
        public void ApproachStartsNearTheArrivalAirport()
        {
            // The arrival is at 36.08 N. The far sample at 36.5 is about 0.42 × 60 = 25 nm away
            // and the near one at 36.2 about 7 nm, and only the near one should start Approach,
            // even in mid-climb.
            _manager.SetFlightPlan(new FlightPlanData { CruiseAltitudeFeet = 11000, ArrivalLat = 36.08, ArrivalLon = -115.15 });
            Program.FlightCycleArmed = true;
            Fly(Ground(50, 50), Air(2000, 1500));
            Assert.Equal(FlightPhaseType.Climb, _manager.CurrentPhase);

            AircraftData far = Air(8000, 0, altitude: 9000);
            far.Latitude = 36.5;
            far.Longitude = -115.15;
            AircraftData near = far;
            near.Latitude = 36.2;
            Fly(far);
            Assert.Equal(FlightPhaseType.Climb, _manager.CurrentPhase);
            Fly(near);
            Assert.Equal(FlightPhaseType.Approach, _manager.CurrentPhase);
        }
    }
}
