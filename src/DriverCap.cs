/*
 * Holds the single driver frame cap setting. AmdAntiLag.Sync reads Fps and passes it to the driver
 * as its frame limit while Anti-Lag 2 is wanted, and 0 stands for no cap throughout.
 */
using BepInEx.Configuration;

namespace ResponsiveInput
{
    internal static class DriverCap
    {
        private const int NoCap = 0;

        // The highest cap the setting offers.
        private const int MaxCap = 360;

        private const int MicrosecondsPerSecond = 1000000;

        private static ConfigEntry<int> fps;

        internal static void BindSettings(ConfigFile config)
        {
            fps = config.Bind(ResponsiveInputPlugin.Section, "DriverFpsCap", NoCap,
                new ConfigDescription(
                    "Caps your FPS inside the NVIDIA or AMD driver while Reflex or Anti-Lag 2 is on. A "
                    + "driver cap adds less delay than the game's own FPS limit, so if you use one, set "
                    + "this instead and turn the game's limit off. 0 means no cap. It's also a way to "
                    + "check Reflex or Anti-Lag 2 is working: with a cap below your FPS, the monitor's "
                    + "wait time goes up.",
                    new AcceptableValueRange<int>(NoCap, MaxCap)));
        }

        internal static int Fps
        {
            get { return fps.Value; }
        }

        /// <summary>Microseconds per frame at the cap, or 0 for no cap.</summary>
        internal static int IntervalMicroseconds
        {
            get
            {
                // Integer division truncates: a cap of 144 gives 1000000 / 144 = 6944
                // microseconds. A value of 0 or below returns 0 instead of dividing, so an
                // uncapped setting never divides by zero.
                return fps.Value <= NoCap ? NoCap : MicrosecondsPerSecond / fps.Value;
            }
        }
    }
}
