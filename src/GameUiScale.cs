using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace ResponsiveInput
{
    /// <summary>
    /// The same factor the game uses for all of its own interface, read from GuiScaler while it
    /// is running instead of being copied into this mod, so the overlay keeps up with it if that
    /// ever changes between game versions.
    /// </summary>
    internal static class GameUiScale
    {
        private const float FallbackReferenceWidth = 1920f;
        private const float FallbackReferenceHeight = 1080f;
        private const float FallbackSliderScale = 1f;

        // Below this the screen (or the slider) is too small to base a size on, so the overlay
        // is drawn unscaled instead.
        private const float SmallestUsableScale = 0.01f;
        private const float UnscaledSize = 1f;

        /// <summary>
        /// AccessTools.Field gives null when the field is missing, and ReadPositive then uses the
        /// fallback.
        /// </summary>
        private static readonly FieldInfo SliderScale = AccessTools.Field(typeof(GuiScaler), "m_largeGuiScale");
        private static readonly FieldInfo ReferenceWidth = AccessTools.Field(typeof(GuiScaler), "m_minWidth");
        private static readonly FieldInfo ReferenceHeight = AccessTools.Field(typeof(GuiScaler), "m_minHeight");

        internal static float Current()
        {
            float width = ReadPositive(ReferenceWidth, FallbackReferenceWidth);
            float height = ReadPositive(ReferenceHeight, FallbackReferenceHeight);
            float slider = ReadPositive(SliderScale, FallbackSliderScale);

            // The tighter axis sets the size. At 2560x1440 against 1920x1080 both ratios are
            // 1.333, times the slider.
            float scale = Mathf.Min(Screen.width / width, Screen.height / height) * slider;
            return scale > SmallestUsableScale ? scale : UnscaledSize;
        }

        private static float ReadPositive(FieldInfo field, float fallback)
        {
            // GetValue(null) only works on static fields, so an instance field falls back too.
            if (field == null || !field.IsStatic)
            {
                return fallback;
            }

            object value = field.GetValue(null);
            if (value is float floatValue && floatValue > 0f)
            {
                return floatValue;
            }

            // An int field is accepted as well as a float.
            if (value is int intValue && intValue > 0)
            {
                return intValue;
            }

            return fallback;
        }
    }
}
