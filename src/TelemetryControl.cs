/*
 * Paints the flight telemetry page: each value is bold text at a fixed spot on the tablet artwork,
 * coloured by simple threshold rules. The owner pushes aircraft data, the flight plan and the
 * phase through the Update methods, which only store the value and request a repaint. OnPaint then
 * draws a shifted copy of the artwork and every field from those stored values. Fields marked
 * rolling animate their digits. Each has a RollingTextState keyed by field name, which is created
 * on first paint and retargeted during paint when its text changes. A 35 ms timer advances these
 * states and repaints only while some field is still moving.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace MSFS2024_VIP
{
    public class TelemetryControl : UserControl
    {
        public TelemetryControl()
        {
            Size = new Size(317, 480);

            BackColor = Color.Transparent;
            DoubleBuffered = true;
            // Double buffering keeps the frequent repaints during digit animation from flickering.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

            overlayImage = AppAssetService.LoadPngImage("Titl1.png");

            rollingTimer = new Timer();
            rollingTimer.Interval = 35;
            rollingTimer.Tick += RollingTimer_Tick;
            // The timer runs for the control's whole life. Idle ticks are cheap because they
            // repaint only when a field changed.
            rollingTimer.Start();
        }


        /// <summary>
        /// Where this control sits on the form; MainForm places it at (8, 137). Positions in
        /// DrawTelemetryValues are form coordinates shifted by these values, and the artwork is
        /// drawn at the negated offset so it matches the form background. Both must change if the
        /// control moves.
        /// </summary>
        private const int FormOffsetX = 8;
        private const int FormOffsetY = 137;

        private readonly Image? overlayImage;
        private readonly Timer rollingTimer;
        /// <summary>
        /// One animation state per field key. Keys must be unique per field, or two fields would
        /// share one state and keep retargeting it.
        /// </summary>
        private readonly Dictionary<string, RollingTextState> rollingTexts = new();

        private AircraftData _lastData;
        private FlightPlanData _lastPlan;
        private FlightPhaseType _lastPhase;

        private readonly Color colorGreen = Color.FromArgb(0, 110, 42);
        private readonly Color colorBlack = Color.FromArgb(16, 16, 16);
        private readonly Color colorGold = Color.FromArgb(145, 117, 77);
        private readonly Color colorWhite = Color.FromArgb(245, 245, 240);
        private readonly Color colorOrange = Color.FromArgb(150, 90, 20);
        private readonly Color colorRed = Color.FromArgb(145, 20, 20);

        public void UpdateData(AircraftData data)
        {
            _lastData = data;
            Invalidate();
        }

        public void UpdateFlightPlan(FlightPlanData plan)
        {
            _lastPlan = plan;
            Invalidate();
        }

        public void UpdatePhase(FlightPhaseType phase)
        {
            _lastPhase = phase;
            Invalidate();
        }

        /// <summary>
        /// Clears data and plan and sets phase Preflight. Rolling fields then animate towards the
        /// values formatted from the cleared data.
        /// </summary>
        public void ResetDisplay()
        {
            _lastData = default;
            _lastPlan = default;
            _lastPhase = FlightPhaseType.Preflight;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            var g = e.Graphics;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            if (overlayImage != null)
                g.DrawImage(overlayImage, -FormOffsetX, -FormOffsetY, overlayImage.Width, overlayImage.Height);

            DrawTelemetryValues(g);
        }

        /// <summary>
        /// Each call passes the field key, its text, its box in form coordinates (x, y, width,
        /// height), the font size, alignment and colour. All values are recomputed from the stored
        /// state on every paint.
        /// </summary>
        private void DrawTelemetryValues(Graphics g)
        {
            DrawValue(g, "phase", GetPhaseName(_lastPhase), 93, 184, 218, 35, 14.0f, ContentAlignment.MiddleLeft, GetPhaseColor(_lastPhase));
            DrawValue(g, "heading", FormatHeading(_lastData.HeadingDegrees), 162, 240, 80, 30, 18.0f, ContentAlignment.MiddleCenter, colorBlack, rolling: true);
            // Phase and parity are not rolling, so they change at once.
            DrawValue(g, "parity", "FL " + EmptyDash(GetFlightLevelParity(_lastData.HeadingDegrees)), 251, 250, 57, 16, 9.0f, ContentAlignment.MiddleRight, colorBlack);

            DrawValue(g, "altitude", FormatAltitudeKm(_lastData.PlaneAltitude), 22, 312, 133, 32, 18.0f, ContentAlignment.MiddleCenter, GetAltitudeKmColor(_lastData.PlaneAltitude), rolling: true);
            DrawValue(g, "flight_level", "FL " + EmptyDash(FormatFlightLevel(_lastData.PlaneAltitude)), 81, 353, 52, 15, 9.0f, ContentAlignment.MiddleCenter, colorGold, rolling: true);

            DrawValue(g, "speed", FormatSpeed(_lastData.GroundSpeed), 208, 306, 108, 26, 13.0f, ContentAlignment.MiddleCenter, GetSpeedColor(_lastData.GroundSpeed, _lastData.OnGround), rolling: true);
            DrawValue(g, "vertical_speed", FormatVerticalSpeed(_lastData.VerticalSpeed), 208, 352, 108, 26, 12.0f, ContentAlignment.MiddleCenter, GetVerticalSpeedColor(_lastData.VerticalSpeed), rolling: true);

            DrawValue(g, "bank", FormatBank(_lastData.Bank), 34, 443, 36, 16, 9.0f, ContentAlignment.MiddleCenter, GetBankColor(_lastData.Bank), rolling: true);
            // Gear up is green. Gear down is green on the ground but orange in the air.
            DrawValue(g, "gear", _lastData.GearUp ? "Убрано" : "Вып.", 90, 443, 56, 14, 9.0f, ContentAlignment.MiddleCenter, _lastData.GearUp ? colorGreen : (_lastData.OnGround ? colorGreen : colorOrange));
            DrawValue(g, "flaps", FormatFlaps(_lastData.FlapsPercent), 158, 443, 56, 18, 9.0f, ContentAlignment.MiddleCenter, GetFlapsColor(_lastData.FlapsPercent, _lastData.OnGround), rolling: true);

            DrawValue(g, "fuel", FormatFuel(_lastData.FuelPercent), 231, 406, 86, 52, 18.0f, ContentAlignment.MiddleCenter, GetFuelColor(_lastData.FuelPercent), rolling: true);

            var departure = EmptyDash(_lastPlan.DepartureIcao);
            var arrival = EmptyDash(_lastPlan.ArrivalIcao);

            DrawValue(g, "route", departure + " → " + arrival, 171, 481, 133, 19, 10.0f, ContentAlignment.MiddleLeft, colorBlack);
            // A runway missing from the plan shows as a dash in orange; a known runway shows
            // green.
            DrawValue(g, "departure", departure + " RWY " + EmptyDash(_lastPlan.DepartureRunway), 171, 514, 133, 17, 9.0f, ContentAlignment.MiddleLeft, string.IsNullOrWhiteSpace(_lastPlan.DepartureRunway) ? colorOrange : colorGreen);
            DrawValue(g, "arrival", arrival + " RWY " + EmptyDash(_lastPlan.ArrivalRunway), 171, 541, 130, 17, 9.0f, ContentAlignment.MiddleLeft, string.IsNullOrWhiteSpace(_lastPlan.ArrivalRunway) ? colorOrange : colorGreen);

            var profile = AircraftSpeedProfileManager.ActiveProfile;

            string v1 = profile?.V1CalloutSpeed?.ToString(CultureInfo.InvariantCulture) ?? "—";
            string vr = profile?.VRCalloutSpeed?.ToString(CultureInfo.InvariantCulture) ?? "—";
            // The third speed shows V2, or the safe-climb speed when V2 is absent, and a dash when
            // neither exists. Its field key is "v3", but the value is V2.
            string v2 = (profile?.V2CalloutSpeed ?? profile?.SafeClimbCalloutSpeed)?.ToString(CultureInfo.InvariantCulture) ?? "—";

            DrawValue(g, "v1", v1, 85, 588, 50, 16, 8.0f, ContentAlignment.MiddleCenter, colorWhite, rolling: true);
            DrawValue(g, "vr", vr, 168, 588, 50, 16, 8.0f, ContentAlignment.MiddleCenter, colorWhite, rolling: true);
            DrawValue(g, "v3", v2, 249, 587, 50, 16, 8.0f, ContentAlignment.MiddleCenter, colorWhite, rolling: true);
        }

        private void DrawValue(Graphics g, string key, string text, int formX, int formY, int width, int height, float fontSize, ContentAlignment align, Color color, bool rolling = false)
        {
            // Converts form coordinates to control coordinates; the heading box at form (162, 240)
            // is drawn at (154, 103).
            var rect = new Rectangle(formX - FormOffsetX, formY - FormOffsetY, width, height);
            // Blank text becomes a dash before animation, so rolling never targets an empty
            // string.
            string target = EmptyDash(text);
            string display = rolling ? GetRollingDisplayText(key, target) : target;

            // Font, brush and format are created and disposed on every call.
            using var font = new Font("Segoe UI", fontSize, FontStyle.Bold);
            using var brush = new SolidBrush(color);
            using var format = CreateStringFormat(align);

            g.DrawString(display, font, brush, rect, format);
        }

        private string GetRollingDisplayText(string key, string target)
        {
            // A field seen for the first time shows its text straight away, with no animation.
            if (!rollingTexts.TryGetValue(key, out var state))
            {
                state = new RollingTextState(target);
                rollingTexts[key] = state;
                return target;
            }

            // When the target changes, the roll restarts from the text currently on screen, so a
            // mid-roll change continues from the partly rolled digits. This paint still shows that
            // old text until the timer steps it.
            if (state.TargetText != target)
                state.Start(target);

            return state.CurrentText;
        }

        private void RollingTimer_Tick(object? sender, EventArgs e)
        {
            bool changed = false;
            // Uses |= rather than ||, so every state steps on each tick, not only those before the
            // first change.
            foreach (var state in rollingTexts.Values)
                changed |= state.Step();

            // Repaints only when some field moved, so settled fields cause no 35 ms redraws.
            if (changed)
                Invalidate();
        }

        /// <summary>
        /// Animates one field from the text it showed to a new target over MaxFrame ticks, 12 × 35
        /// ms ≈ 420 ms. A frame equal to MaxFrame means the state is settled.
        /// </summary>
        private sealed class RollingTextState
        {
            private const int MaxFrame = 12;
            private string startText;
            private int frame;

            public string CurrentText { get; private set; }
            public string TargetText { get; private set; }

            public RollingTextState(string text)
            {
                CurrentText = text;
                TargetText = text;
                startText = text;
                // Starts settled, so a new state does not animate.
                frame = MaxFrame;
            }

            public void Start(string target)
            {
                startText = CurrentText;
                TargetText = target;
                frame = 0;
            }

            public bool Step()
            {
                // Settled states report no change, which lets the tick skip repainting.
                if (CurrentText == TargetText && frame >= MaxFrame)
                    return false;

                frame++;
                // The last frame snaps to the exact target, whatever the intermediate frames
                // showed.
                if (frame >= MaxFrame)
                {
                    CurrentText = TargetText;
                    frame = MaxFrame;
                    return true;
                }

                CurrentText = BuildRollingFrame(startText, TargetText, frame, MaxFrame);
                return true;
            }

            /// <summary>
            /// Builds one intermediate frame from the target text. Non-digits show their target at
            /// once. Digits count upwards from the old digit by at most max(1, frame / 2) steps,
            /// and the last two frames before MaxFrame show the target. Example: 120 to 135 gives
            /// 131 at frame 1, 132 at frame 4, 134 at frame 8 and 135 from frame 10.
            /// </summary>
            private static string BuildRollingFrame(string from, string to, int frame, int maxFrame)
            {
                // Empty or dash targets are returned as they are, with no digit roll.
                if (string.IsNullOrEmpty(to) || to == "—")
                    return to;

                var chars = to.ToCharArray();
                int step = Math.Max(1, frame / 2);

                for (int i = 0; i < chars.Length; i++)
                {
                    if (!char.IsDigit(chars[i]))
                        continue;

                    int target = chars[i] - '0';
                    // Digits are paired by position from the left, so texts of different lengths
                    // pair unrelated digits. A missing or non-digit old character means that digit
                    // does not roll.
                    int start = i < from.Length && char.IsDigit(from[i]) ? from[i] - '0' : target;
                    // Adding 10 keeps the result non-negative, so a roll always goes forward: 9 to
                    // 1 has delta 2 and passes through 0.
                    int delta = (target - start + 10) % 10;
                    int shown = frame >= maxFrame - 2 ? target : (start + Math.Min(delta, step)) % 10;
                    chars[i] = (char)('0' + shown);
                }

                return new string(chars);
            }
        }

        private StringFormat CreateStringFormat(ContentAlignment align)
        {
            var format = new StringFormat();
            format.Trimming = StringTrimming.EllipsisCharacter;
            // Text never wraps; text too long for its box is cut with an ellipsis.
            format.FormatFlags = StringFormatFlags.NoWrap;
            format.LineAlignment = StringAlignment.Center;

            // Only the three Middle alignments are told apart; any other value falls back to left
            // alignment. Vertical centring applies to all.
            if (align == ContentAlignment.MiddleRight)
                format.Alignment = StringAlignment.Far;
            else if (align == ContentAlignment.MiddleCenter)
                format.Alignment = StringAlignment.Center;
            else
                format.Alignment = StringAlignment.Near;

            return format;
        }

        private string FormatHeading(double heading)
        {
            if (double.IsNaN(heading) || double.IsInfinity(heading))
                return "—";
            // Rounds to whole degrees (Math.Round rounds halves to even by default), wraps into
            // 0–359 and shows north as 360: 359.6 gives 360°, -5 gives 355°, 7 gives 007°.
            int h = (int)Math.Round(heading) % 360;
            if (h < 0) h += 360;
            if (h == 0) h = 360;
            return h.ToString("000") + "°";
        }

        private string GetFlightLevelParity(double heading)
        {
            if (double.IsNaN(heading) || double.IsInfinity(heading))
                return "—";
            // Headings 0–179 get the odd label and 180–359 the even one. Unlike FormatHeading, 0
            // is not mapped to 360, so 359.7 rounds to 0 and reads odd while the heading shows
            // 360°.
            int h = (int)Math.Round(heading) % 360;
            if (h < 0) h += 360;
            return h >= 180 ? "чёт" : "нечёт";
        }

        private string FormatAltitudeKm(double altitudeFeet)
        {
            if (double.IsNaN(altitudeFeet) || double.IsInfinity(altitudeFeet))
                return "—";
            // Uses 0.0003048 km per foot. Under 1 km the value is shown in whole metres: 2000 ft
            // is 609.6 m, shown as 610 м. From 1 km it shows one decimal: 10000 ft gives 3.0 км.
            double km = altitudeFeet * 0.0003048;
            if (km < 1.0)
                return Math.Round(km * 1000).ToString("0") + " м";
            return km.ToString("0.0", CultureInfo.InvariantCulture) + " км";
        }

        private string FormatFlightLevel(double altitudeFeet)
        {
            // Below 3000 ft no flight level is shown. Above that, the altitude in hundreds of feet
            // is padded to three digits: 35000 ft gives 350 and 4000 ft gives 040.
            if (double.IsNaN(altitudeFeet) || double.IsInfinity(altitudeFeet) || altitudeFeet < 3000)
                return "—";
            return ((int)Math.Round(altitudeFeet / 100.0)).ToString("000");
        }

        private string FormatSpeed(double speedKt)
        {
            if (double.IsNaN(speedKt) || double.IsInfinity(speedKt))
                return "—";
            // Converts knots to km/h at 1.852 km per knot: 250 kt gives 463 км/ч.
            return Math.Round(speedKt * 1.852).ToString("0") + " км/ч";
        }

        private string FormatVerticalSpeed(double vs)
        {
            if (double.IsNaN(vs) || double.IsInfinity(vs))
                return "—";
            return Math.Round(vs).ToString("0") + " fpm";
        }

        private string FormatBank(double bank)
        {
            if (double.IsNaN(bank) || double.IsInfinity(bank))
                return "—";
            return bank.ToString("0.0", CultureInfo.InvariantCulture) + "°";
        }

        private string FormatFlaps(double flapsPercent)
        {
            if (double.IsNaN(flapsPercent) || double.IsInfinity(flapsPercent))
                return "—";
            // Anything within half a percent of zero reads as retracted rather than as a
            // percentage.
            if (Math.Abs(flapsPercent) < 0.5)
                return "Убраны";
            return Math.Round(flapsPercent).ToString("0") + "%";
        }

        private string FormatFuel(double fuelPercent)
        {
            if (double.IsNaN(fuelPercent) || double.IsInfinity(fuelPercent))
                return "—";
            return Math.Round(fuelPercent).ToString("0") + "%";
        }

        private Color GetPhaseColor(FlightPhaseType phase)
        {
            // Takeoff and landing are red. Preflight, boarding, taxi, descent and approach are
            // orange. Climb, cruise, post-flight and any other value are green.
            return phase switch
            {
                FlightPhaseType.Takeoff => colorRed,
                FlightPhaseType.Landing => colorRed,
                FlightPhaseType.Preflight => colorOrange,
                FlightPhaseType.Boarding => colorOrange,
                FlightPhaseType.Taxi => colorOrange,
                FlightPhaseType.Descent => colorOrange,
                FlightPhaseType.Approach => colorOrange,
                _ => colorGreen
            };
        }

        private Color GetSpeedColor(double speed, bool onGround)
        {
            if (double.IsNaN(speed) || double.IsInfinity(speed))
                return colorBlack;
            // Thresholds apply to the raw value, before FormatSpeed's km/h conversion. On the
            // ground, above 30 is red, above 5 orange and 5 or less green. In the air, below 120
            // is orange.
            if (onGround && speed > 30)
                return colorRed;
            if (onGround && speed > 5)
                return colorOrange;
            if (!onGround && speed < 120)
                return colorOrange;
            return colorGreen;
        }

        private Color GetAltitudeKmColor(double altitudeFeet)
        {
            if (double.IsNaN(altitudeFeet) || double.IsInfinity(altitudeFeet))
                return colorBlack;
            // Below 1000 ft the altitude is orange; at or above it, green.
            return altitudeFeet < 1000 ? colorOrange : colorGreen;
        }

        private Color GetVerticalSpeedColor(double vs)
        {
            if (double.IsNaN(vs) || double.IsInfinity(vs))
                return colorBlack;
            // Climbs and descents share the same bands, taken on the absolute value: under 300
            // black, under 1800 green, under 3000 orange, otherwise red. For example, -2000 fpm is
            // orange.
            double abs = Math.Abs(vs);
            if (abs < 300) return colorBlack;
            if (abs < 1800) return colorGreen;
            if (abs < 3000) return colorOrange;
            return colorRed;
        }

        private Color GetFlapsColor(double flaps, bool onGround)
        {
            if (double.IsNaN(flaps) || double.IsInfinity(flaps))
                return colorBlack;
            // On the ground any extension is orange. In the air, under 1% is green, up to 15%
            // orange and beyond that red.
            if (onGround)
                return flaps <= 0 ? colorBlack : colorOrange;
            if (flaps < 1) return colorGreen;
            if (flaps <= 15) return colorOrange;
            return colorRed;
        }

        private Color GetFuelColor(double fuelPercent)
        {
            if (double.IsNaN(fuelPercent) || double.IsInfinity(fuelPercent))
                return colorBlack;
            // Ten percent or less is red, and up to 25 percent is orange.
            if (fuelPercent <= 10)
                return colorRed;
            if (fuelPercent <= 25)
                return colorOrange;
            return colorGreen;
        }

        private Color GetBankColor(double bankDegrees)
        {
            if (double.IsNaN(bankDegrees) || double.IsInfinity(bankDegrees))
                return colorBlack;
            double abs = Math.Abs(bankDegrees);
            // Bands use the absolute bank, so left and right turns match: 45° or more is red, 25°
            // or more orange.
            if (abs >= 45)
                return colorRed;
            if (abs >= 25)
                return colorOrange;
            return colorGreen;
        }

        private string GetPhaseName(FlightPhaseType phase)
        {
            // Boarding and Landing map to the same text; their colours, orange and red, still tell
            // them apart. Unknown values fall back to the enum name.
            return phase switch
            {
                FlightPhaseType.Preflight => "Подготовка",
                FlightPhaseType.Boarding => "Посадка",
                FlightPhaseType.Taxi => "Руление",
                FlightPhaseType.Takeoff => "Взлёт",
                FlightPhaseType.Climb => "Набор",
                FlightPhaseType.Cruise => "Крейсер",
                FlightPhaseType.Descent => "Снижение",
                FlightPhaseType.Approach => "Заход",
                FlightPhaseType.Landing => "Посадка",
                FlightPhaseType.PostFlight => "После полёта",
                _ => phase.ToString()
            };
        }

        private string EmptyDash(string text)
        {
            // The dash returned here is the same value BuildRollingFrame passes through without
            // rolling.
            return string.IsNullOrWhiteSpace(text) ? "—" : text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stops and disposes the timer, then disposes the overlay image this control
                // loaded in its constructor.
                if (rollingTimer != null)
                {
                    rollingTimer.Stop();
                    rollingTimer.Dispose();
                }

                if (overlayImage != null)
                    overlayImage.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
