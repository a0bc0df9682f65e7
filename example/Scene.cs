using ResponsiveInput;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The game's part: the objects the plug-in looks for, then the plug-in loaded the way BepInEx
/// loads it. The tests load it through here too.
/// </summary>
public static class Scene
{
    public const float CameraSmoothness = 0.1f;

    // The hotbar: a row of square slots along the top left of the screen.
    public const int HotbarSlots = 8;
    public const float SlotSize = 70f;
    public const float SlotGap = 4f;
    public const float HotbarLeft = 20f;
    public const float HotbarTop = 20f;

    public static ResponsiveInputPlugin Load()
    {
        new GameObject("ZInput").AddComponent<ZInput>();
        new GameObject("GameCamera").AddComponent<GameCamera>().m_smoothness = CameraSmoothness;

        GameObject hud = new GameObject("Hud");
        hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        hud.AddComponent<Hud>();
        GameObject hotbar = new GameObject("HotkeyBar");
        hotbar.SetParent(hud);
        hotbar.AddComponent<RectTransform>();
        hotbar.AddComponent<HotkeyBar>();
        for (int slot = 0; slot < HotbarSlots; slot++)
        {
            GameObject element = new GameObject("Slot" + slot);
            element.SetParent(hotbar);
            // Screen space counts up from the bottom of the screen.
            element.AddComponent<RectTransform>().rect = new Rect(HotbarLeft + slot * (SlotSize + SlotGap),
                Screen.height - HotbarTop - SlotSize, SlotSize, SlotSize);
            element.AddComponent<Graphic>();
        }

        new GameObject("MessageHud").AddComponent<MessageHud>();
        new GameObject("Player").AddComponent<Player>();

        return new GameObject("BepInEx_Manager").AddComponent<ResponsiveInputPlugin>();
    }
}
