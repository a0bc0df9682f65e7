using BepInEx.Configuration;
using UnityEngine;

namespace ResponsiveInput
{
    /// <summary>
    /// How many frames the game may get ready ahead of your graphics card. Every frame waiting in
    /// that queue was built from input read before it, so a shorter queue shows a press sooner.
    ///
    /// While NVIDIA Reflex or AMD Anti-Lag 2 is working, the driver paces the frames itself, so
    /// the game's own value is left in place rather than fighting it.
    /// </summary>
    internal static class FrameQueue
    {
        private const int DefaultFrames = 1;
        private const int MinFrames = 1;
        private const int MaxFrames = 3;

        private static ConfigEntry<int> framesAhead;
        private static bool read;
        private static int originalFrames;

        // Why the game's own value is in effect, or null while the setting is.
        private static string gameOwnReason;

        internal static void BindSettings(ConfigFile config)
        {
            framesAhead = config.Bind(ResponsiveInputPlugin.Section, "FramesAhead", DefaultFrames,
                new ConfigDescription(
                    "How many frames the game may get ready ahead of your graphics card. Fewer frames "
                    + "ahead means less delay between what you press and what you see, 1 is the least. "
                    + "While NVIDIA Reflex or AMD Anti-Lag 2 is working the driver paces the frames "
                    + "instead, and the game's own value is used.",
                    new AcceptableValueRange<int>(MinFrames, MaxFrames)));
        }

        internal static string Status
        {
            get
            {
                if (!read)
                {
                    return "waiting for the first frame";
                }

                return gameOwnReason == null
                    ? QualitySettings.maxQueuedFrames.ToString()
                    : QualitySettings.maxQueuedFrames + " (game's own - " + gameOwnReason + ")";
            }
        }

        /// <summary>
        /// Runs every frame after NvidiaReflex and AmdAntiLag have synced, so Working is already
        /// up to date for this frame.
        /// </summary>
        internal static void Sync()
        {
            // Read the first time, before this class changes it, so the game's own value can
            // always be put back.
            if (!read)
            {
                read = true;
                originalFrames = QualitySettings.maxQueuedFrames;
            }

            gameOwnReason = GameOwnReason();
            int desired = gameOwnReason == null ? framesAhead.Value : originalFrames;
            if (QualitySettings.maxQueuedFrames != desired)
            {
                QualitySettings.maxQueuedFrames = desired;
            }
        }

        private static string GameOwnReason()
        {
            // AllOff restores exactly the game's own value.
            if (Monitor.AllOff)
            {
                return "compare key";
            }

            if (NvidiaReflex.Working)
            {
                return "NVIDIA Reflex paces the frames";
            }

            if (AmdAntiLag.Working)
            {
                return "AMD Anti-Lag 2 paces the frames";
            }

            return null;
        }
    }
}
