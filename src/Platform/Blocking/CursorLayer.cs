using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ReConfig.Platform.Blocking
{
    /// <summary>
    /// Frees the cursor (unlocked and visible) while the overlay is open. When the overlay
    /// closes, the cursor is given back as the game had it.
    /// <para>
    /// The game may write to the cursor every frame, so the cursor is freed again every frame
    /// (Maintain). When Harmony can patch the two Cursor setters, the game's own writes while
    /// blocking are recorded instead of applied, and they are restored on release.
    /// </para>
    /// </summary>
    internal sealed class CursorLayer : IBlockLayer
    {
        /// <summary>
        /// Static because the Harmony prefixes are static and need to read and write this state.
        /// </summary>
        private static bool s_blocking;
        /// <summary>
        /// Marks writes made by this class, so the prefixes let them through while blocking.
        /// </summary>
        private static bool s_self;
        private static CursorLockMode s_wantedLock;
        private static bool s_wantedVisible;

        private readonly Harmony _harmony;
        private readonly ManualLogSource _log;
        private bool _patchTried;
        private bool _patched;

        public CursorLayer(Harmony harmony, ManualLogSource log)
        {
            _harmony = harmony;
            _log = log;
        }

        public string Name => _patched
            ? "cursor (freed, game's changes kept for later)"
            : "cursor (freed every frame)";

        public bool Engage()
        {
            if (!_patchTried)
            {
                _patchTried = true;
                _patched = TryPatch();
            }
            // What Release restores, unless the game writes the cursor later and a prefix records
            // that write instead.
            s_wantedLock = Cursor.lockState;
            s_wantedVisible = Cursor.visible;
            s_blocking = true;
            Free();
            return true;
        }

        public void Maintain()
        {
            // The game may write to the cursor every frame, so it is freed again every frame
            // while the window is up.
            Free();
        }

        public void Release()
        {
            // Restores only once per Engage, and a second Release is ignored.
            if (!s_blocking)
                return;
            s_blocking = false;
            Set(s_wantedLock, s_wantedVisible);
        }

        private static void Free()
        {
            Set(CursorLockMode.None, true);
        }

        private static void Set(CursorLockMode lockState, bool visible)
        {
            s_self = true;
            try
            {
                // Writes only on a change, so a per-frame Free does nothing when the cursor is
                // already free.
                if (Cursor.lockState != lockState)
                    Cursor.lockState = lockState;
                if (Cursor.visible != visible)
                    Cursor.visible = visible;
            }
            finally
            {
                s_self = false;
            }
        }

        private bool TryPatch()
        {
            try
            {
                MethodInfo lockSetter = AccessTools.PropertySetter(typeof(Cursor), "lockState");
                MethodInfo visibleSetter = AccessTools.PropertySetter(typeof(Cursor), "visible");
                if (lockSetter == null || visibleSetter == null)
                    return false;
                _harmony.Patch(lockSetter, prefix: new HarmonyMethod(typeof(CursorLayer), nameof(LockStatePrefix)));
                _harmony.Patch(visibleSetter, prefix: new HarmonyMethod(typeof(CursorLayer), nameof(VisiblePrefix)));
                return true;
            }
            catch (Exception ex)
            {
                _log.LogWarning("Couldn't watch the game's cursor changes (" + ex.GetType().Name + ": "
                    + ex.Message + "); the cursor is freed every frame instead.");
                return false;
            }
        }

        private static bool LockStatePrefix(CursorLockMode value)
        {
            // Returning false makes Harmony skip the real setter. The value is only remembered for
            // Release.
            if (!s_blocking || s_self)
                return true;
            s_wantedLock = value;
            return false;
        }

        private static bool VisiblePrefix(bool value)
        {
            if (!s_blocking || s_self)
                return true;
            s_wantedVisible = value;
            return false;
        }
    }
}
