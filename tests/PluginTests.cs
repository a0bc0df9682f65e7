/*
 * xUnit tests that change the plug-in's settings through Game.Setting and run frames with
 * Game.Press, Game.Run or Frame.Run. They then check engine values, the written settings file,
 * Harmony's patch records, the drawn overlay or Game.Output. xUnit builds a new instance for each
 * test, so the constructor's reset runs before every one. Any other setting a test changes carries
 * over, so those tests set it back at their end. F11, the compare key, is pressed twice in several
 * tests to check both the plug-in's behaviour and the game's own.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ResponsiveInput.Tests
{
    /// <summary>Each job, through the plug-in as the example host loads it.</summary>
    public class PluginTests
    {
        /// <summary>
        /// The overlay switch lives under "Monitor" rather than this section, so the constructor
        /// binds it with that literal.
        /// </summary>
        private const string General = ResponsiveInputPlugin.Section;

        public PluginTests()
        {
            // Each test starts from the player's settings with the overlay hidden, even after one
            // that failed halfway.
            Monitor.AllOff = false;
            Game.Setting<bool>("Monitor", "ShowOverlay").Value = false;
            Game.Run(1);
        }

        [Fact]
        public void LoadingWritesEverySettingAndPatchesTheGame()
        {
            string file = File.ReadAllText(Path.Combine(Game.Folder, "BepInEx", "config",
                ResponsiveInputPlugin.Guid + ".cfg"));
            foreach (string key in new[]
                     {
                         "FramesAhead", "PhysicsRate", "NvidiaReflex", "CameraSmoothing", "InputBuffer",
                         "ShowOverlay", "OverlayKey", "CompareKey", "MeasureSeconds", "OverlayScale", "OffsetX",
                         "OffsetY", "AmdAntiLag2", "DriverFpsCap",
                     })
            {
                // The leading newline requires each key to start a line of its own, so a key
                // cannot match inside a longer key or a comment line.
                Assert.Contains("\n" + key + " = ", file);
            }

            // Harmony records each patch with its owner id, so the plug-in's Guid as owner shows
            // that this prefix on ZInput.InternalUpdate and the postfix on
            // Player.PlayerAttackInput are the plug-in's.
            Patches input = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZInput), "InternalUpdate"));
            Assert.Contains(ResponsiveInputPlugin.Guid, input.Prefixes.Select(patch => patch.owner));
            Patches attack = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "PlayerAttackInput"));
            Assert.Contains(ResponsiveInputPlugin.Guid, attack.Postfixes.Select(patch => patch.owner));
        }

        [Fact]
        public void CameraSmoothingScalesTheGamesOwnAndCompareKeyRestoresIt()
        {
            Game.Press();
            // The last argument compares to five decimal places; with the settings as loaded, the
            // smoothness is half the scene's value.
            Assert.Equal(Scene.CameraSmoothness / 2f, GameCamera.instance.m_smoothness, 5);
            Game.Press(KeyCode.F11);
            Assert.Equal(Scene.CameraSmoothness, GameCamera.instance.m_smoothness, 5);
            Game.Press(KeyCode.F11);
            Assert.Equal(Scene.CameraSmoothness / 2f, GameCamera.instance.m_smoothness, 5);
        }

        [Fact]
        public void OverlayKeyShowsFrameTimesUnderTheHotbarAndHidesItAgain()
        {
            // The first frame is drawn at once, the next refresh comes half a second later.
            Frame.Run(Game.FrameSeconds, new[] { KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.P });
            // One frame with the overlay keys, 24 more at Game.FrameSeconds and one of 0.05 s make
            // up the 0.55 s, so the 25 regular frames take 0.5 s. Then 26 / 0.55 ≈ 47.3 shows as
            // 47 fps, and 550 / 26 ≈ 21.15 shows as 21.2 ms.
            Game.Run(24);
            Frame.Run(0.05f, new KeyCode[0]);

            (Rect position, string text, Matrix4x4 matrix) = Assert.Single(GUI.Drawn);
            // 26 frames in 0.55 s, the slowest one 50 ms.
            Assert.Contains("47 fps   21.2 ms avg   50.0 ms worst 1%", text);
            // The overlay sits at the hotbar's left edge, 6 units below the bottom of its slots,
            // at scale 1.
            Assert.Equal(Scene.HotbarLeft, position.x);
            Assert.Equal(Scene.HotbarTop + Scene.SlotSize + 6f, position.y);
            Assert.Equal(1f, matrix.m00);

            Game.ToggleOverlay();
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void CompareKeyTellsThePlayerAndMarksTheOverlay()
        {
            // Clearing the output first means the messages checked come only from this test's
            // presses.
            Game.Output.GetStringBuilder().Clear();
            Game.Press(KeyCode.F11);
            Assert.Contains("[MessageHud TopLeft] Responsive Input: game's own behaviour", Game.Output.ToString());
            Assert.Contains("[GAME'S OWN]", Game.Overlay());

            Game.Press(KeyCode.F11);
            Assert.Contains("Responsive Input: back ON", Game.Output.ToString());
            Assert.DoesNotContain("[GAME'S OWN]", Game.Overlay());
        }

        [Fact]
        public void DriverCapGoesToTheDriverAsAnIntervalAndShowsOnTheOverlay()
        {
            Game.Setting<int>(General, "DriverFpsCap").Value = 144;
            // 1,000,000 µs / 144 fps = 6944.4, which comes out as 6944.
            Assert.Equal(6944, DriverCap.IntervalMicroseconds);
            Assert.Contains("Driver FPS cap: 144 fps\n", Game.Overlay());

            Game.Setting<int>(General, "DriverFpsCap").Value = 0;
            Assert.Equal(0, DriverCap.IntervalMicroseconds);
            Assert.Contains("Driver FPS cap: off\n", Game.Overlay());
        }

        [Fact]
        public void DriverFeaturesStayOffHereAndKeepTheirFirstReason()
        {
            Game.Setting<bool>(General, "AmdAntiLag2").Value = true;
            Game.Setting<bool>(General, "NvidiaReflex").Value = true;
            // Each feature's GameChanged is called after both settings are on; the overlay must
            // then give "Windows only" as the reason for each one being off.
            NvidiaReflex.GameChanged();
            AmdAntiLag.GameChanged();

            string overlay = Game.Overlay();
            Assert.Contains("NVIDIA Reflex: off - Windows only\n", overlay);
            Assert.Contains("AMD Anti-Lag 2: off - Windows only\n", overlay);
            Assert.False(NvidiaReflex.Working || AmdAntiLag.Working);

            // Both are switched back off so that later tests start with the driver features
            // disabled.
            Game.Setting<bool>(General, "AmdAntiLag2").Value = false;
            Game.Setting<bool>(General, "NvidiaReflex").Value = false;
        }

        [Fact]
        public void FramesAheadReachesTheEngineAndCompareKeyPutsTheGamesOwnBack()
        {
            Game.Setting<int>(General, "FramesAhead").Value = 3;
            Game.Press();
            Assert.Equal(3, QualitySettings.maxQueuedFrames);
            Game.Press(KeyCode.F11);
            // Under the compare key the engine gets the game's own 2 back, and the second press
            // restores 3.
            Assert.Equal(2, QualitySettings.maxQueuedFrames);
            Game.Press(KeyCode.F11);
            Assert.Equal(3, QualitySettings.maxQueuedFrames);
            Game.Setting<int>(General, "FramesAhead").Value = 1;
        }

        [Fact]
        public void PhysicsRateReachesTheEngineAndCompareKeyPutsTheGamesOwnBack()
        {
            Game.Setting<int>(General, "PhysicsRate").Value = 100;
            Game.Press();
            // 100 Hz gives a step of 1 / 100 = 0.01 s, while the game's own step is 0.02 s.
            Assert.Equal(0.01f, Time.fixedDeltaTime, 5);
            Game.Press(KeyCode.F11);
            Assert.Equal(0.02f, Time.fixedDeltaTime, 5);
            Game.Press(KeyCode.F11);
            Assert.Equal(0.01f, Time.fixedDeltaTime, 5);

            // A rate of 0 leaves the game's own 0.02 s step in place.
            Game.Setting<int>(General, "PhysicsRate").Value = 0;
            Game.Press();
            Assert.Equal(0.02f, Time.fixedDeltaTime, 5);
        }

        [Fact]
        public void EarlyAttackStaysQueuedAtMostTheSettingOrTheGamesOwnUnderCompareKey()
        {
            Game.Setting<float>(General, "InputBuffer").Value = 0.1f;
            Game.Press(KeyCode.Mouse0);
            // Cut to the setting on the press; one frame has counted it down since.
            Assert.Equal(0.1f - Game.FrameSeconds, Player.m_localPlayer.m_queuedAttackTimer, 5);

            Game.Press(KeyCode.F11);
            Game.Press(KeyCode.Mouse0);
            // Under the compare key the game's own 0.5 s buffer applies, less the one frame
            // counted since the press.
            Assert.Equal(0.5f - Game.FrameSeconds, Player.m_localPlayer.m_queuedAttackTimer, 5);
            // The compare key is turned back off and the buffer set to 0.2, so the next test
            // starts from the plug-in's behaviour.
            Game.Press(KeyCode.F11);
            Game.Setting<float>(General, "InputBuffer").Value = 0.2f;
        }
    }
}
