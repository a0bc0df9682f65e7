using BepInEx.Configuration;
using UnityEngine;

namespace ResponsiveInput
{
    /// <summary>
    /// How many times a second the game's physics steps, and with it your character's movement.
    /// Between steps the character stays where the last one left it, so a faster rate shows a
    /// press sooner and moves more smoothly, at some cost in CPU time.
    /// </summary>
    internal static class PhysicsRate
    {
        // A setting of 0 keeps the game's own rate.
        private const int GameOwnRate = 0;
        private const int MaxRate = 240;
        private const float OneSecond = 1f;

        private static ConfigEntry<int> rate;
        private static bool read;
        private static float originalStep;

        internal static void BindSettings(ConfigFile config)
        {
            rate = config.Bind(ResponsiveInputPlugin.Section, "PhysicsRate", GameOwnRate,
                new ConfigDescription(
                    "How many times a second the game's physics, and so your character's movement, "
                    + "steps. Higher reacts sooner and moves more smoothly but costs CPU time. 0 keeps "
                    + "the game's own rate.",
                    new AcceptableValueRange<int>(GameOwnRate, MaxRate)));
        }

        internal static string Status
        {
            get
            {
                // Before the first Sync the game's own step is not known yet.
                if (!read)
                {
                    return "waiting for the first frame";
                }

                string hertz = Mathf.RoundToInt(OneSecond / Time.fixedDeltaTime) + " Hz";
                return Time.fixedDeltaTime == originalStep ? hertz + " (game's own)" : hertz;
            }
        }

        internal static void Sync()
        {
            // Read the first time, before this class changes it, so the game's own step can
            // always be put back.
            if (!read)
            {
                read = true;
                originalStep = Time.fixedDeltaTime;
            }

            // AllOff restores exactly the game's own value. 120 steps a second is a step of
            // 1/120 s.
            float desired = Monitor.AllOff || rate.Value == GameOwnRate
                ? originalStep
                : OneSecond / rate.Value;
            if (Time.fixedDeltaTime != desired)
            {
                Time.fixedDeltaTime = desired;
            }
        }
    }
}
