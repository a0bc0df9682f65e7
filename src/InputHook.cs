using HarmonyLib;

namespace ResponsiveInput
{
    /// <summary>
    /// A single entry point for anything that needs to run at the moment the game reads input,
    /// so the input method is patched once and each feature runs there in a fixed order.
    /// </summary>
    internal static class InputHook
    {
        private const string InputPollMethod = "InternalUpdate";

        internal static bool Patch(Harmony harmony)
        {
            // AccessTools.Method gives null when the method is missing. Both driver features are
            // then marked unavailable rather than waiting on a hook that never fires.
            System.Reflection.MethodInfo method = AccessTools.Method(typeof(ZInput), InputPollMethod);
            if (method == null)
            {
                NvidiaReflex.GameChanged();
                AmdAntiLag.GameChanged();
                return false;
            }

            harmony.Patch(
                original: method,
                prefix: new HarmonyMethod(typeof(InputHook), nameof(BeforeInput)));
            return true;
        }

        /// <summary>
        /// A void prefix runs before the game reads input and never skips the original.
        /// </summary>
        private static void BeforeInput()
        {
            // The order here is the order they run each frame.
            NvidiaReflex.BeforeInput();
            AmdAntiLag.BeforeInput();
        }
    }
}
