// Stand-in for Super Battle Golf's game code (assembly Assembly-CSharp), not its code: the members that
// the plug-in's SuperBattleGolfLayer reaches by reflection. Input modes are bits of a mask that the
// game's input manager turns on and off; the cursor manager locks and frees Unity's cursor.
using System;
using UnityEngine;

[Flags]
public enum InputMode
{
    None = 0,
    Gameplay = 1,
    SteamOverlay = 2048,
}

public sealed class InputControls
{
}

public static class InputManager
{
    public static InputControls Controls { get; } = new InputControls();
    public static InputMode CurrentModeMask { get; private set; } = InputMode.Gameplay;

    public static void EnableMode(InputMode mode)
    {
        CurrentModeMask |= mode;
    }

    public static void DisableMode(InputMode mode)
    {
        CurrentModeMask &= ~mode;
    }
}

public static class GameManager
{
    public static bool IsSteamOverlayActive { get; set; }
}

public static class CursorManager
{
    public static bool CursorLocked { get; private set; }

    public static void SetCursorLock(bool locked)
    {
        CursorLocked = locked;
        Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !locked;
    }
}
