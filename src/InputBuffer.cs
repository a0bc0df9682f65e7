using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace ResponsiveInput
{
    /// <summary>
    /// How long an attack pressed too early, during the current one, stays queued. The game keeps
    /// such a press for half a second and runs it when it can, so with a long queue the character
    /// acts on a press you've already moved on from.
    /// </summary>
    internal static class InputBuffer
    {
        private const string AttackInputMethod = "PlayerAttackInput";
        private const string QueuedTimerField = "m_queuedAttackTimer";

        // Below the game's own 0.5 s.
        private const float DefaultSeconds = 0.2f;
        private const float MinSeconds = 0f;
        private const float MaxSeconds = 1f;

        private static ConfigEntry<float> seconds;

        // Set only once the patch is in place, so null also tells Status the patch failed.
        private static FieldInfo queuedTimer;

        internal static void BindSettings(ConfigFile config)
        {
            seconds = config.Bind(ResponsiveInputPlugin.Section, "InputBuffer", DefaultSeconds,
                new ConfigDescription(
                    "The longest an attack pressed too early, during the one before, stays queued, in "
                    + "seconds. The game's own is 0.5; less keeps your character from acting on old "
                    + "presses. 0 queues none, and anything above the game's own changes nothing.",
                    new AcceptableValueRange<float>(MinSeconds, MaxSeconds)));
        }

        internal static bool Patch(Harmony harmony)
        {
            // AccessTools gives null for a missing method or field. Nothing is patched then, and
            // the game keeps its own timing.
            MethodInfo method = AccessTools.Method(typeof(Player), AttackInputMethod);
            FieldInfo field = AccessTools.Field(typeof(Player), QueuedTimerField);
            if (method == null || field == null)
            {
                return false;
            }

            queuedTimer = field;
            harmony.Patch(
                original: method,
                postfix: new HarmonyMethod(typeof(InputBuffer), nameof(AfterAttackInput)));
            return true;
        }

        internal static string Status
        {
            get
            {
                if (queuedTimer == null)
                {
                    return "off - the game has changed";
                }

                return Monitor.AllOff
                    ? "game's own"
                    : "at most " + seconds.Value.ToString("0.00", CultureInfo.InvariantCulture) + " s";
            }
        }

        /// <summary>
        /// Runs after the game has queued or counted down the press, so a new press is cut to the
        /// setting on the frame it's made. The field is private to the game, hence the FieldInfo.
        /// </summary>
        private static void AfterAttackInput(Player __instance)
        {
            // AllOff leaves the game's own timing without touching the setting.
            if (Monitor.AllOff)
            {
                return;
            }

            // Only lowered, never raised, so a setting above the game's own changes nothing.
            float limit = seconds.Value;
            if ((float)queuedTimer.GetValue(__instance) > limit)
            {
                queuedTimer.SetValue(__instance, limit);
            }
        }
    }
}
