using BepInEx.Configuration;
using UnityEngine;

namespace ResponsiveInput
{
    /// <summary>
    /// How far behind your character the camera sits while it eases after your movement.
    ///
    /// The game's camera smoothness is scaled by a percentage of its own value: 100 is the
    /// game's own feel, lower follows the player more tightly, and 0 follows exactly.
    ///
    /// Only the camera's follow of the character is affected; mouse look is left alone.
    /// </summary>
    internal static class CameraFollow
    {
        private const int VanillaPercent = 100;
        private const int DefaultPercent = 50;
        private const int MinPercent = 0;
        private const float Percent = 100f;

        private static ConfigEntry<int> smoothing;
        private static GameCamera camera;
        private static float originalSmoothness;

        internal static void BindSettings(ConfigFile config)
        {
            smoothing = config.Bind(ResponsiveInputPlugin.Section, "CameraSmoothing", DefaultPercent,
                new ConfigDescription(
                    "How much the camera eases after your character instead of following them exactly, "
                    + "compared to the game's own amount. 100 is the game's own feel, lower follows your "
                    + "movement more tightly, 0 follows it exactly. Mouse look is never smoothed either way.",
                    new AcceptableValueRange<int>(MinPercent, VanillaPercent)));
        }

        internal static string Status
        {
            get
            {
                if (camera == null)
                {
                    return "waiting for the camera";
                }

                // Max with float.Epsilon avoids dividing by zero when the game's own smoothness is
                // 0.
                return Mathf.RoundToInt(camera.m_smoothness / Mathf.Max(originalSmoothness, float.Epsilon) * Percent)
                    + "% of the game's own easing";
            }
        }

        /// <summary>
        /// Runs every frame and waits until the game has a camera.
        /// </summary>
        internal static void Sync()
        {
            GameCamera found = GameCamera.instance;
            if (found == null)
            {
                return;
            }

            // A new camera instance brings the game's own smoothness with it, so it is read
            // here rather than hard coded.
            if (found != camera)
            {
                camera = found;
                // Read when a camera is first seen, before this class changes it, so the
                // percentage always applies to the game's own value.
                originalSmoothness = found.m_smoothness;
            }

            // AllOff restores exactly the game's own value.
            int percent = Monitor.AllOff ? VanillaPercent : smoothing.Value;
            // A game value of 0.1 at 50% gives 0.05.
            float desired = originalSmoothness * percent / Percent;
            if (found.m_smoothness != desired)
            {
                found.m_smoothness = desired;
            }
        }
    }
}
