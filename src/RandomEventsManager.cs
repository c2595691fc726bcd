using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MSFS2024_VIP
{
    /// <summary>
    /// On each phase change, when random events are on, rolls the events allowed in that phase in
    /// random order against their Chance (percent) and raises at most one.
    /// </summary>
    public class RandomEventsManager
    {
        private readonly Random _random = new Random();
        private readonly List<RandomEvent> _events = new List<RandomEvent>
        {
            new RandomEvent
            {
                Id = "taxi_delay",
                Name = "Задержка на рулении",
                SoundFile = Path.Combine("EventRandom", "TaxiDelay.ogg"),
                AllowedPhases = new[] { FlightPhaseType.Taxi },
                Chance = 20
            },
            new RandomEvent
            {
                Id = "turbulence",
                Name = "Турбулентность",
                SoundFile = Path.Combine("EventRandom", "Turbulence.ogg"),
                AllowedPhases = new[] { FlightPhaseType.Climb, FlightPhaseType.Cruise, FlightPhaseType.Descent },
                Chance = 25
            },
            new RandomEvent
            {
                Id = "passenger_call",
                Name = "Вызов бортпроводника",
                SoundFile = Path.Combine("EventRandom", "PassengerCall.ogg"),
                AllowedPhases = new[] { FlightPhaseType.Cruise },
                Chance = 30
            },
            new RandomEvent
            {
                Id = "runway_change",
                Name = "Смена полосы",
                SoundFile = Path.Combine("EventRandom", "RunwayChange.ogg"),
                AllowedPhases = new[] { FlightPhaseType.Approach },
                Chance = 15
            }
        };

        public event Action<RandomEvent> EventTriggered;

        public void OnPhaseChanged(FlightPhaseType phase)
        {
            // The setting is read on every phase change, so toggling it takes effect at the next
            // change.
            if (!SettingsManager.Settings.EnableRandomEvents)
                return;

            // Random sort keys shuffle the order so no event always gets the first roll. In
            // Cruise, turbulence (25) and passenger call (30) give a 1 − 0.75 × 0.70 = 47.5%
            // chance of some event.
            foreach (RandomEvent ev in _events.Where(e => e.AllowedPhases.Contains(phase)).OrderBy(_ => _random.Next()))
            {
                // Next(100) is 0–99, so Chance 20 passes on 0–19, exactly 20%.
                if (_random.Next(100) >= ev.Chance)
                    continue;

                AppLogger.Log("RandomEventsManager", "Random event: " + ev.Id + " | " + ev.SoundFile);
                EventTriggered?.Invoke(ev);
                // Stops after the first hit, so at most one event per phase change.
                return;
            }
        }
    }
}
