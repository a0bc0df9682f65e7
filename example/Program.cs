/*
 * Calls Scene.Load once, then reads standard input until it ends and runs one frame per line. The
 * first word may give that frame's length in milliseconds, and the key names fill a set that
 * Frame.Run receives with the time in seconds. After each frame, the queued attack timer is
 * printed whenever Mouse0 was in the line. The overlay boxes in GUI.Drawn are printed only when
 * their text differs from the last print.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// The example host: loads the plug-in into the stand-in game, then runs one frame per line of
/// standard input, "[milliseconds] [KeyCode ...]", e.g. "16.7 LeftControl LeftShift P".
/// </summary>
internal static class Program
{
    private const float DefaultFrameMilliseconds = 16.7f;
    private const float MillisecondsPerSecond = 1000f;

    private static void Main()
    {
        Scene.Load();
        string shown = "";
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            float milliseconds = DefaultFrameMilliseconds;
            HashSet<KeyCode> keys = new HashSet<KeyCode>();
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < words.Length; index++)
            {
                // Only the first word can be a frame time, and only when it parses as a positive
                // invariant-culture number; otherwise it is tried as a key. A key must name a
                // defined KeyCode and must not start with a digit, because Enum.TryParse also
                // accepts numbers: for "0 P", "0" is reported as unknown and P is pressed.
                if (index == 0 && float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture,
                        out float given) && given > 0f)
                {
                    milliseconds = given;
                }
                else if (Enum.TryParse(words[index], out KeyCode key) && Enum.IsDefined(key)
                         && !char.IsDigit(words[index][0]))
                {
                    keys.Add(key);
                }
                else
                {
                    Console.WriteLine("Unknown key '" + words[index] + "', skipped.");
                }
            }

            // "16.7 LeftControl LeftShift P" runs a 0.0167 s frame with those three keys held.
            Frame.Run(milliseconds / MillisecondsPerSecond, keys);
            if (keys.Contains(KeyCode.Mouse0))
            {
                Console.WriteLine("[Player] attack queued for "
                    + Player.m_localPlayer.m_queuedAttackTimer.ToString("0.00", CultureInfo.InvariantCulture) + " s");
            }

            string box = string.Join("\n", GUI.Drawn.Select(drawn => string.Format(CultureInfo.InvariantCulture,
                "[Overlay at {0:0},{1:0} size {2:0}x{3:0} scale {4:0.00}]\n{5}", drawn.position.x, drawn.position.y,
                drawn.position.width, drawn.position.height, drawn.matrix.m00, drawn.text)));
            // Printing only on change keeps a steady overlay from repeating every frame, and an
            // empty join means nothing was drawn.
            if (box != shown)
            {
                Console.WriteLine(box.Length > 0 ? box : "[Overlay hidden]");
                shown = box;
            }
        }
    }
}
