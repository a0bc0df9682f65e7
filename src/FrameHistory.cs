using System.Collections.Generic;
using UnityEngine;

namespace ResponsiveInput
{
    internal sealed class FrameHistory
    {
        // One slot per frame, filled to wraparound: enough frames for ten seconds at 240 fps.
        // At fewer frames per second it simply covers more time.
        private const int Capacity = 2400;
        private const float MillisecondsPerSecond = 1000f;
        private const int FramesPerWorstFrame = 100;

        private readonly float[] frameSeconds = new float[Capacity];
        /// <summary>
        /// Sized to Capacity up front. A window never holds more than recordedFrames, so it never
        /// has to grow.
        /// </summary>
        private readonly List<float> windowFrames = new List<float>(Capacity);
        private int nextSlot;
        private int recordedFrames;
        private int framesInWindow;

        internal float FramesPerSecond { get; private set; } = 0f;
        internal float AverageMilliseconds { get; private set; } = 0f;

        /// <summary>
        /// Average of the slowest 1% of frames in the window, which is how long the roughest
        /// frames took. Averaging them instead of taking the single slowest one keeps one
        /// stray stall from dominating the reading.
        /// </summary>
        internal float WorstMilliseconds { get; private set; } = 0f;

        /// <summary>
        /// Only the counters reset. Stale values stay in the array but are never read, because
        /// Summarize stops at recordedFrames.
        /// </summary>
        internal void Clear()
        {
            nextSlot = 0;
            recordedFrames = 0;
            framesInWindow = 0;
        }

        /// <summary>
        /// Real time between frames, so slow frames show up at all.
        /// </summary>
        internal void Record(float seconds)
        {
            frameSeconds[nextSlot] = seconds;
            nextSlot = (nextSlot + 1) % Capacity;
            if (recordedFrames < Capacity)
            {
                recordedFrames++;
            }
        }

        /// <summary>
        /// Gathers the newest frames until they cover the wanted number of seconds, then works
        /// out the rate and the slowest times among them.
        /// </summary>
        internal void Summarize(float windowSeconds)
        {
            windowFrames.Clear();
            float spanSeconds = 0f;
            // Walks back from the newest frame. The frame that reaches windowSeconds is still
            // included, so the span can run slightly past it.
            for (int framesAgo = 0; framesAgo < recordedFrames && spanSeconds < windowSeconds; framesAgo++)
            {
                float frame = frameSeconds[SlotFramesAgo(framesAgo)];
                windowFrames.Add(frame);
                spanSeconds += frame;
            }

            framesInWindow = windowFrames.Count;
            // With nothing recorded the properties keep their previous readings.
            if (framesInWindow == 0 || spanSeconds <= 0f)
            {
                return;
            }

            windowFrames.Sort();
            FramesPerSecond = framesInWindow / spanSeconds;
            AverageMilliseconds = spanSeconds / framesInWindow * MillisecondsPerSecond;
            // Integer division: 300 frames average the slowest 3. With fewer than 200 frames it
            // gives 0 or 1, and Max lifts that to 1, the single slowest frame.
            WorstMilliseconds = AverageOfSlowest(Mathf.Max(1, framesInWindow / FramesPerWorstFrame))
                                * MillisecondsPerSecond;
        }

        private float AverageOfSlowest(int count)
        {
            float total = 0f;
            // The list is sorted ascending, so the slowest frames sit at the end. count never
            // exceeds Count because Count is at least 1 here.
            for (int index = windowFrames.Count - count; index < windowFrames.Count; index++)
            {
                total += windowFrames[index];
            }

            return total / count;
        }

        private int SlotFramesAgo(int framesAgo)
        {
            // Adding Capacity keeps the value non-negative before the modulo, since framesAgo is
            // below recordedFrames, which is at most Capacity. With nextSlot 0 and framesAgo 0
            // this gives slot 2399, the newest frame.
            return (nextSlot - 1 - framesAgo + Capacity) % Capacity;
        }
    }
}
