using System;
using System.Reflection;

namespace ReConfig.Platform.Blocking
{
    // Super Battle Golf has an input mode for the Steam overlay: while it is
    // on, the game holds back gameplay input. This layer turns that mode on
    // if it isn't already, keeps it on, and turns it off again on release.
    internal sealed class SuperBattleGolfLayer : IBlockLayer
    {
        // InputMode is a flags enum; SteamOverlay is expected at this bit.
        const int SteamOverlayMode = 1 << 11;

        readonly PropertyInfo _controls, _modeMask;
        readonly MethodInfo _enableMode, _disableMode;
        readonly PropertyInfo _steamOverlayActive, _cursorLocked;
        readonly MethodInfo _setCursorLock;
        readonly object _steamOverlay;
        bool _owns;

        SuperBattleGolfLayer(Assembly game)
        {
            var inputManager = game.GetType("InputManager");
            var inputMode = game.GetType("InputMode");
            var gameManager = game.GetType("GameManager");
            var cursorManager = game.GetType("CursorManager");
            // Returning early leaves every member null, so Complete is false.
            if (inputManager == null || inputMode == null || gameManager == null || cursorManager == null
                || !inputMode.IsEnum)
                return;
            // The name must exist, and its value must equal 2048.
            if (!Enum.IsDefined(inputMode, "SteamOverlay")
                || Convert.ToInt32(Enum.Parse(inputMode, "SteamOverlay")) != SteamOverlayMode)
                return;
            _steamOverlay = Enum.Parse(inputMode, "SteamOverlay");
            _controls = inputManager.GetProperty("Controls", BindingFlags.Public | BindingFlags.Static);
            _modeMask = inputManager.GetProperty("CurrentModeMask", BindingFlags.Public | BindingFlags.Static);
            _enableMode = inputManager.GetMethod("EnableMode", BindingFlags.Public | BindingFlags.Static, null, new[] { inputMode }, null);
            _disableMode = inputManager.GetMethod("DisableMode", BindingFlags.Public | BindingFlags.Static, null, new[] { inputMode }, null);
            _steamOverlayActive = gameManager.GetProperty("IsSteamOverlayActive", BindingFlags.Public | BindingFlags.Static);
            _cursorLocked = cursorManager.GetProperty("CursorLocked", BindingFlags.Public | BindingFlags.Static);
            _setCursorLock = cursorManager.GetMethod("SetCursorLock", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(bool) }, null);
        }

        /// <summary>
        /// The layer is offered only when every member resolved.
        /// </summary>
        bool Complete
        {
            get
            {
                return _steamOverlay != null && _controls != null && _modeMask != null && _enableMode != null
                    && _disableMode != null && _steamOverlayActive != null && _cursorLocked != null
                    && _setCursorLock != null;
            }
        }

        public static SuperBattleGolfLayer TryCreate()
        {
            // The game's types live in either GameAssembly or Assembly-CSharp.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = asm.GetName().Name;
                if (name != "GameAssembly" && name != "Assembly-CSharp") continue;
                SuperBattleGolfLayer layer;
                // Any exception from resolving members skips that assembly.
                try { layer = new SuperBattleGolfLayer(asm); }
                catch (Exception) { continue; }
                if (layer.Complete) return layer;
            }
            return null;
        }

        public string Name { get { return "Super Battle Golf's input modes"; } }

        public bool Engage()
        {
            // Without the input manager's controls there is nothing to hold
            // back.
            if (_controls.GetValue(null, null) == null) return false;
            // If the mode was already on, _owns stays false, so Release won't turn off a mode the
            // game set itself.
            if (!HasSteamOverlayMode())
            {
                // Turn the mode on ourselves and remember to turn it off.
                _enableMode.Invoke(null, new[] { _steamOverlay });
                _owns = true;
            }
            return true;
        }

        public void Maintain()
        {
            // With no controls, nothing changes, and ownership is kept for a later call.
            if (_controls.GetValue(null, null) == null) return;
            // While not owning, Engage runs again. Once the game drops its own mode, this layer
            // turns the mode on and takes ownership.
            if (!_owns)
            {
                Engage();
                return;
            }
            // Something turned the mode off while we own it; put it back.
            if (!HasSteamOverlayMode())
                _enableMode.Invoke(null, new[] { _steamOverlay });
        }

        public void Release()
        {
            // Returning here leaves _owns set, so a later Release can still turn the mode off.
            if (_controls.GetValue(null, null) == null) return;
            if (_owns)
            {
                // Ownership is dropped before DisableMode runs. If that call throws, no later
                // Release retries it.
                _owns = false;
                // Leave the mode on while the Steam overlay itself is open.
                if (!(bool)_steamOverlayActive.GetValue(null, null))
                    _disableMode.Invoke(null, new[] { _steamOverlay });
            }
            // Reapply the cursor lock state the game currently reports.
            _setCursorLock.Invoke(null, new[] { _cursorLocked.GetValue(null, null) });
        }

        bool HasSteamOverlayMode()
        {
            // A mask of 2049 (bits 0 and 11) & 2048 gives 2048, so the mode is on.
            return (Convert.ToInt32(_modeMask.GetValue(null, null)) & SteamOverlayMode) != 0;
        }
    }
}
