using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ReConfig.Config;
using ReConfig.Overlay;
using ReConfig.Platform;
using ReConfig.Platform.Blocking;
using ReConfig.UI;
using ReConfig.UI.Fonts;
using UnityEngine;

namespace ReConfig
{
    /// <summary>
    /// The plugin hosts the overlay and is its IOverlayPlatform. Any exception caught in Awake,
    /// Start, Update or OnGUI sets _broken, and from then on the plugin does nothing for the rest
    /// of the session.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin, IOverlayPlatform
    {
        public const string Guid = "com.reconfig";
        public const string Name = "ReConfig";
        public const string Version = "0.1.0";

        // After closing, input stays blocked while a button is still held, but no longer than this
        private const float ReleaseTimeout = 0.5f;

        internal static ManualLogSource Log;

        private Settings _settings;
        private FontAtlas _atlas;
        private Gui _gui;
        private ConfigCatalog _catalog;
        private OverlayHost _host;
        private UnityRenderer _renderer;
        private ImguiInput _input;
        private InputBlocker _blocker;
        private LogBuffer _logBuffer;
        private LogCapture _logCapture;
        private List<FontSource> _fontSources;
        // the pixel size the overlay's fonts were built at - retargeted when the text scale or
        // the screen height changes
        private float _fontSize;
        private float _nextExternalCheck;
        private bool _broken;
        private bool _started;

        // the blocker is released at the earliest in the frame after closing, because OnGUI and
        // Update run in no fixed order inside a frame
        private bool _releasePending;
        private int _closedFrame;
        // when the overlay was closed, for ReleaseTimeout
        private float _closedTime;

        // ---- lifecycle ---------------------------------------------------------------------

        private void Awake()
        {
            Log = Logger;
            // Unity then skips the Layout pass for this OnGUI, so GUILayout calls here would not
            // work. The overlay places everything itself.
            useGUILayout = false;

            try
            {
                _settings = new Settings(Config);
                _logBuffer = new LogBuffer(2000);
                _logCapture = new LogCapture(_logBuffer);
                _logCapture.LoadExisting();
                // Removed again in OnDestroy, otherwise BepInEx would keep writing into a
                // destroyed plugin's buffer.
                BepInEx.Logging.Logger.Listeners.Add(_logCapture);
                // backups of config files go here
                SafeFile.BackupDirectory = Path.Combine(Path.Combine(Paths.CachePath, Name),
                    "backups");
                SafeFile.LogWarning = msg => Log.LogWarning(msg);
                ConfigSource.ValidateKeyboardShortcut = ImguiInput.ValidateShortcut;
                _fontSources = FontLoader.Load(Log);
                // Nothing can be drawn without a font. The throw lands in the catch below and
                // leaves the plugin broken.
                if (_fontSources.Count == 0)
                    throw new InvalidOperationException("no font could be loaded");
                _atlas = new FontAtlas();
                _gui = new Gui(_atlas);
                _input = new ImguiInput();
                // Only the starting mode. Update copies later changes of the setting across.
                _blocker = new InputBlocker(Guid, Log) {Mode = _settings.InputBlocking};
                // evaluated when the catalog rescans, not here
                _catalog = new ConfigCatalog(Paths.ConfigPath,
                    () => Discovery.LiveSources(Guid, Log));
                _host = new OverlayHost(_gui, _catalog, _settings, this, _logBuffer);
                _renderer = new UnityRenderer(Log) {Requested = _settings.ColorSpace};
                if (!_renderer.Init(out string renderError))
                    throw new InvalidOperationException("the overlay can't be drawn: " + renderError);
                Log.LogInfo("ReConfig " + Version + " loaded (drawing with " + _renderer.ShaderName
                    + "). Press " + _settings.OverlayKey + " to open the overlay.");
            }
            catch (Exception e)
            {
                _broken = true;
                Log.LogError("ReConfig couldn't start: " + e);
            }
        }

        // Start() runs after every plugin's Awake, so mods that register settings in theirs (the
        // usual way) are already there when the splash and the first rescan happen
        private void Start()
        {
            if (_broken) return;
            try
            {
                _catalog.Rescan();
                int unreadable = 0;
                foreach (var source in _catalog.Sources)
                {
                    if (source.Error != null)
                    {
                        unreadable++;
                        Log.LogWarning(source.FilePath + ": " + source.Error);
                    }
                    foreach (string warning in source.Warnings)
                        Log.LogWarning(source.FilePath + ": " + warning);
                }
                Log.LogInfo("Found " + _catalog.Sources.Count + " config files ("
                    + (_catalog.Sources.Count - unreadable) + " readable) and "
                    + _catalog.OtherFiles.Count + " other files in " + Paths.ConfigPath + ".");
                if (_settings.ShowSplash)
                    _host.ShowSplash(Time.realtimeSinceStartup, 12.0);
                // Set only after the first rescan has succeeded. Update and OnGUI check it, so
                // nothing runs on an unscanned catalog.
                _started = true;
            }
            catch (Exception e)
            {
                _broken = true;
                Log.LogError("ReConfig couldn't read the config files: " + e);
            }
        }

        private void Update()
        {
            if (_broken || !_started) return;
            try
            {
                // Comparing frame numbers keeps the release out of the frame that closed the
                // overlay, whichever of OnGUI and Update ran first.
                if (_releasePending && Time.frameCount > _closedFrame)
                {
                    // once nothing is held any more (a slider drag or a window move made just
                    // before closing), or after ReleaseTimeout at the latest
                    if (!_input.AnythingHeld
                        || Time.realtimeSinceStartup - _closedTime >= ReleaseTimeout)
                    {
                        _releasePending = false;
                        _blocker.Release();
                    }
                }
                // so picking another mode takes effect while the overlay is open
                var mode = _settings.InputBlocking;
                if (mode != _blocker.Mode)
                {
                    _blocker.Mode = mode;
                    // A blocker that is active switches over by releasing and blocking again, so
                    // the old mode's state is undone before the new one takes hold.
                    if (_blocker.Blocking)
                    {
                        _blocker.Release();
                        _blocker.Block();
                    }
                }
                if (_host.IsOpen)
                {
                    // At most once a second, and only while the overlay is open.
                    if (Time.realtimeSinceStartup >= _nextExternalCheck)
                    {
                        _nextExternalCheck = Time.realtimeSinceStartup + 1f;
                        foreach (var source in _catalog.Sources)
                            source.CheckForExternalChanges();
                    }
                    // ActiveId 0 means no widget is being dragged or edited. Flushing mid-drag
                    // would rewrite the whole config file every frame.
                    if (_gui.ActiveId == 0)
                        _settings.Flush();
                }
                // Runs every frame, whether the overlay is open or not.
                _blocker.Maintain();
            }
            catch (Exception e) { Fail("Update", e); }
        }

        // right before rendering, so the game's own cursor logic (which runs in Update and
        // usually enforces the locked state every frame) can't undo it
        private void LateUpdate()
        {
            if (_blocker != null && !_broken)
                _blocker.MaintainCursor();
        }

        private void OnApplicationFocus(bool focused)
        {
            // a key or button released while the game was in the background never arrives -
            // so forget what was held
            if (!focused) _input?.Reset();
        }

        private void Toggle()
        {
            if (_host.IsOpen)
            {
                _host.Close();
                _settings.Flush();
                _releasePending = true;     // the blocker is released later, by Update
                _closedFrame = Time.frameCount;
                _closedTime = Time.realtimeSinceStartup;
                return;
            }
            _host.Open();
            _releasePending = false;        // reopened before the release: keep blocking
            // Reopening before the delayed release leaves it blocking. Block is then not called a
            // second time.
            if (!_blocker.Blocking)
                _blocker.Block();
        }

        // ---- drawing and input -------------------------------------------------------------

        private void OnGUI()
        {
            if (_broken || !_started) return;
            Event e = Event.current;
            try
            {
                // the overlay is drawn above other mods' windows
                GUI.depth = -1000;

                // Everything other than Layout and Repaint is input. HandleEvent may use it up so
                // the game doesn't see it.
                if (e.type != EventType.Repaint && e.type != EventType.Layout)
                {
                    HandleEvent(e);
                    return;
                }
                _input.Handle(e);
                // Layout still feeds the input state but draws nothing.
                if (e.type != EventType.Repaint) return;

                float now = Time.realtimeSinceStartup;
                if (!_host.NeedsFrame(now))
                {
                    // The input frame is still ended, so per-frame input state doesn't carry into
                    // the next drawn frame.
                    _input.EndFrame();
                    return;
                }
                // flipping the mode in the settings window takes effect in a frame
                var cs = _settings.ColorSpace;
                if (cs != _renderer.Requested)
                {
                    _renderer.Requested = cs;
                    if (cs == OverlayColorSpace.Auto) _renderer.Retest();   // like a resolution change
                }
                // build the fonts at the overlay's current size
                float size = _host.TargetFontSize(Screen.height);
                // An exact comparison, so any change in size builds a new font. The first build
                // (_fontSize still 0) has no old glyphs to clear.
                if (size != _fontSize)
                {
                    if (_fontSize > 0) _atlas.Clear();
                    _gui.SetFont(new UI.Fonts.Font(_atlas, _fontSources, size));
                    _fontSize = size;
                }
                _input.Apply(_gui.IO, _host.IsOpen);
                _gui.NewFrame();
                _host.Frame(now);
                _renderer.Render(_gui.Render());
            }
            catch (Exception ex) { Fail("drawing", ex); }
        }

        // the overlay key (and Escape while open) toggles the overlay; while it's open, input
        // events are used up here
        private void HandleEvent(Event e)
        {
            // While a widget is active, for example a text field, the overlay key and Escape go to
            // that widget and don't toggle the overlay.
            bool gui = _gui.ActiveId != 0;
            if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None && !gui)
            {
                if (_input.IsShortcutPress(e, _settings.OverlayKey)
                    || (_host.IsOpen && e.keyCode == KeyCode.Escape && !_input.IsHeld(KeyCode.Escape)
                        && !_gui.IsAnyPopupOpen))
                {
                    _input.Handle(e);   // keep the state consistent with what was seen
                    Toggle();
                    e.Use();
                    return;
                }
            }
            _input.Handle(e);
            // while it's open, nobody else sees a key stroke, a click or scrolling
            if (_host.IsOpen && ImguiInput.IsInputEvent(e.type)) e.Use();
        }

