using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using ReConfig.Overlay;

namespace ReConfig.Platform.Blocking
{
    /// <summary>
    /// Stops the game from acting on keyboard, gamepad and mouse input while the overlay is
    /// open.
    /// <para>
    /// The game may use any input stack, so every stack that is present gets its own layer.
    /// The cursor layer is added in every mode except Off. The layers are chosen from the
    /// setting when the overlay opens and the setting has changed since the last choice.
    /// </para>
    /// </summary>
    internal sealed class InputBlocker : IDisposable
    {
        private readonly ManualLogSource _log;
        private readonly Harmony _harmony;

        private readonly List<IBlockLayer> _layers = new List<IBlockLayer>();
        /// <summary>The layers engaged this session.</summary>
        private readonly List<IBlockLayer> _engaged = new List<IBlockLayer>();
        /// <summary>
        /// A failed layer stays out of use until Choose clears the set after a mode change.
        /// </summary>
        private readonly HashSet<IBlockLayer> _failed = new HashSet<IBlockLayer>();
        /// <summary>
        /// Null until the first Block, so the first Block always chooses.
        /// </summary>
        private OverlayInputBlocking? _chosenFor;

        private CursorLayer _cursor;
        private LegacyInputLayer _legacy;

        public bool Blocking { get; private set; }

        public OverlayInputBlocking Mode { get; set; }

        /// <summary>False once any layer has failed. A failed layer is reported in the overlay
        /// and is not used again.</summary>
        public bool Works => _failed.Count == 0;

        public string Status
        {
            get
            {
                if (!_chosenFor.HasValue)
                    return "Chosen when the overlay first opens.";
                if (_layers.Count == 0)
                    return "Not blocking: the game sees every key and click while the overlay is open.";
                string[] working = _layers.Where(l => !_failed.Contains(l)).Select(l => l.Name).ToArray();
                string[] failed = _layers.Where(l => _failed.Contains(l)).Select(l => l.Name).ToArray();
                string line = working.Length > 0
                    ? "Using: " + string.Join("; ", working) + "."
                    : "Nothing usable.";
                if (Mode == OverlayInputBlocking.CursorOnly)
                    line += " The game still sees keys and clicks.";
                if (failed.Length > 0)
                    line += " Failed: " + string.Join("; ", failed) + " (see the log).";
                return line;
            }
        }

        public InputBlocker(string harmonyId, ManualLogSource log)
        {
            _log = log;
            _harmony = new Harmony(harmonyId);
        }

        /// <summary>Called when the overlay opens. The layers are chosen again first if the
        /// setting has changed.</summary>
        public void Block()
        {
            if (_chosenFor != Mode)
                Choose();
            Blocking = true;
            // Blocking is set first, so a layer whose Engage returns false is retried by Maintain
            // every frame.
            foreach (IBlockLayer layer in _layers)
            {
                if (_failed.Contains(layer))
                    continue;
                Run(layer, () =>
                {
                    if (layer.Engage())
                        _engaged.Add(layer);
                });
            }
        }

        /// <summary>Called every frame while the overlay is open. Engaged layers are kept up and
        /// the others are tried again. The cursor is kept up by MaintainCursor.</summary>
        public void Maintain()
        {
            if (!Blocking)
                return;
            foreach (IBlockLayer layer in _layers)
            {
                // The cursor is left to MaintainCursor. A layer that isn't engaged is given
                // another Engage here.
                if (_failed.Contains(layer) || layer == _cursor)
                    continue;
                if (_engaged.Contains(layer))
                    Run(layer, layer.Maintain);
                else
                    Run(layer, () =>
                    {
                        if (layer.Engage())
                            _engaged.Add(layer);
                    });
            }
        }

        /// <summary>Frees the cursor again while blocking, as long as the cursor layer is
        /// engaged and has not failed.</summary>
        public void MaintainCursor()
        {
            if (Blocking && _cursor != null && _engaged.Contains(_cursor) && !_failed.Contains(_cursor))
                Run(_cursor, _cursor.Maintain);
        }

        /// <summary>Called when the overlay closes.</summary>
        public void Release()
        {
            if (!Blocking)
                return;
            Blocking = false;
            // The cursor goes back first, then the other layers.
            if (_cursor != null && _engaged.Contains(_cursor))
                Run(_cursor, _cursor.Release);
            // A layer that failed after it engaged is still released.
            foreach (IBlockLayer layer in _engaged)
            {
                if (layer == _cursor)
                    continue;
                Run(layer, layer.Release);
            }
            _engaged.Clear();
        }

        public void Dispose()
        {
            Release();
            try
            {
                // Removes every patch made under this Harmony id, including the cursor prefixes.
                _harmony.UnpatchSelf();
            }
            catch (Exception)
            {
            }
        }

        private void Choose()
        {
            // Releases the old layers before they are dropped, so nothing stays engaged.
            Release();
            _layers.Clear();
            _failed.Clear();
            _chosenFor = Mode;
            if (Mode == OverlayInputBlocking.Off)
            {
                _log.LogInfo("Game input isn't blocked while the overlay is open (setting: Off).");
                return;
            }

            if (Mode == OverlayInputBlocking.Auto)
            {
                // When this layer is available, the generic stacks aren't added.
                SuperBattleGolfLayer superBattleGolf = TryCreate(SuperBattleGolfLayer.TryCreate);
                if (superBattleGolf != null)
                    _layers.Add(superBattleGolf);
                else
                {
                    InputSystemLayer inputSystem = TryCreate(InputSystemLayer.TryCreate);
                    if (inputSystem != null)
                        _layers.Add(inputSystem);
                    if (LegacyInputLayer.IsActive())
                        _layers.Add(_legacy ?? (_legacy = new LegacyInputLayer(_harmony, _log)));
                    RewiredLayer rewired = TryCreate(RewiredLayer.TryCreate);
                    if (rewired != null)
                        _layers.Add(rewired);
                }
            }
            // Added in every mode but Off, CursorOnly included.
            _layers.Add(_cursor ?? (_cursor = new CursorLayer(_harmony, _log)));
            _log.LogInfo("Blocking game input while the overlay is open with: "
                + string.Join("; ", _layers.Select(l => l.Name)) + ".");
        }

        private T TryCreate<T>(Func<T> create) where T : class
        {
            try
            {
                return create();
            }
            catch (Exception ex)
            {
                _log.LogWarning("Couldn't set up " + typeof(T).Name + ": " + ex.Message);
                return null;
            }
        }

        private void Run(IBlockLayer layer, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Unwraps a reflection call's exception so the log shows the real cause.
                if (ex is System.Reflection.TargetInvocationException
                    && ex.InnerException != null)
                    ex = ex.InnerException;
                // One failure removes the layer until the mode changes. A failed layer that was
                // engaged stays in _engaged, so Release still undoes it.
                _failed.Add(layer);
                _log.LogWarning("Stopped using " + layer.Name + " to block game input ("
                    + ex.GetType().Name + ": " + ex.Message
                    + "). The overlay still works; the game may react to some input while it's open.");
            }
        }
    }
}
