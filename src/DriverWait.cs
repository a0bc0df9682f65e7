using System.Diagnostics;
using System.Globalization;

namespace ResponsiveInput
{
    /// <summary>
    /// How long a driver feature held the game back, averaged over the frames the overlay saw.
    /// The time spent inside the driver's pacing call is the delay it chose to add, so a rising
    /// wait shows the driver is actually pacing (for example under a driver FPS cap).
    /// </summary>
    internal sealed class DriverWait
    {
        private const double MillisecondsPerSecond = 1000.0;

        // Gathered since the last Roll.
        private long addedTicks;
        private int countedFrames;

        // The reading the last Roll made, kept until the next one so the text stays steady
        // between overlay refreshes.
        private long readingTicks;
        private int readingFrames;

        /// <summary>Stopwatch ticks spent in the driver's pacing call.</summary>
        internal void Add(long ticks)
        {
            addedTicks += ticks;
        }

        internal void CountFrame()
        {
            countedFrames++;
        }

        /// <summary>
        /// Turns what was gathered since the last Roll into the reading and starts over.
        /// </summary>
        internal void Roll()
        {
            readingTicks = addedTicks;
            readingFrames = countedFrames;
            addedTicks = 0;
            countedFrames = 0;
        }

        internal string Describe()
        {
            // Also keeps the division away from zero.
            if (readingFrames == 0)
            {
                return "nothing yet";
            }

            // Divided by every counted frame, not by the calls, so frames the driver didn't pace
            // count as no wait.
            double milliseconds = readingTicks * MillisecondsPerSecond / Stopwatch.Frequency / readingFrames;
            // Invariant, so the overlay reads the same whatever the player's region.
            return milliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms a frame";
        }
    }
}
