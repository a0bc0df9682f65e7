// Stand-in for the game's own classes that the plug-in reaches, in the global namespace as the game
// has them: only the members it uses, plus the fields the example host sets up. Each runs its part
// of a frame as the game would.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput : MonoBehaviour
{
    private void Update()
    {
        InternalUpdate();
    }

    // Where the game reads the player's input, once every frame. Never inlined, so a patch on it
    // is always reached.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate()
    {
    }
}

public static class GuiScaler
{
    public static float m_largeGuiScale = 1f;
    public static int m_minWidth = 1920;
    public static int m_minHeight = 1080;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake()
    {
        instance = this;
    }
}

public class HotkeyBar : MonoBehaviour
{
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text)
    {
        Console.WriteLine("[MessageHud " + type + "] " + text);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_smoothness;

    private void Awake()
    {
        instance = this;
    }
}

public class Player : MonoBehaviour
{
    // How long the game keeps an attack pressed too early queued.
    private const float QueuedAttackSeconds = 0.5f;

    public static Player m_localPlayer;
    public float m_queuedAttackTimer;

    private void Awake()
    {
        m_localPlayer = this;
    }

    private void Update()
    {
        if (this == m_localPlayer)
        {
            PlayerAttackInput(Time.deltaTime);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput(float dt)
    {
        m_queuedAttackTimer = Input.GetKeyDown(KeyCode.Mouse0)
            ? QueuedAttackSeconds
            : Mathf.Max(0f, m_queuedAttackTimer - dt);
    }
}
