/*
 * BepInEx entry point. Awake binds every feature's settings, patches the game's input and adds the
 * overlay, and Update then brings each feature in line with its settings once per frame.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ResponsiveInput
{
    [BepInPlugin(Guid, Name, Version)]
    public class ResponsiveInputPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.drabevex.responsiveinput";
        public const string Name = "Responsive Input";
        public const string Version = "1.0.2";

        internal const string Section = "General";

        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            // Set before any binding, because AmdAntiLag.BindSettings can already log.
            Log = Logger;

            FrameQueue.BindSettings(Config);
            PhysicsRate.BindSettings(Config);
            NvidiaReflex.BindSettings(Config);
            CameraFollow.BindSettings(Config);
            InputBuffer.BindSettings(Config);
            Monitor.BindSettings(Config);

            Harmony harmony = new Harmony(Guid);

            if (!InputBuffer.Patch(harmony))
            {
                Log.LogWarning(
                    "The game has changed; InputBuffer can't be adjusted and is left at the game's own timing.");
            }

            // Bound before InputHook.Patch, since a failed patch records its reason through
            // GameChanged, and binding afterwards would overwrite that reason with the platform
            // check's result.
            AmdAntiLag.BindSettings(Config);
            DriverCap.BindSettings(Config);
            if (!InputHook.Patch(harmony))
            {
                Log.LogWarning(
                    "The game has changed; NVIDIA Reflex and AMD Anti-Lag 2 can't hook into input and are turned off.");
            }

            gameObject.AddComponent<Monitor>();
        }

        private void Update()
        {
            PhysicsRate.Sync();
            NvidiaReflex.Sync();
            // Reads DriverCap.Fps, so DriverCap must already be bound in Awake.
            AmdAntiLag.Sync();
            FrameQueue.Sync();
            CameraFollow.Sync();
        }
    }
}
