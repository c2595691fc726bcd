using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MSFS2024_VIP.Tests
{
    /// <summary>
    /// Each test builds a fresh MainForm and managers. Scenario starts, the panel and the timer
    /// handler all go through this form.
    /// </summary>
    public class ScenarioTests : IDisposable
    {
        private readonly MainForm _mainForm;

        public ScenarioTests()
        {
            TestEnvironment.Reset();
            Program.PhaseManager = new FlightPhaseManager();
            Program.DialogueManager = new DialogueManager();
            _mainForm = new MainForm();
            _mainForm.CreateControl();
            // Forces the window handle to be created, as it would be when the form is shown.
            _ = _mainForm.Handle;
        }

        public void Dispose()
        {
            // Every open form is disposed, including the floating panel a scenario opens, so Panel
            // is null when the next test starts.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                form.Dispose();
            _mainForm.Dispose();
            // Statics are reset again so the next class does not inherit an armed cycle or a
            // locked mission.
            TestEnvironment.Reset();
            Program.PhaseManager = null;
        }

        /// <summary>
        /// The panel is looked up among the open forms; null means it is closed.
        /// </summary>
        private static FloatingPanel Panel => Application.OpenForms.OfType<FloatingPanel>().FirstOrDefault();

        private static Button PanelButton(string text) => Panel.Controls.OfType<Button>().First(b => b.Text == text);

        /// <summary>
        /// The message loop is pumped while waiting, since some of the awaited changes arrive
        /// through it.
        /// </summary>
        private static void PumpUntil(Func<bool> condition, int timeoutMs = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void DemoStartWithoutServerLocksTheMissionArmsTheCycleAndFinishUnlocks()
        {
            SettingsManager.Settings.MissionType = "VIP";

            Assert.True(_mainForm.TryStartScenario(out string message), message);
            Assert.True(ServiceTypeHelper.IsMissionTypeLocked);
            Assert.True(Program.FlightCycleArmed);
            Assert.Equal(ServiceTypeHelper.VipDisplayName, Program.ActiveMissionType);
            // One demo start leaves 4 launches, and the refused second start below must not spend
            // another.
            Assert.Equal(4, LicenseManager.RemainingLaunches);
            Assert.NotNull(Panel);

            // A second start while the scenario runs does nothing.
            Assert.False(_mainForm.TryStartScenario(out message));
            Assert.Equal(4, LicenseManager.RemainingLaunches);

            // The panel closes later, hence the pump. After the finish, the mission is unlocked,
            // the cycle is disarmed, the phase is back at Preflight and a new start succeeds.
            Program.ResetScenarioAndClosePanel(true);
            PumpUntil(() => Panel == null);
            Assert.Null(Panel);
            Assert.False(ServiceTypeHelper.IsMissionTypeLocked);
            Assert.False(Program.FlightCycleArmed);
            Assert.Equal(FlightPhaseType.Preflight, Program.PhaseManager.CurrentPhase);
            Assert.True(_mainForm.TryStartScenario(out message), message);
        }

        [Fact]
        public void RefusedStartChangesNothing()
        {
            using (StandIn server = StandIn.LicenseServer())
            {
                SettingsManager.Settings.LicenseServerUrl = "http://localhost:" + server.Port;

                Assert.False(_mainForm.TryStartScenario(out string message));
                Assert.Contains("отклонил", message);
            }

            Assert.False(ServiceTypeHelper.IsMissionTypeLocked);
            Assert.False(Program.FlightCycleArmed);
            Assert.Equal("", Program.ActiveMissionType);
            Assert.Null(Panel);
        }

        [Fact]
        public void SavedPremiumMissionIsRefusedToTheDemoBeforeALaunchIsUsed()
        {
            // A premium mission saved in the demo is refused before any launch is spent.
            SettingsManager.Settings.MissionType = ServiceTypeHelper.MedicalDisplayName;
            int launches = LicenseManager.RemainingLaunches;

            Assert.False(_mainForm.TryStartScenario(out string message));
            Assert.Equal("Этот сценарий доступен в Рейс Плюс Premium.", message);
            Assert.Equal(launches, LicenseManager.RemainingLaunches);
            Assert.False(ServiceTypeHelper.IsMissionTypeLocked);
            Assert.Null(Panel);
        }

        [Fact]
        public void BoardingStartsOnceAndMovesThePhaseToBoarding()
        {
            Assert.True(_mainForm.TryStartScenario(out string message), message);
            // The cycle is disarmed first to show that the boarding button arms it again.
            Program.FlightCycleArmed = false;
            PanelButton("Посадка").PerformClick();

            Assert.True(Program.BoardingStarted);
            Assert.True(Program.FlightCycleArmed);
            Assert.False(PanelButton("Посадка").Enabled);

            Program.PhaseManager.Update(new AircraftData { OnGround = true, EngineRunning = true });
            Assert.Equal(FlightPhaseType.Boarding, Program.PhaseManager.CurrentPhase);
        }

        [Fact]
        public void MenuSavesAnAllowedMissionRefusesPremiumIsLockedWhileRunningAndFinishesTheFlight()
        {
            MainMenuControl menu = _mainForm.Controls.OfType<MainMenuControl>().Single();
            // Free flight is allowed in the demo and is saved to the file, which Load reads back.
            TestEnvironment.Click(TestEnvironment.Field<Control>(menu, "btnFree"));
            SettingsManager.Load();
            Assert.Equal(ServiceTypeHelper.FreeFlightDisplayName, SettingsManager.Settings.MissionType);

            var captions = new List<string>();
            // AnswerMessageBoxes answers the modal box so the click does not block. The premium
            // mission is refused and the saved mission stays FreeFlight.
            using (TestEnvironment.AnswerMessageBoxes(captions))
                TestEnvironment.Click(TestEnvironment.Field<Control>(menu, "btnSanitary"));
            Assert.Equal(new[] { "Требуется Premium" }, captions.Distinct().ToArray());
            Assert.Equal(ServiceTypeHelper.FreeFlightDisplayName, SettingsManager.Settings.MissionType);

            Assert.True(_mainForm.TryStartScenario(out string message), message);
            // While a scenario runs, the mission type is locked and menu clicks must not change
            // it.
            TestEnvironment.Click(TestEnvironment.Field<Control>(menu, "btnCharter"));
            Assert.Equal(ServiceTypeHelper.FreeFlightDisplayName, SettingsManager.Settings.MissionType);

            TestEnvironment.Click(TestEnvironment.Field<Control>(menu, "btnFinishFlight"));
            PumpUntil(() => Panel == null);
            Assert.Null(Panel);
            Assert.False(ServiceTypeHelper.IsMissionTypeLocked);
        }

        [Fact]
        public void SettingsPageSavesTheVolumeAndTheRandomEventsToggle()
        {
            SettingsControl settings = _mainForm.Controls.OfType<SettingsControl>().Single();
            // The slider and the toggle both save right away; the toggle flips the default on to
            // off.
            TestEnvironment.Field<VolumeSliderControl>(settings, "volumeSlider").Value = 35;
            SettingsManager.Load();
            Assert.Equal(35, SettingsManager.Settings.Volume);

            TestEnvironment.Click(TestEnvironment.Field<Control>(settings, "btnRandomEvents"));
            SettingsManager.Load();
            Assert.False(SettingsManager.Settings.EnableRandomEvents);
        }

        [Fact]
        public void ReplayReachesTelemetryAndPhasesThroughTheTimerAndTheQuitResetsTheDisplay()
        {
            string csv = Path.Combine(TestEnvironment.ConfigHome, "feed-" + Guid.NewGuid().ToString("N") + ".csv");
            // The single row gives ground speed 12 and the A320neo title, enough for Taxi and the
            // a320neo profile.
            File.WriteAllLines(csv, new[] { TelemetryFeedTests.Header, "13,12,12,0,1,1,37.6,-122.4,284,0,1,0,0,3200,6400,68400,43200,1,Airbus A320neo,A20N" });
            Environment.SetEnvironmentVariable("SIMCONNECT_REPLAY", csv);
            Assert.True(_mainForm.TryStartScenario(out string message), message);
            TelemetryControl telemetry = _mainForm.Controls.OfType<TelemetryControl>().Single();
            // The timer handler is called directly through reflection instead of waiting for the
            // timer.
            MethodInfo tick = typeof(MainForm).GetMethod("SimTimer_Tick", BindingFlags.NonPublic | BindingFlags.Instance);

            // Open, the open message, the sample.
            for (int i = 0; i < 3; i++)
                tick.Invoke(_mainForm, new object[] { null, EventArgs.Empty });

            Assert.Equal(12, Program.PhaseManager.LastData.GroundSpeed);
            Assert.Equal(FlightPhaseType.Taxi, Program.PhaseManager.CurrentPhase);
            Assert.Equal(FlightPhaseType.Taxi, TestEnvironment.Field<FlightPhaseType>(telemetry, "_lastPhase"));
            Assert.Equal("Airbus A320neo", TestEnvironment.Field<AircraftData>(telemetry, "_lastData").Title);
            Assert.Equal("a320neo", AircraftSpeedProfileManager.ActiveProfile.Id);

            // On the fourth tick the rows have run out, the stub raises OnRecvQuit, and the
            // telemetry and profile are cleared.
            tick.Invoke(_mainForm, new object[] { null, EventArgs.Empty });
            Assert.Null(TestEnvironment.Field<AircraftData>(telemetry, "_lastData").Title);
            Assert.Null(AircraftSpeedProfileManager.ActiveProfile);
        }

        [Fact]
        public void CruiseStartsTheVipEventsAndCoffeePostponesThemOnce()
        {
            Assert.True(_mainForm.TryStartScenario(out string message), message);
            // An airborne sample at 5000 ft is expected to start the VIP events, which the state
            // file records.
            Program.PhaseManager.Update(new AircraftData { PlaneAltitude = 5000, AltitudeAboveGround = 5000 });
            Dictionary<string, string> state = AppStateLogger.ReadState();
            Assert.Equal("vip_event", state["section"]);
            Assert.Equal("started", state["status"]);

            // The first coffee moves next_at. The second press in the same cycle must leave it as
            // it is, and the one-second sleep gives any change time to appear.
            PanelButton("Кофе").PerformClick();
            PumpUntil(() => AppStateLogger.ReadState()["status"] == "timer_reset");
            string nextAt = AppStateLogger.ReadState()["next_at"];
            Assert.NotEqual("", nextAt);

            PanelButton("Кофе").PerformClick();
            Thread.Sleep(1000);
            Assert.Equal(nextAt, AppStateLogger.ReadState()["next_at"]);
        }

        [Fact]
        public void VipEventPlaysAgainAfterTheCycleIsReset()
        {
            // This is a standalone manager. Setting _nextPlayAt to now skips the wait, and
            // ResetForNewCycle must allow a second play.
            var vip = new VipEventManager();
            int played = 0;
            vip.EventPlayed += () => Interlocked.Increment(ref played);
            FieldInfo nextPlayAt = typeof(VipEventManager).GetField("_nextPlayAt", BindingFlags.NonPublic | BindingFlags.Instance);

            vip.Start();
            nextPlayAt.SetValue(vip, DateTime.Now);
            PumpUntil(() => played == 1);
            vip.ResetForNewCycle();
            nextPlayAt.SetValue(vip, DateTime.Now);
            PumpUntil(() => played == 2);
            vip.Stop();

            Assert.Equal(2, played);
        }

        [Fact]
        public void MedicalPromptMakesServBlinkAndAClickStopsIt()
        {
            Assert.True(_mainForm.TryStartScenario(out string message), message);

            // The roll of 1 to 3 comes out 1, and the 60 to 180 s wait is cut short.
            var medical = new MedicalEventManager();
            typeof(MedicalEventManager).GetField("_random", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(medical, new LowestRandom());
            medical.Start();
            typeof(MedicalEventManager).GetField("_nextPlayAt", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(medical, DateTime.Now);

            // Blinking starts from the event's own timing, so the test pumps until it appears; the
            // SERV click must stop it at once.
            PumpUntil(() => Panel.IsServBlinking);
            Assert.True(Panel.IsServBlinking);
            PanelButton("SERV").PerformClick();
            Assert.False(Panel.IsServBlinking);
        }

        /// <summary>
        /// Only Next(min, max) is overridden and returns the lower bound; every other overload
        /// keeps Random's behaviour.
        /// </summary>
        private sealed class LowestRandom : Random
        {
            public override int Next(int minValue, int maxValue) => minValue;
        }

        [Fact]
        public void PassengerExitClearsTheFlagsAndResetsThePanel()
        {
            Assert.True(_mainForm.TryStartScenario(out string message), message);
            PanelButton("Посадка").PerformClick();
            FlightPhaseManager phases = Program.PhaseManager;
            // A stop, a roll at 60 kt, an airborne sample at 300 ft, then two stops with the
            // engine off must reach PostFlight.
            phases.Update(new AircraftData { OnGround = true, GroundSpeed = 0, EngineRunning = true });
            phases.Update(new AircraftData { OnGround = true, GroundSpeed = 60, IndicatedAirspeed = 60, EngineRunning = true });
            phases.Update(new AircraftData { OnGround = false, AltitudeAboveGround = 300, VerticalSpeed = -300, IndicatedAirspeed = 130 });
            phases.Update(new AircraftData { OnGround = true, GroundSpeed = 0, EngineRunning = false });
            phases.Update(new AircraftData { OnGround = true, GroundSpeed = 0, EngineRunning = false });
            Assert.Equal(FlightPhaseType.PostFlight, phases.CurrentPhase);

            // The passenger exit resets the flags on its own thread, so the test pumps until the
            // button is enabled again.
            PumpUntil(() => !Program.FlightCycleArmed && PanelButton("Посадка").Enabled);
            Assert.False(Program.FlightCycleArmed);
            Assert.False(Program.BoardingStarted);
            Assert.False(Program.BoardingCompleted);
            Assert.True(PanelButton("Посадка").Enabled);
            Assert.Equal(FlightPhaseType.Preflight, phases.CurrentPhase);
        }

        [Fact]
        public void RandomEventsFollowTheToggleAndThePhases()
        {
            var manager = new RandomEventsManager();
            int raised = 0;
            RandomEvent last = null;
            manager.EventTriggered += ev =>
            {
                raised++;
                last = ev;
            };

            SettingsManager.Settings.EnableRandomEvents = false;
            // With the toggle off, and in every phase but Cruise, 300 calls each must raise
            // nothing. In Cruise, each call raises at most one event, the event must allow Cruise,
            // and 300 calls are expected to raise at least one.
            for (int i = 0; i < 300; i++)
                manager.OnPhaseChanged(FlightPhaseType.Cruise);
            Assert.Equal(0, raised);

            SettingsManager.Settings.EnableRandomEvents = true;
            foreach (FlightPhaseType phase in new[] { FlightPhaseType.Preflight, FlightPhaseType.Boarding, FlightPhaseType.Takeoff, FlightPhaseType.Landing, FlightPhaseType.PostFlight })
            {
                for (int i = 0; i < 300; i++)
                    manager.OnPhaseChanged(phase);
            }
            Assert.Equal(0, raised);

            for (int i = 0; i < 300; i++)
            {
                int before = raised;
                manager.OnPhaseChanged(FlightPhaseType.Cruise);
                Assert.InRange(raised - before, 0, 1);
                if (raised > before)
                    Assert.Contains(FlightPhaseType.Cruise, last.AllowedPhases);
            }
            Assert.True(raised > 0);
        }
    }

    public class SystemsCheckTests
    {
        /// <summary>
        /// Clips are written into Sounds/Checkin under the test's base directory, where the check
        /// looks for them.
        /// </summary>
        private static readonly string CheckinFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", "Checkin");

        public SystemsCheckTests()
        {
            TestEnvironment.Reset();
        }

        /// <summary>
        /// True when the check reaches the given clip: the clip is made present and the audio lock
        /// held, so a check that plays it stops there until the lock is released.
        /// </summary>
        private static bool PlaysClip(AircraftData data, string clip)
        {
            string path = Path.Combine(CheckinFolder, clip);
            Directory.CreateDirectory(CheckinFolder);
            // The clip only has to exist; the check stops on the held lock before any decoding.
            File.WriteAllText(path, "not a real sound");
            var completed = new ManualResetEventSlim();
            bool stoppedAtClip;
            try
            {
                lock (DialogueManager.SharedAudioLock)
                {
                    SystemsChecker.PerformCheck(data, completed.Set);
                    // If the check has not completed within 700 ms, it is waiting on the lock at
                    // this clip. Clips that are absent are passed over, so the check completes.
                    stoppedAtClip = !completed.Wait(700);
                }

                // Once the lock is released, the check must still complete.
                Assert.True(completed.Wait(5000));
            }
            finally
            {
                File.Delete(path);
            }

            return stoppedAtClip;
        }

        [Fact]
        public void CheckPicksGearFuelAndFlapsClipsByTheAircraftState()
        {
            // Gear up picks Gearnorm, fuel 55 picks Fuel50, and flaps 12 picks Flaps15 rather than
            // Flaps10.
            var data = new AircraftData { GearUp = true, FuelPercent = 55, FlapsPercent = 12 };
            Assert.True(PlaysClip(data, "Gearnorm.wav"));
            Assert.True(PlaysClip(data, "Fuel50.wav"));
            Assert.True(PlaysClip(data, "Flaps15.wav"));
            Assert.False(PlaysClip(data, "Gearoff.wav"));
            Assert.False(PlaysClip(data, "Flaps10.wav"));

            // Gear down picks Gearoff, fuel 29.9 picks Fuel0 rather than Fuel45, and flaps 0.5
            // picks Flapsoff.
            data = new AircraftData { GearUp = false, FuelPercent = 29.9, FlapsPercent = 0.5 };
            Assert.True(PlaysClip(data, "Gearoff.wav"));
            Assert.True(PlaysClip(data, "Fuel0.wav"));
            Assert.True(PlaysClip(data, "Flapsoff.wav"));
            Assert.False(PlaysClip(data, "Fuel45.wav"));
        }

        [Fact]
        public void CancelSkipsTheCompletion()
        {
            string path = Path.Combine(CheckinFolder, "Checkingsystems1.wav");
            Directory.CreateDirectory(CheckinFolder);
            File.WriteAllText(path, "not a real sound");
            var completed = new ManualResetEventSlim();
            try
            {
                lock (DialogueManager.SharedAudioLock)
                {
                    // The check is cancelled while it waits on the first clip, and its completion
                    // must then never run.
                    SystemsChecker.PerformCheck(default, completed.Set);
                    Thread.Sleep(200);
                    SystemsChecker.Cancel();
                }

                Assert.False(completed.Wait(1000));
            }
            finally
            {
                File.Delete(path);
            }

            // The next check runs again and completes.
            var second = new ManualResetEventSlim();
            // After a cancel, a new check with no clip files present runs through and completes.
            SystemsChecker.PerformCheck(default, second.Set);
            Assert.True(second.Wait(5000));
        }
    }
}
