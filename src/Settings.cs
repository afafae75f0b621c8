/*
 * Binds ReConfig's own settings as entries in the BepInEx config file passed in, and exposes them
 * as the properties the overlay reads and writes. Most properties read and write their entry
 * directly. The five layout values (PanelWidth, EditorHeight, PanelX, PanelY and PanelHeight) are
 * held in nullable pending fields instead. Their getters return the pending value while there is
 * one, so the overlay sees a drag in progress at once. Flush copies each pending value into its
 * entry and clears the field; Plugin calls it while the overlay is open and no GUI item is active,
 * when the overlay closes, and at shutdown.
 */
using System;
using BepInEx.Configuration;
using ReConfig.Overlay;
using UnityEngine;

namespace ReConfig
{
    // ReConfig's own settings, kept in its BepInEx config file.
    internal sealed class Settings : IOverlaySettings
    {
        /// <summary>
        /// Each entry is bound once in the constructor and never replaced, so every property always
        /// acts on the same entry object.
        /// </summary>
        private readonly ConfigEntry<KeyboardShortcut> _overlayKey;
        private readonly ConfigEntry<bool> _showSplash;
        private readonly ConfigEntry<bool> _showDescriptions;
        private readonly ConfigEntry<bool> _showAdvanced;
        private readonly ConfigEntry<float> _fontScale;
        private readonly ConfigEntry<float> _alpha;
        private readonly ConfigEntry<float> _frameRounding;
        private readonly ConfigEntry<string> _accent;
        private readonly ConfigEntry<float> _panelWidth;
        private readonly ConfigEntry<float> _editorHeight;
        private readonly ConfigEntry<bool> _panelDocked;
        private readonly ConfigEntry<float> _panelX;
        private readonly ConfigEntry<float> _panelY;
        private readonly ConfigEntry<float> _panelHeight;
        private readonly ConfigEntry<OverlayColorSpace> _colorSpace;
        private readonly ConfigEntry<OverlayInputBlocking> _inputBlocking;

        // Dragging a splitter or a window changes these every frame of the drag; the values only
        // reach the file through Flush, once the drag has ended or the overlay closes - every
        // save writes the whole config file.
        private float? _panelWidthPending;
        private float? _editorHeightPending;
        private float? _panelXPending;
        private float? _panelYPending;
        private float? _panelHeightPending;

