using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

// The plug-in's state is static, as it is in the game, so one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ResponsiveInput.Tests
{
    /// <summary>
    /// The plug-in loaded once, through the example host's scene, with its settings file and
    /// console output kept apart for the tests to read.
    /// </summary>
    internal static class Game
    {
        internal const float FrameSeconds = 0.02f;

        // More frames than one overlay refresh takes.
        internal const int RefreshFrames = 26;

        internal static readonly string Folder = Directory.CreateTempSubdirectory("responsive-input").FullName;
        internal static readonly StringWriter Output = new StringWriter();
        internal static readonly ResponsiveInputPlugin Plugin;

        // Runs before any member is used, so every test finds the plug-in loaded.
        static Game()
        {
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(Output);
            Plugin = Scene.Load();
        }

        internal static ConfigEntry<T> Setting<T>(string section, string key)
        {
            // Binding a key again gives back the plug-in's own entry.
            return Plugin.Config.Bind(section, key, default(T), "");
        }

        /// <summary>A frame with the keys down, then one with them up, so the next press counts.</summary>
        internal static void Press(params KeyCode[] keys)
        {
            Run(1, keys);
            Run(1);
        }

        internal static void Run(int frames, params KeyCode[] keys)
        {
            for (int frame = 0; frame < frames; frame++)
            {
                Frame.Run(FrameSeconds, keys);
            }
        }

        internal static void ToggleOverlay()
        {
            Press(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.P);
        }

        /// <summary>The overlay's text after a refresh, with the overlay shown for it.</summary>
        internal static string Overlay()
        {
            ToggleOverlay();
            Run(RefreshFrames);
            string text = Assert.Single(GUI.Drawn).text;
            ToggleOverlay();
            return text;
        }
    }
}