        /// <summary>
        /// Closes the overlay and releases the blocker, so a failure doesn't leave game input
        /// blocked or the cursor freed.
        /// </summary>
        private void Fail(string where, Exception e)
        {
            Log.LogError("ReConfig stopped after an error while " + where + ": " + e);
            _broken = true;
            try
            {
                _host?.Close();
                _blocker?.Release();
            }
            catch { /* nothing more can be done about it at this point */ }
        }

        // ---- tear-down ---------------------------------------------------------------------

        private void OnApplicationQuit()
        {
            Shutdown();
        }

        /// <summary>
        /// Shutdown can run twice, after OnApplicationQuit and again here. The IsOpen check and the
        /// repeated release have to tolerate that.
        /// </summary>
        private void OnDestroy()
        {
            Shutdown();
            _renderer?.Dispose();
            _blocker?.Dispose();
            if (_logCapture != null) BepInEx.Logging.Logger.Listeners.Remove(_logCapture);
        }

        /// <summary>
        /// The overlay closes before the blocker is released. Config files are committed and the
        /// settings flushed last, so edits made up to closing are kept. A failure here is only
        /// logged as a warning.
        /// </summary>
        private void Shutdown()
        {
            try
            {
                if (_host != null && _host.IsOpen) _host.Close();
                _releasePending = false;
                _blocker?.Release();
                _catalog?.CommitAll();
                _settings?.Flush();
            }
            catch (Exception e) { Log?.LogWarning("While closing: " + e.Message); }
        }

        // ---- IOverlayPlatform --------------------------------------------------------------

        string IOverlayPlatform.ModVersion { get { return Version; } }

        void IOverlayPlatform.OpenPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                Application.OpenURL("file:///" + path.Replace('\\', '/'));
            }
        }

        string IOverlayPlatform.GameDescription
        {
            get { return Application.productName + " " + Application.version
                    + ", Unity " + Application.unityVersion; }
        }

        string IOverlayPlatform.BepInExVersion
        {
            get { return typeof(BepInEx.Bootstrap.Chainloader).Assembly.GetName().Version.ToString(); }
        }

        bool IOverlayPlatform.InputBlockingWorks
        {
            // Reports true when no blocker exists.
            get { return _blocker == null || _blocker.Works; }
        }

        string IOverlayPlatform.InputBlockingStatus
        {
            get { return _blocker == null ? "" : _blocker.Status; }
        }

        string IOverlayPlatform.ColorSpaceStatus
        {
            get { return _renderer == null ? "" : _renderer.ColorSpaceStatus; }
        }
    }
}
