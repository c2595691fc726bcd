/*
 * Plain data: an id, a name, a sound file, allowed phases that default to none, and Probability
 * and Chance values.
 */
using System;

namespace MSFS2024_VIP
{
    public class RandomEvent
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string SoundFile { get; set; } = "";
        public FlightPhaseType[] AllowedPhases { get; set; } = Array.Empty<FlightPhaseType>();
        public double Probability { get; set; }
        public int Chance { get; set; }
    }
}
