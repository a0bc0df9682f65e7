using System.Diagnostics;
using UnityEngine;
using Xunit;

namespace ResponsiveInput.Tests
{
    /// <summary>The rules the overlay and the driver features rest on.</summary>
    public class RuleTests
    {
        // A power of two, so sums of frames are exact.
        private const float Frame = 0.0625f;

        [Fact]
        public void FrameHistorySummarizesTheNewestFramesOfItsWindowAfterWrappingAround()
        {
            FrameHistory history = new FrameHistory();
            // A full buffer of slow frames, then newer fast ones that overwrite its start.
            for (int frame = 0; frame < 2400; frame++)
            {
                history.Record(1f);
            }

            for (int frame = 0; frame < 16; frame++)
            {
                history.Record(Frame);
            }

            history.Summarize(1f);
            Assert.Equal(16f, history.FramesPerSecond);
            Assert.Equal(62.5f, history.AverageMilliseconds);

            // Ten seconds reach back past the fast frames: 16 of them and 9 slow ones.
            history.Summarize(10f);
            Assert.Equal(2.5f, history.FramesPerSecond);
            Assert.Equal(1000f, history.WorstMilliseconds);

            // Cleared, nothing is recorded, and the last readings stay.
            history.Clear();
            history.Summarize(1f);
            Assert.Equal(2.5f, history.FramesPerSecond);
        }

        [Fact]
        public void FrameHistoryWorstIsTheAverageOfTheSlowestHundredth()
        {
            FrameHistory history = new FrameHistory();
            float[] slow = { 0.75f, 0.5f, 0.25f, 0.125f };
            for (int frame = 0; frame < 300; frame++)
            {
                history.Record(frame < slow.Length ? slow[frame] : Frame);
            }

            history.Summarize(100f);
            // The slowest 3 of 300: (0.75 + 0.5 + 0.25) / 3 s.
            Assert.Equal(500f, history.WorstMilliseconds);
        }

        [Fact]
        public void GameUiScaleFollowsTheTighterAxisTimesTheSliderAndFallsBack()
        {
            try
            {
                GuiScaler.m_largeGuiScale = 1.5f;
                Screen.width = 2560;
                Screen.height = 1440;
                Assert.Equal(2f, GameUiScale.Current(), 4);

                // A wide screen: the height is the tighter axis.
                Screen.width = 3840;
                Screen.height = 1080;
                Assert.Equal(1.5f, GameUiScale.Current(), 4);

                // No usable slider: its fallback of 1.
                GuiScaler.m_largeGuiScale = 0f;
                Assert.Equal(1f, GameUiScale.Current(), 4);

                // No usable reference width: the fallback 1920 against a 960 wide screen.
                GuiScaler.m_minWidth = 0;
                Screen.width = 960;
                Assert.Equal(0.5f, GameUiScale.Current(), 4);

                // Too small a screen to size by: unscaled.
                Screen.width = 10;
                Assert.Equal(1f, GameUiScale.Current());
            }
            finally
            {
                GuiScaler.m_largeGuiScale = 1f;
                GuiScaler.m_minWidth = 1920;
                Screen.width = 1920;
                Screen.height = 1080;
            }
        }

        [Fact]
        public void DriverWaitAveragesWhatWasAddedOverTheFramesCountedSinceTheLastRoll()
        {
            DriverWait wait = new DriverWait();
            wait.Roll();
            Assert.Equal("nothing yet", wait.Describe());

            wait.Add(Stopwatch.Frequency * 3 / 1000);
            wait.CountFrame();
            wait.CountFrame();
            // Until the next roll the reading stays as it was.
            Assert.Equal("nothing yet", wait.Describe());
            wait.Roll();
            Assert.Equal("1.5 ms a frame", wait.Describe());

            // A roll with no frame counted starts over.
            wait.Roll();
            Assert.Equal("nothing yet", wait.Describe());
        }
    }
}
