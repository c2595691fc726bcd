using System;
using System.Collections.Generic;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Phase engine and flight automation. Update keeps the last sample and, only while
    /// Program.FlightCycleArmed, moves the phase forward and makes each callout at most once a
    /// cycle. ResetToPreflight starts a new cycle.
    /// </summary>
    public class FlightPhaseManager
    {
        /// <summary>
        /// Radius, in km, around the arrival airport inside which the engine moves to Approach from
        /// Climb, Cruise or Descent.
        /// </summary>
        private const double ArrivalApproachRadiusKm = 20.0;

        private readonly List<string> _callouts = new List<string>();
        private FlightPlanData _plan;
        /// <summary>
        /// Previous armed sample, used to detect threshold crossings. It is null after a reset, so
        /// the first sample of a cycle fires no crossing callouts.
        /// </summary>
        private AircraftData? _previous;
        /// <summary>
        /// Set only from airborne samples. Landing needs it, so a Takeoff phase that began on the
        /// ground cannot become Landing before the aircraft has flown.
        /// </summary>
        private AircraftData? _lastAirborne;

        public event Action<FlightPhaseType> PhaseChanged;

        public FlightPhaseType CurrentPhase { get; private set; } = FlightPhaseType.Preflight;

        /// <summary>
        /// The callouts made this cycle, in order, by sound name.
        /// </summary>
        public IReadOnlyList<string> CalloutsThisCycle => _callouts;

        /// <summary>
        /// The newest sample, armed or not; the systems check reads the aircraft state from it.
        /// </summary>
        public AircraftData LastData { get; private set; }

        public void SetFlightPlan(FlightPlanData plan)
        {
            _plan = plan;
        }

        public void ResetToPreflight()
        {
            // Clearing the callout list lets every callout play again in the new cycle.
            _callouts.Clear();
            _previous = null;
            _lastAirborne = null;
            // Raises PhaseChanged only if the phase was not already Preflight.
            SetPhase(FlightPhaseType.Preflight);
        }

        public void Update(AircraftData data)
        {
            // Stored before the armed check so the systems check sees fresh data even outside a
            // cycle.
            LastData = data;
            if (!Program.FlightCycleArmed)
                return;

            FlightPhaseType current = CurrentPhase;
            FlightPhaseType next = NextPhase(current, data);
            // Any move out of Boarding marks boarding as done, including a jump straight to Taxi
            // or Takeoff.
            if (current == FlightPhaseType.Boarding && next != current)
                Program.BoardingCompleted = true;

            // Phase callouts run before the per-sample callouts, so a new phase's sounds come
            // first in the same sample.
            SetPhase(next);
            if (next != current)
                PlayPhaseCallouts(next);

            PlayFlightCallouts(data);

            // Both fields are updated last. The crossing checks and the Landing sink rate must
            // read the earlier samples, not this one.
            if (!data.OnGround)
                _lastAirborne = data;
            _previous = data;
        }

        /// <summary>
        /// Checks run top to bottom and a later match overrides an earlier one, so one sample can
        /// skip phases. For example, Preflight on the ground at 10 kt ground speed and 45 kt IAS
        /// gives Taxi, then Takeoff, and returns Takeoff.
        /// </summary>
        private FlightPhaseType NextPhase(FlightPhaseType current, AircraftData d)
        {
            bool airborne = !d.OnGround;
            FlightPhaseType next = current;

            // Boarding needs the boarding flag and a stationary aircraft (under 3 kt). Without the
            // flag, 3 kt or more goes straight to Taxi.
            if (current < FlightPhaseType.Boarding && Program.BoardingStarted && d.OnGround && d.GroundSpeed < 3)
                next = FlightPhaseType.Boarding;
            if (current < FlightPhaseType.Taxi && d.OnGround && d.GroundSpeed >= 3)
                next = FlightPhaseType.Taxi;
            if (current < FlightPhaseType.Takeoff && d.OnGround && d.IndicatedAirspeed >= 40)
                next = FlightPhaseType.Takeoff;
            // Climb needs both 1000 ft AGL and more than 300 fpm up.
            if (current < FlightPhaseType.Climb && airborne && d.AltitudeAboveGround >= 1000 && d.VerticalSpeed > 300)
                next = FlightPhaseType.Climb;
            // Cruise means level within ±300 fpm at cruise altitude.
            if (current < FlightPhaseType.Cruise && airborne && Math.Abs(d.VerticalSpeed) < 300 && IsAtCruiseAltitude(d))
                next = FlightPhaseType.Cruise;
            // Descent is entered only from Climb or Cruise, at more than 500 fpm down.
            if ((current == FlightPhaseType.Climb || current == FlightPhaseType.Cruise) && airborne && d.VerticalSpeed < -500)
                next = FlightPhaseType.Descent;
            // Approach comes out of Descent below 3000 ft AGL, or from any phase from Climb up to
            // Approach once inside the arrival radius.
            if (current >= FlightPhaseType.Climb && current < FlightPhaseType.Approach && airborne
                && ((current == FlightPhaseType.Descent && d.AltitudeAboveGround < 3000) || IsNearArrival(d)))
                next = FlightPhaseType.Approach;
            // Touching ground in any phase from Takeoff up to Landing counts as Landing, but only
            // after an airborne sample this cycle.
            if (current >= FlightPhaseType.Takeoff && current < FlightPhaseType.Landing && d.OnGround && _lastAirborne.HasValue)
                next = FlightPhaseType.Landing;
            // PostFlight needs the aircraft stopped (under 1 kt) with the engine off.
            if (current == FlightPhaseType.Landing && d.OnGround && d.GroundSpeed < 1 && !d.EngineRunning)
                next = FlightPhaseType.PostFlight;

            return next;
        }

        private bool IsAtCruiseAltitude(AircraftData d)
        {
            // With a planned altitude of 35000 ft, Cruise is accepted between 34000 and 36000 ft
            // MSL.
            if (_plan.CruiseAltitudeFeet > 0)
                return Math.Abs(d.PlaneAltitude - _plan.CruiseAltitudeFeet) <= 1000;

            // With no positive planned altitude, any level flight above 3000 ft AGL counts as
            // cruise.
            return d.AltitudeAboveGround > 3000;
        }

        private bool IsNearArrival(AircraftData d)
        {
            // Without arrival coordinates, Approach is reached only from Descent below 3000 ft
            // AGL.
            if (!_plan.HasArrivalCoordinates)
                return false;

            // Haversine distance on a 6371 km sphere.
            double lat1 = d.Latitude * Math.PI / 180.0;
            double lat2 = _plan.ArrivalLat * Math.PI / 180.0;
            double dLat = lat2 - lat1;
            double dLon = (_plan.ArrivalLon - d.Longitude) * Math.PI / 180.0;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                       + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // On this sphere, 0.18° of latitude is about 20.0 km, right at the approach radius.
            double km = 6371.0 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return km <= ArrivalApproachRadiusKm;
        }

        private void SetPhase(FlightPhaseType phase)
        {
            // The log and PhaseChanged see real changes only.
            if (phase == CurrentPhase)
                return;

            CurrentPhase = phase;
            AppLogger.Log("FlightPhaseManager", "Flight phase: " + phase);
            // Raised on the thread that calls Update. Subscribers that touch UI must marshal
            // themselves.
            PhaseChanged?.Invoke(phase);
        }

        private void PlayPhaseCallouts(FlightPhaseType phase)
        {
            DialogueManager dm = Program.DialogueManager;
            if (dm == null)
                return;

            switch (phase)
            {
                case FlightPhaseType.Takeoff:
                    Callout("acceleration.wav", dm.PlayAcceleration);
                    break;
                case FlightPhaseType.Cruise:
                    Callout("echelon.ogg", dm.PlayCruiseStable);
                    Callout("VIPworkingheight.ogg", dm.PlayVIPWorkingHeight);
                    break;
                case FlightPhaseType.Descent:
                    Callout("decline-phase.mp3", dm.PlayDescentPhase);
                    Callout("VIPdecline.ogg", dm.PlayDescentAnnounce);
                    break;
                case FlightPhaseType.Landing:
                    // The sink rate comes from the last airborne sample: the touchdown sample is
                    // already on the ground.
                    double rate = Math.Abs(_lastAirborne?.VerticalSpeed ?? 0);
                    Callout("knitting.wav", dm.PlayTouchdown);
                    // The key carries the rounded rate, for example "landing rate 180 fpm".
                    // Landing is entered once a cycle, so this plays once.
                    Callout("landing rate " + Math.Round(rate) + " fpm", () => dm.PlayLandingEvaluationByRate(rate));
                    break;
                case FlightPhaseType.PostFlight:
                    Callout("VIPPasout.ogg", dm.PlayPassengerExitAndReset);
                    break;
            }
        }

        private void PlayFlightCallouts(AircraftData d)
        {
            DialogueManager dm = Program.DialogueManager;
            if (dm == null)
                return;

            FlightPhaseType phase = CurrentPhase;
            bool airborne = !d.OnGround;

            AircraftSpeedProfile profile = AircraftSpeedProfileManager.ActiveProfile;
            // V-speed callouts play only in Takeoff and Climb, and only when the active profile
            // enables them.
            if (profile != null && profile.CalloutsEnabled
                && (phase == FlightPhaseType.Takeoff || phase == FlightPhaseType.Climb))
            {
                CalloutAtSpeed(d, profile.V1CalloutSpeed, "V1.mp3", dm.PlayV1Callout);
                CalloutAtSpeed(d, profile.VRCalloutSpeed, "V2.mp3", dm.PlayVRCallout);
                // With no V2 speed in the profile, the safe-climb speed takes its place.
                CalloutAtSpeed(d, profile.V2CalloutSpeed ?? profile.SafeClimbCalloutSpeed, "V3.mp3", dm.PlayV2Callout);
            }

            if (airborne && d.VerticalSpeed > 0 && d.AltitudeAboveGround >= 50
                && (phase == FlightPhaseType.Takeoff || phase == FlightPhaseType.Climb))
                Callout("raising.wav", dm.PlayRaising);

            // Plays in any phase, once a cycle, above 250 kt IAS below 10000 ft MSL.
            if (airborne && d.IndicatedAirspeed > 250 && d.PlaneAltitude < 10000)
                Callout("speedup.wav", dm.PlaySpeedUpWarning);

            // Crossing callouts need two samples to compare.
            if (_previous == null)
                return;

            AircraftData p = _previous.Value;
            bool climbing = airborne && d.VerticalSpeed > 0;
            bool descending = d.VerticalSpeed < 0;

            // Uses the same 1000 ft crossing as the next callout, so the flap reminder plays first
            // in that sample.
            if (climbing && Crossed(p.AltitudeAboveGround, d.AltitudeAboveGround, 1000) && d.FlapsPercent > 0)
                Callout("retractflaps.wav", dm.PlayRetractFlaps);
            if (climbing && Crossed(p.AltitudeAboveGround, d.AltitudeAboveGround, 1000))
                Callout("1000.wav", dm.PlayAltitude1000);
            if (climbing && Crossed(p.AltitudeAboveGround, d.AltitudeAboveGround, 3000))
                Callout("3000.wav", dm.PlayAltitude3000);
            if (climbing && Crossed(p.AltitudeAboveGround, d.AltitudeAboveGround, 5000))
                Callout("5000.wav", dm.PlayAltitude5000);
            if (climbing && Crossed(p.PlaneAltitude, d.PlaneAltitude, 10000))
                Callout("GO FL100 goFL100.wav", dm.PlayGoFl100);
            // The arguments are swapped to detect a downward crossing. For example, 10200 ft then
            // 9800 ft fires.
            if (descending && Crossed(d.PlaneAltitude, p.PlaneAltitude, 10000))
                Callout("DOWN FL100 dwnFL100.wav", dm.PlayDownFl100);

            if (!descending)
                return;

            // All marks are tested each sample, so a fast drop from 320 to 60 ft AGL fires 300,
            // 100 and 70, in that order.
            CalloutBelow(p, d, 500, "500.wav", dm.PlayAltitude500);
            CalloutBelow(p, d, 300, "300.wav", dm.PlayAltitude300);
            CalloutBelow(p, d, 100, "100.wav", dm.PlayAltitude100);
            CalloutBelow(p, d, 70, "70.wav", dm.PlayAltitude70);
            CalloutBelow(p, d, 50, "50.wav", dm.PlayAltitude50);
            CalloutBelow(p, d, 25, "25.wav", dm.PlayAltitude25);
            CalloutBelow(p, d, 10, "10.wav", dm.PlayAltitude10);
        }

        /// <summary>
        /// True when the value went from below the mark to at or above it.
        /// </summary>
        private static bool Crossed(double before, double after, double mark)
        {
            // A sample exactly on the mark counts as the crossing. The next sample then cannot
            // fire again, since its before value is no longer below the mark.
            return before < mark && after >= mark;
        }

        private void CalloutAtSpeed(AircraftData d, int? speed, string name, Action play)
        {
            if (speed.HasValue && d.IndicatedAirspeed >= speed.Value)
                Callout(name, play);
        }

        private void CalloutBelow(AircraftData previous, AircraftData d, double feet, string name, Action play)
        {
            // Fires on going from above the mark to at or below it.
            if (previous.AltitudeAboveGround > feet && d.AltitudeAboveGround <= feet)
                Callout(name, play);
        }

        private void Callout(string name, Action play)
        {
            // Deduplicated by name for the whole cycle, not per phase.
            if (_callouts.Contains(name))
                return;

            // The name is recorded before play, so a call that throws is not retried this cycle.
            _callouts.Add(name);
            AppLogger.Log("FlightPhaseManager", "Callout: " + name);
            play();
        }
    }
}
