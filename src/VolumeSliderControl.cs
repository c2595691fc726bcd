using System.Windows.Forms;

namespace MSFS2024_VIP
{
    /// <summary>
    /// A 0–100 volume slider; Value and ValueChanged come from the TrackBar.
    /// </summary>
    public class VolumeSliderControl : TrackBar
    {
        public VolumeSliderControl()
        {
            Minimum = 0;
            Maximum = 100;
            TickFrequency = 10;
            LargeChange = 10;
            AutoSize = false;
        }
    }
}