        /// <summary>
        /// Each Bind names a section and a key. The default given is used when the file has no
        /// value for that key, and the description text is what the config file shows with the
        /// entry.
        /// </summary>
        public Settings(ConfigFile config)
        {
            _overlayKey = config.Bind("General", "OverlayKey",
                new KeyboardShortcut(KeyCode.End),
                "Key that opens and closes the overlay. End by default: ReShade uses Home, so with "
                + "ReShade installed one key doesn't open both. Modifiers can be added, e.g. "
                + "\"F1 + LeftControl\".");
            _showSplash = config.Bind("General", "ShowSplash", true,
                "Show the start-up bar with the overlay key at the top-left when the game starts.");
            _showDescriptions = config.Bind("Overlay", "ShowDescriptions", false,
                "Show each setting's description under it. Off = hover a setting to see it.");
            _showAdvanced = config.Bind("Overlay", "ShowAdvanced", false,
                "Show settings that mods mark as advanced (ConfigurationManager's IsAdvanced).");
            // The range starts at 0 so the automatic value stays an allowed value.
            _fontScale = config.Bind("Overlay", "FontScale", 0f,
                new ConfigDescription("Text size as a multiple of 13 px. 0 = automatic, like ReShade: "
                    + "1 below 1440p, 1.5 from 1440p, 2 from 2160p. Ctrl + mouse wheel over the "
                    + "overlay changes it.", new AcceptableValueRange<float>(0f, 4f)));
            _alpha = config.Bind("Overlay", "Alpha", 1f,
                new ConfigDescription("Opacity of the whole overlay (ReShade's Global alpha).",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            _frameRounding = config.Bind("Overlay", "FrameRounding", 0f,
                new ConfigDescription("Corner rounding of frames, buttons and windows, in pixels "
                    + "(ReShade's Frame rounding).", new AcceptableValueRange<float>(0f, 12f)));
            // Kept as a plain string; this class neither parses nor checks the hex form, so
            // whatever string is set reaches the entry as given.
            _accent = config.Bind("Overlay", "AccentColor", "D51717FF",
                "Accent colour as RRGGBBAA hex (alpha is ignored). D51717FF = red (default); "
                + "F06464FF = soft red (ReShade's blue turned red); 6496F0FF = ReShade's blue.");
            _inputBlocking = config.Bind("General", "BlockGameInput", OverlayInputBlocking.Auto,
                "Keeps the game from reacting to keyboard and mouse while the overlay is open. Auto "
                + "uses the game's own input modes when ReConfig knows the game, otherwise whatever "
                + "the game uses (the Input System package, the legacy Input Manager, Rewired), and "
                + "frees the cursor. CursorOnly only frees the cursor (the game still sees keys and "
                + "clicks). Off touches neither.");
            _colorSpace = config.Bind("Overlay", "ColorSpace", OverlayColorSpace.Auto,
                "How the overlay's colours are written to the screen. Auto tests the screen when "
                + "the overlay first draws (and after a resolution change). Gamma draws the colours "
                + "unchanged; Linear converts them for a screen that converts back. If the overlay "
                + "looks much too dark (near-black background, deep red), choose Gamma; if it looks "
                + "washed out, choose Linear.");
            _panelWidth = config.Bind("Layout", "PanelWidth", 0.35f,
                new ConfigDescription("Width of the overlay panel as a fraction of the screen "
                    + "(ReShade docks it at 0.35). Drag the panel's right edge to change it.",
                    new AcceptableValueRange<float>(0.15f, 0.9f)));
            _panelDocked = config.Bind("Layout", "PanelDocked", true,
                "true: the panel is docked on the left at full height, like ReShade's. false: it is a "
                + "window you can move (drag its title bar or a tab) and resize (drag its right edge, "
                + "bottom edge or corner). Dragging the docked panel's title bar undocks it. Dropping "
                + "it on the left edge of the screen, double-clicking the empty part of the title bar "
                + "or the menu at its top-left docks it again.");
            // PanelX alone allows negative fractions, down to -1, so the undocked panel's left
            // edge can lie left of the screen; PanelY starts at 0.
            _panelX = config.Bind("Layout", "PanelX", 0.1f,
                new ConfigDescription("Left edge of the undocked panel, as a fraction of the screen width.",
                    new AcceptableValueRange<float>(-1f, 1f)));
            _panelY = config.Bind("Layout", "PanelY", 0.1f,
                new ConfigDescription("Top edge of the undocked panel, as a fraction of the screen height.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _panelHeight = config.Bind("Layout", "PanelHeight", 0.75f,
                new ConfigDescription("Height of the undocked panel, as a fraction of the screen height.",
                    new AcceptableValueRange<float>(0.15f, 1f)));
            // Unlike the other layout values this one is in pixels, not a fraction of the screen,
            // which is why Flush rounds it to a whole number.
            _editorHeight = config.Bind("Layout", "EditorHeight", 0f,
                new ConfigDescription("Height in pixels of the settings editor on the Home tab. 0 = "
                    + "automatic. Drag the bar above it to change it.",
                    new AcceptableValueRange<float>(0f, 4000f)));
        }

        public string OverlayKey
        {
            // Goes through KeyboardShortcut's text form, so callers handle the shortcut as a
            // string like the "F1 + LeftControl" example in the description.
            get { return _overlayKey.Value.Serialize(); }
            // A null value is turned into an empty string before it is parsed.
            set { _overlayKey.Value = KeyboardShortcut.Deserialize(value ?? ""); }
        }

        public bool ShowSplash
        {
            get { return _showSplash.Value; }
            set { _showSplash.Value = value; }
        }

        public bool ShowDescriptions
        {
            get { return _showDescriptions.Value; }
            set { _showDescriptions.Value = value; }
        }

        public bool ShowAdvanced
        {
            get { return _showAdvanced.Value; }
            set { _showAdvanced.Value = value; }
        }

        public float FontScale
        {
            get { return _fontScale.Value; }
            set { _fontScale.Value = value; }
        }

        public float Alpha
        {
            get { return _alpha.Value; }
            set { _alpha.Value = value; }
        }

        public float FrameRounding
        {
            get { return _frameRounding.Value; }
            // Math.Round with no mode rounds halves to the even neighbour, so 3.4 is stored as 3,
            // 2.5 as 2 and 3.5 as 4.
            set { _frameRounding.Value = (float)Math.Round(value); }
        }

        public string AccentColor
        {
            get { return _accent.Value; }
            set { _accent.Value = value; }
        }

        public float PanelWidth
        {
            // The pending value wins while one exists; once Flush has cleared it, the entry's
            // value is returned again.
            get { return _panelWidthPending ?? _panelWidth.Value; }
            // Only buffers the value; the entry, and so the file, is not touched until the next
            // Flush.
            set { _panelWidthPending = value; }
        }

        // 0 = automatic
        public float EditorHeight
        {
            get { return _editorHeightPending ?? _editorHeight.Value; }
            set { _editorHeightPending = value; }
        }

        public bool PanelDocked
        {
            get { return _panelDocked.Value; }
            set { _panelDocked.Value = value; }
        }

        public float PanelX
        {
            get { return _panelXPending ?? _panelX.Value; }
            set { _panelXPending = value; }
        }

        public float PanelY
        {
            get { return _panelYPending ?? _panelY.Value; }
            set { _panelYPending = value; }
        }

        public float PanelHeight
        {
            get { return _panelHeightPending ?? _panelHeight.Value; }
            set { _panelHeightPending = value; }
        }

        /// <summary>
        /// Plugin's OnGUI compares this with the renderer's requested mode on each repaint, so a
        /// change is picked up within a frame, and a switch to Auto makes the renderer test the
        /// screen again.
        /// </summary>
        public OverlayColorSpace ColorSpace
        {
            get { return _colorSpace.Value; }
            set { _colorSpace.Value = value; }
        }

        /// <summary>
        /// Plugin's Update compares this with the blocker's mode every frame and re-applies
        /// blocking if it is active, so a change works while the overlay is open.
        /// </summary>
        public OverlayInputBlocking InputBlocking
        {
            get { return _inputBlocking.Value; }
            set { _inputBlocking.Value = value; }
        }

        // Writes the pending layout values to their entries, rounded.
        public void Flush()
        {
            // Each value is written, and its pending field cleared, only if it was set since the
            // last Flush, so a Flush with nothing pending assigns no entry. The width keeps three
            // decimals: a pending 0.34567 is stored as 0.346.
            if (_panelWidthPending != null)
            { _panelWidth.Value = (float)Math.Round(_panelWidthPending.Value, 3); _panelWidthPending = null; }
            // Rounded to whole pixels: a pending 312.7 is stored as 313, and 0 stays 0, the
            // automatic value.
            if (_editorHeightPending != null)
            { _editorHeight.Value = (float)Math.Round(_editorHeightPending.Value); _editorHeightPending = null; }
            // Position and height keep four decimals, one more than the width: a pending PanelX of
            // 0.123456 is stored as 0.1235.
            if (_panelXPending != null)
            { _panelX.Value = (float)Math.Round(_panelXPending.Value, 4); _panelXPending = null; }
            if (_panelYPending != null)
            { _panelY.Value = (float)Math.Round(_panelYPending.Value, 4); _panelYPending = null; }
            // Clearing the field after the write makes the getter fall back to the entry, which
            // now holds the rounded value, so a reader may see a value that differs slightly from
            // what was last set.
            if (_panelHeightPending != null)
            { _panelHeight.Value = (float)Math.Round(_panelHeightPending.Value, 4); _panelHeightPending = null; }
        }
    }
}
