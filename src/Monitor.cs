using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace ResponsiveInput
{
    internal sealed class Monitor : MonoBehaviour
    {
        private const string Section = "Monitor";

        private const float DefaultMeasureSeconds = 3f;
        private const float MinMeasureSeconds = 1f;
        private const float MaxMeasureSeconds = 10f;

        private const float DefaultOverlayScale = 1f;
        private const float MinOverlayScale = 0.5f;
        private const float MaxOverlayScale = 2f;

        // How far the overlay can be moved either way from its spot under the hotbar.
        private const float MaxOffset = 2000f;

        private const float RefreshSeconds = 0.5f;
        private const int FontSize = 14;
        private const int HorizontalPadding = 8;
        private const int VerticalPadding = 6;

        // Where the panel sits when the hotbar can't be found.
        private const float ScreenMargin = 10f;

        // How far below the hotbar the panel sits.
        private const float GapBelowHotbar = 6f;

        // A rectangle's corners.
        private const int CornerCount = 4;

        private const KeyCode DefaultOverlayKey = KeyCode.P;
        private const KeyCode DefaultOverlayControl = KeyCode.LeftControl;
        private const KeyCode DefaultOverlayShift = KeyCode.LeftShift;
        private const KeyCode DefaultCompareKey = KeyCode.F11;

        private static ConfigEntry<bool> showOverlay;
        private static ConfigEntry<KeyboardShortcut> overlayKey;
        private static ConfigEntry<KeyboardShortcut> compareKey;
        private static ConfigEntry<float> measureSeconds;
        private static ConfigEntry<float> overlayScale;
        private static ConfigEntry<float> offsetX;
        private static ConfigEntry<float> offsetY;

        // Set by the settings callback and applied on the next update, where it is safe to clear
        // the measurements out.
        private static bool startFreshRequested;

        // Everything switched off at once, for comparing against the game's own behaviour. Held
        // apart from the settings, so every setting stays exactly as it was.
        internal static bool AllOff;

        private readonly FrameHistory history = new FrameHistory();
        private readonly StringBuilder text = new StringBuilder();
        private float nextRefresh;
        private GUIStyle style;
        private string shownText = "";
        private float hotbarLeft = ScreenMargin;
        private float hotbarBottom = ScreenMargin;
        private readonly Vector3[] corners = new Vector3[CornerCount];

        internal static void BindSettings(ConfigFile config)
        {
            showOverlay = config.Bind(Section, "ShowOverlay", false,
                "Show frame time and what each setting is doing in the top left of the screen. "
                + "Nothing is measured while it's hidden.");
            // Turning the overlay on asks for fresh measurements, so frames from before it was
            // hidden aren't mixed in. Turning it off drops any pending request.
            showOverlay.SettingChanged += delegate { startFreshRequested = showOverlay.Value; };

            overlayKey = config.Bind(Section, "OverlayKey",
                new KeyboardShortcut(DefaultOverlayKey, DefaultOverlayControl, DefaultOverlayShift),
                "Shows or hides the overlay.");

            compareKey = config.Bind(Section, "CompareKey",
                new KeyboardShortcut(DefaultCompareKey),
                "Puts everything back to the game's own behaviour, and back again, without changing "
                + "your settings. Use it with the overlay to compare.");

            measureSeconds = config.Bind(Section, "MeasureSeconds", DefaultMeasureSeconds,
                new ConfigDescription(
                    "How many seconds of frames the overlay averages.",
                    new AcceptableValueRange<float>(MinMeasureSeconds, MaxMeasureSeconds)));

            overlayScale = config.Bind(Section, "OverlayScale", DefaultOverlayScale,
                new ConfigDescription(
                    "Extra size for the overlay on top of the game's own UI scale.",
                    new AcceptableValueRange<float>(MinOverlayScale, MaxOverlayScale)));

            offsetX = config.Bind(Section, "OffsetX", 0f,
                new ConfigDescription(
                    "Moves the overlay right from its spot under the hotbar. Negative moves it left.",
                    new AcceptableValueRange<float>(-MaxOffset, MaxOffset)));

            offsetY = config.Bind(Section, "OffsetY", 0f,
                new ConfigDescription(
                    "Moves the overlay down from its spot under the hotbar. Negative moves it up.",
                    new AcceptableValueRange<float>(-MaxOffset, MaxOffset)));
        }

        private void Update()
        {
            // Keys are read before the visibility check, so both shortcuts work while the overlay
            // is hidden.
            HandleKeys();

            if (!showOverlay.Value)
            {
                return;
            }

            if (startFreshRequested)
            {
                startFreshRequested = false;
                history.Clear();
                shownText = "";
                // Zero makes the text rebuild on this same frame.
                nextRefresh = 0f;
            }

            // Every frame belongs to the average, even on the frames where the text below is not
            // repainted, so nothing between repaints is lost.
            history.Record(Time.unscaledDeltaTime);
            NvidiaReflex.Wait.CountFrame();
            AmdAntiLag.Wait.CountFrame();

            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }

            // Timed from now, so after a stall the text refreshes once and then every half second
            // again.
            nextRefresh = Time.unscaledTime + RefreshSeconds;
            NvidiaReflex.Wait.Roll();
            AmdAntiLag.Wait.Roll();
            RebuildText();
            // Re-measured only at each refresh, so the panel can trail a hotbar layout change by
            // up to half a second.
            FindHotbar();
        }

        /// <summary>
        /// Measures where the hotbar actually is, so the panel can sit just below it whatever
        /// slot size, UI scale and margin the player uses, and falls back to the top left
        /// corner if the bar can't be found or is hidden.
        /// </summary>
        private void FindHotbar()
        {
            // The top left corner of the screen, where the panel's own defaults put it.
            hotbarLeft = ScreenMargin;
            hotbarBottom = ScreenMargin;

            HotkeyBar hotbar = Hud.instance != null ? Hud.instance.GetComponentInChildren<HotkeyBar>() : null;
            if (hotbar == null || !hotbar.isActiveAndEnabled)
            {
                return;
            }

            Canvas canvas = hotbar.GetComponentInParent<Canvas>();
            // A screen-space overlay canvas needs a null camera for WorldToScreenPoint; other
            // modes use the canvas's camera.
            Camera canvasCamera = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                ? canvas.worldCamera
                : null;

            // MaxValue marks "nothing measured". It stays that way if no child has a Graphic.
            float leftmost = float.MaxValue;
            float lowest = float.MaxValue;
            foreach (RectTransform rect in hotbar.GetComponentsInChildren<RectTransform>())
            {
                // Alignment boxes take no space of their own, so only things a player can see.
                if (rect.GetComponent<Graphic>() == null)
                {
                    continue;
                }

                rect.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(canvasCamera, corner);
                    leftmost = Mathf.Min(leftmost, screen.x);
                    // The smallest y over all corners is the bar's bottom edge.
                    lowest = Mathf.Min(lowest, screen.y);
                }
            }

            if (leftmost == float.MaxValue)
            {
                return;
            }

            hotbarLeft = leftmost;

            // GUI space counts down from the top of the screen, the other way round to these.
            hotbarBottom = Screen.height - lowest + GapBelowHotbar;
        }

        private static void HandleKeys()
        {
            if (overlayKey.Value.IsDown())
            {
                // Setting Value raises SettingChanged, which asks for a fresh start when the
                // overlay turns on.
                showOverlay.Value = !showOverlay.Value;
            }

            if (compareKey.Value.IsDown())
            {
                // Each feature reads AllOff when it syncs; no config entry changes.
                AllOff = !AllOff;
                ShowMessage(AllOff ? "Responsive Input: game's own behaviour" : "Responsive Input: back ON");
            }
        }

        private static void ShowMessage(string message)
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message);
            }
        }

        private void RebuildText()
        {
            float measured = measureSeconds.Value;
            history.Summarize(measured);

            // Setting Length to 0 reuses the builder's buffer.
            text.Length = 0;
            text.Append("Responsive Input");
            if (AllOff)
            {
                text.Append("   [GAME'S OWN]");
            }

            text.Append('\n');
            text.AppendFormat("{0:0} fps   {1:0.0} ms avg   {2:0.0} ms worst 1%   ({3:0}s)\n",
                history.FramesPerSecond, history.AverageMilliseconds, history.WorstMilliseconds, measured);
            text.Append("Frames ahead: ").Append(FrameQueue.Status).Append('\n');
            text.Append("NVIDIA Reflex: ").Append(NvidiaReflex.Status).Append('\n');
            text.Append("AMD Anti-Lag 2: ").Append(AmdAntiLag.Status).Append('\n');
            text.Append("Driver FPS cap: ")
                .Append(DriverCap.Fps > 0 ? DriverCap.Fps.ToString() + " fps" : "off")
                .Append('\n');
            text.Append("Physics: ").Append(PhysicsRate.Status).Append('\n');
            text.Append("Camera: ").Append(CameraFollow.Status).Append('\n');
            text.Append("Input buffer: ").Append(InputBuffer.Status).Append('\n');

            // The configured shortcuts, so the hint stays right if either one is changed.
            text.Append(overlayKey.Value).Append(" hide   ")
                .Append(compareKey.Value).Append(" game's own / back on");
            shownText = text.ToString();
        }

        private void OnGUI()
        {
            if (!showOverlay.Value)
            {
                return;
            }

            // GUI.skin is only available inside OnGUI, so the style is made here on first draw.
            if (style == null)
            {
                style = CreateStyle();
            }

            // Scaled along with the game's own UI size.
            Matrix4x4 previous = GUI.matrix;
            float scale = GameUiScale.Current() * overlayScale.Value;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            Vector2 size = style.CalcSize(new GUIContent(shownText));

            // The hotbar's screen position comes in pixels, so it is divided down to GUI units
            // and the scale above carries it back up.
            float left = hotbarLeft / scale + offsetX.Value;
            float top = hotbarBottom / scale + offsetY.Value;

            GUI.Box(new Rect(left, top, size.x, size.y), shownText, style);

            // Restored so later IMGUI drawing isn't scaled.
            GUI.matrix = previous;
        }

        private static GUIStyle CreateStyle()
        {
            return new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.UpperLeft,
                fontSize = FontSize,
                richText = false,
                padding = new RectOffset(HorizontalPadding, HorizontalPadding, VerticalPadding, VerticalPadding),
                normal = { textColor = Color.white },
            };
        }
    }
}
