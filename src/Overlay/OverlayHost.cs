using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ReConfig.Config;
using ReConfig.UI;

namespace ReConfig.Overlay
{
    /// <summary>
    /// The ReShade-style configuration panel, with its start-up bar and its
    /// on-screen messages.
    /// </summary>
    public sealed class OverlayHost
    {
        public const string ProductName = "ReConfig";

        private readonly Gui _gui;
        private readonly ConfigCatalog _catalog;
        private readonly IOverlaySettings _settings;
        private readonly IOverlayPlatform _platform;
        private readonly LogBuffer _log;

        private int _tab;                  // 0 home, 1 mods, 2 settings, 3 log, 4 about
        private string _filter = "";
        private string _osd;
        private bool _osdError;
        private double _osdUntil;
        private bool _fontScaling;
        // The font scale picked on the slider, applied once nothing is active; -1 when there's none.
        private float _pendingFontScale = -1f;
        private bool _changedOnly;

        // Whether the tree should be expanded.
        private bool _allExpanded = true;

        // The source to scroll to once, because it was just picked.
        private ConfigSource _focused;
        private bool _focusPending;
        private string _modsFilter = "";
        private readonly HashSet<string> _modsOpen = new HashSet<string>();

        // When 'Expand all' or 'Collapse all' was just pressed: bit 1 forces the
        // open state of the tree nodes for this frame, bit 2 sets that state.
        private int _expandState;

        private string _logFilter = "";
        private bool _logWrap;
        private int _logVersion = -1;
        private List<LogLine> _logLines = new List<LogLine>();
        private bool _logScrollToBottom = true;

        private double _now;
        private double _splashUntil = -1;
        private uint _titleDragId;
        private bool _titleDragMoved;
        private Vec2 _titleDragStart;
        private Vec2 _titleDragOffset;
        private bool _dockPreview;

        // How much of a floating panel always stays on the screen.
        private const float KeepVisible = 80f;

        public bool IsOpen { get; private set; }

        /// <summary>
        /// The text shown when no overlay key is set, whether it is null or empty.
        /// </summary>
        public string KeyName
        {
            get
            {
                if (!string.IsNullOrEmpty(_settings.OverlayKey))
                {
                    return _settings.OverlayKey;
                }
                return "(no key set)";
            }
        }

        public OverlayHost(Gui gui, ConfigCatalog catalog, IOverlaySettings settings, IOverlayPlatform platform, LogBuffer log)
        {
            _gui = gui;
            _catalog = catalog;
            _settings = settings;
            _platform = platform;
            _log = log;
        }

        /// <summary>The configs to edit: every BepInEx .cfg except the overlay's own.</summary>
        private IEnumerable<ConfigSource> ModSources()
        {
            foreach (var source in _catalog.Sources)
            {
                if (!source.IsSelf)
                {
                    yield return source;
                }
            }
        }

        public void Open()
        {
            if (IsOpen)
            {
                return;
            }

            IsOpen = true;
            // Opening hides the start-up bar for good. Nothing but ShowSplash brings it back.
            _splashUntil = -1;

            // Pick up anything changed outside the game since the panel was last
            // open.
            foreach (var source in _catalog.Sources)
            {
                // Every file is checked, including the overlay's own, so edits made outside the
                // game while the panel was closed show up.
                source.CheckForExternalChanges();
            }
        }

        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            IsOpen = false;
            _gui.CloseAllPopups();
            // Popups are closed and the active item is cleared before committing, so a text box
            // still being edited gives up its value to CommitAll.
            _gui.ClearActiveId();
            // A value left half-edited is committed, so it isn't lost.
            _catalog.CommitAll();
        }

        public void ShowSplash(double now, double seconds)
        {
            _splashUntil = now + seconds;
        }

        public void ShowMessage(string text, bool error = false, double seconds = 4)
        {
            _osd = text;
            _osdError = error;
            // The time limit counts from the last frame's time.
            _osdUntil = _now + seconds;
        }

        /// <summary>
        /// The font size the overlay wants, with <paramref name="screenHeight"/> the
        /// game's resolution: 13 pixels times the scale, where an automatic scale is
        /// 1x below 1440p, 1.5x from 1440p and 2x from 2160p, and any scale is kept
        /// between 0.5x and 4x. A scale picked on the slider counts before it's saved.
        /// </summary>
        public float TargetFontSize(float screenHeight)
        {
            // A scale picked on the slider but not yet saved already sets the font size, so the
            // font follows the slider while the setting stays untouched.
            float scale = _pendingFontScale > 0 ? _pendingFontScale : _settings.FontScale;
            if (scale <= 0)
            {
                scale = screenHeight >= 2160f ? 2f : (screenHeight >= 1440f ? 1.5f : 1f);
            }
            scale = Math.Max(0.5f, Math.Min(4f, scale));
            // Math.Round rounds halves to even. Example: 1.5x gives 19.5, then 20 px. 0.5x gives
            // 6.5, then 6 px. 2x gives 26 px.
            return (float)Math.Round(13f * scale);
        }

        // The font scale that's in effect, with an automatic one (0 or less)
        // worked out from the screen height.
        private float CurrentScale(float screenHeight)
        {
            // Unlike TargetFontSize, this ignores a pending slider value and gives only the saved
            // or automatic scale.
            float scale = _settings.FontScale;
            if (scale <= 0)
            {
                scale = screenHeight >= 2160f ? 2f : (screenHeight >= 1440f ? 1.5f : 1f);
            }
            return scale;
        }

        // ------------------------------------------------------------------ frame

        /// <summary>Applies the accent colour, the alpha and the rounding from the settings.</summary>
        private void ApplyStyle()
        {
            Style style = _gui.Style;
            uint accent;
            if (!Col.TryParseHex(_settings.AccentColor, out accent))
            {
                accent = Style.DefaultAccent;
            }
            // The palette is rebuilt only when the parsed accent differs from the style's. Alpha
            // is forced to 255, so an accent with alpha still makes opaque colours.
            if (accent != style.Accent)
            {
                style.SetColors(Col.WithAlpha(accent, 255));
            }
            // Kept between 0.1 and 1, so a bad setting can't make the overlay fully invisible.
            style.Alpha = Math.Max(0.1f, Math.Min(1f, _settings.Alpha));
            style.SetRounding(Math.Max(0f, Math.Min(12f, _settings.FrameRounding)));
        }

        /// <summary>Whether a frame should be drawn when nothing else happened.</summary>
        public bool NeedsFrame(double now)
        {
            // While the font size is being changed with Ctrl and the wheel, frames keep coming so
            // the size readout shows until Ctrl is let go.
            return IsOpen || _splashUntil > now || (_osd != null && now < _osdUntil) || _fontScaling;
        }

        /// <summary>Draws the overlay for one frame. Called with the frame open.</summary>
        public void Frame(double now)
        {
            _now = now;
            ApplyStyle();
            Vec2 screen = _gui.IO.DisplaySize;

            float splashBottom = 0f;
            if (_splashUntil > now && !IsOpen)
            {
                splashBottom = DrawSplash(screen);
            }

            if (IsOpen)
            {
                // Escape closes popups only when no item is active, so Escape pressed inside a
                // text box goes to the box and not to the popup around it.
                if (_gui.IsAnyPopupOpen && _gui.ActiveId == 0 && _gui.IsKeyPressed(GuiKey.Escape, false))
                {
                    _gui.CloseAllPopups();
                }

                HandleFontScaling(screen);
                DrawPanel(screen, splashBottom);

                // Pending values are written only while no item is active. A slider being dragged
                // or a text box being typed in is saved once it lets go, not every frame.
                if (_gui.ActiveId == 0)
                {
                    _catalog.CommitAll();
                }

                // Collected after the panel is drawn, so a message raised by this frame's edit is
                // shown in the same frame.
                CollectMessages();
            }

            // Drawn whether or not the panel is open, so messages outlive closing it.
            DrawOsd(screen);
        }

        /// <summary>
        /// Ctrl + wheel over the overlay, to make it bigger or smaller. It changes
        /// the same font scale setting the Settings tab does, and shows the size
        /// in the middle of the screen while Ctrl is held.
        /// </summary>
        private void HandleFontScaling(Vec2 screen)
        {
            GuiIO io = _gui.IO;
            if (io.KeyCtrl && io.MouseWheel != 0 && _gui.IsAnyWindowHovered)
            {
                float scale = CurrentScale(screen.Y);
                // One wheel notch is a quarter step, clamped to 0.5x to 4x. Example: 1.5 and one
                // notch up gives 1.75. An automatic scale becomes an explicit one here.
                scale = Math.Max(0.5f, Math.Min(4f, scale + io.MouseWheel * 0.25f));
                _settings.FontScale = scale;
                // The wheel is consumed, so the panel underneath doesn't scroll as well.
                io.MouseWheel = 0;
                _fontScaling = true;
            }

            if (_fontScaling)
            {
                // The readout is drawn once more in the frame Ctrl is released, then stops.
                if (!io.KeyCtrl)
                {
                    _fontScaling = false;
                }

                // The readout shows the same 13 px times scale that TargetFontSize uses, e.g.
                // "(26)" at 2x.
                string text = "Scaling font size (" + Math.Round(13f * CurrentScale(screen.Y)).ToString("0") + ") with 'Ctrl' + mouse wheel";
                Vec2 size = _gui.CalcTextSize(text, false, 0);
                Vec2 padding = _gui.Style.WindowPadding * 2f;
                RectF bb = new RectF(
                    screen.X * 0.5f - size.X * 0.5f - padding.X, screen.Y * 0.5f - size.Y * 0.5f - padding.Y,
                    screen.X * 0.5f + size.X * 0.5f + padding.X, screen.Y * 0.5f + size.Y * 0.5f + padding.Y);
                DrawList dl = _gui.GetForegroundDrawList();
                dl.AddRectFilled(bb, _gui.GetColor(StyleCol.WindowBg), _gui.Style.WindowRounding);
                dl.AddText(_gui.Font, new Vec2(bb.X0 + padding.X, bb.Y0 + padding.Y), _gui.GetColor(StyleCol.Text), text);
            }
        }

        private void CollectMessages()
        {
            foreach (var source in _catalog.Sources)
            {
                if (source.LastMessage != null)
                {
                    // Errors stay for 8 seconds, other messages for 4. Each source's message is
                    // cleared once it has been shown. If several sources post in one frame, the
                    // last one shown is the one left on screen.
                    ShowMessage(source.LastMessage, source.LastMessageIsError, source.LastMessageIsError ? 8 : 4);
                    source.LastMessage = null;
                }
            }
        }

        /// <summary>
        /// The start-up bar at the top of the screen, with the overlay key and how
        /// many config files there are. Returns how far down the screen it reaches.
        /// </summary>
        private float DrawSplash(Vec2 screen)
        {
            Gui g = _gui;
            Style s = g.Style;
            float alpha = s.Alpha;
            // Drawn at full opacity whatever the global alpha is, then restored below.
            s.Alpha = 1f;
            g.PushColor(StyleCol.WindowBg, Col.Rgba(30, 30, 30, 178));
            // A window 1 px tall with AutoResize grows to fit its contents. The width spans the
            // screen less 20 px.
            g.BeginWindow("ReConfig##splash", new RectF(s.WindowPadding.X, s.WindowPadding.Y, screen.X - 20f + s.WindowPadding.X, s.WindowPadding.Y + 1f), WindowFlags.AutoResize | WindowFlags.NoInputs | WindowFlags.NoScrollbar, null);
            g.TextUnformatted("ReConfig " + _platform.ModVersion + " by dorraRia");

            int files = 0;
            int erroneous = 0;
            foreach (var source in _catalog.Sources)
            {
                // The overlay's own file is not counted among the files to edit.
                if (!source.IsSelf)
                {
                    files++;
                    if (source.Error != null)
                    {
                        erroneous++;
                    }
                }
            }
            g.TextUnformatted(files + (files == 1 ? " config file" : " config files") + " to edit in-game.");
            g.Spacing();
            g.ProgressBar(0f, -1f, null);
            g.SameLine(15f);
            g.TextUnformatted("Press '");
            g.SameLine(0f, 0f);
            g.TextColored(Col.Rgba(255, 255, 255, 255), KeyName);
            g.SameLine(0f, 0f);
            g.TextUnformatted("' to open the configuration overlay.");

            if (erroneous > 0 || !_platform.InputBlockingWorks)
            {
                g.Spacing();
                if (erroneous > 0)
                {
                    g.TextColored(Style.ColorRed, "There were errors reading some config files. Open the overlay for details.");
                }
                if (!_platform.InputBlockingWorks)
                {
                    g.TextColored(Style.ColorYellow, "Some of the game's input couldn't be blocked: the game may react to input while the overlay is open.");
                }
            }

            float height = g.GetWindowRect().Height;
            g.EndWindow();
            g.PopColor();
            s.Alpha = alpha;
            // The value becomes the panel's top, so a docked panel starts below the bar with a gap
            // of twice the horizontal padding.
            return height + s.WindowPadding.X * 2f;
        }

        /// <summary>The current message, at the top-right of the screen until it runs out.</summary>
        private void DrawOsd(Vec2 screen)
        {
            // A message is shown until _now passes _osdUntil. After that it stays stored but is
            // not drawn.
            if (_osd == null || _now > _osdUntil)
            {
                return;
            }

            Gui g = _gui;
            Style s = g.Style;
            // Wraps at 40 font sizes or 45% of the screen, whichever is less. Example: a 13 px
            // font on a 1920 px screen wraps at 520 px.
            float wrap = Math.Min(g.FontSize * 40f, screen.X * 0.45f);
            float width = g.CalcTextSize(_osd, false, wrap).X + s.WindowPadding.X * 2f;
            // Right-aligned, with one padding's gap from the screen edge.
            float x = screen.X - width - s.WindowPadding.X;
            g.PushColor(StyleCol.WindowBg, Col.Rgba(30, 30, 30, 216));
            g.BeginWindow("ReConfig##osd", new RectF(x, s.WindowPadding.Y, x + width, s.WindowPadding.Y + 1f), WindowFlags.AutoResize | WindowFlags.NoInputs | WindowFlags.NoScrollbar, null);
            g.PushTextWrapPos(wrap);
            if (_osdError)
            {
                g.TextColored(Style.ColorRed, _osd);
            }
            else
            {
                g.TextUnformatted(_osd);
            }
            g.PopTextWrapPos();
            g.EndWindow();
            g.PopColor();
        }

        // ------------------------------------------------------------------ panel

        /// <summary>
        /// The panel. Docked it's the full screen height on the left, below the
        /// splash; undocked it has its stored height and can be moved by its title
        /// bar. Its width, height and position are stored as fractions of the
        /// screen.
        /// </summary>
        private void DrawPanel(Vec2 screen, float top)
        {
            Gui g = _gui;
            Style s = g.Style;

            // The lower bound keeps the panel from coming out narrower than its
            // own title bar when the font is large and the width setting small.
            float lower = Math.Max(Math.Min(screen.X - 40f, 26f * g.FontSize), Math.Min(screen.X * Math.Max(0.15f, Math.Min(0.9f, _settings.PanelWidth)), screen.X - 40f));
            // Snapped to a whole pixel; the fractional width is what's stored, so
            // no drift builds up.
            float width = (float)Math.Round(lower);
            // The width ranges from 26 font sizes up to 40 px less than the screen, with the
            // setting clamped to 0.15 to 0.9 of the screen. Example: 1920 px, 13 px font, setting
            // 0.35 gives max(338, 672) = 672.
            RectF panel = PanelRect(screen, top, width);

            g.BeginWindow("ReConfig##panel", panel, WindowFlags.NoScrollbar, Vec2.Zero);

            DrawTitleBar(panel, screen, top);

            float contentTop = panel.Y0 + g.FrameHeight();
            g.SetCursorScreenPos(new Vec2(panel.X0, contentTop));
            // The child's ID includes the tab index, so every page keeps its own scroll position.
            g.BeginChild("##tab" + _tab, new Vec2(panel.Width, panel.Height - g.FrameHeight()), false, WindowFlags.None, s.WindowPadding);

            switch (_tab)
            {
                case 0: DrawHome(); break;
                case 1: DrawMods(); break;
                case 2: DrawSettingsTab(); break;
                case 3: DrawLog(); break;
                default: DrawAbout(); break;
            }

            g.EndChild();
            // Nothing to separate when the panel is flush with the screen edge.
            if (!_settings.PanelDocked)
            {
                g.GetWindowDrawList().AddRect(panel, g.GetColor(StyleCol.Border), 0f, 1f);
            }

            g.EndWindow();

            // The grabs are their own windows, drawn after the panel's window ends so they sit
            // over its edges.
            DrawPanelResizers(panel, screen, top);

            if (_dockPreview)
            {
                // The preview covers exactly the rectangle PanelRect gives when docked, at the
                // current width.
                RectF zone = new RectF(0f, top, width, screen.Y);
                DrawList fg = g.GetForegroundDrawList();
                fg.AddRectFilled(zone, Col.WithAlpha(g.GetColor(StyleCol.TabSelected), 70));
                fg.AddRect(zone, g.GetColor(StyleCol.TabSelected), 0f, 2f);
            }
        }

        /// <summary>Where the panel is, from its width, its height and its position.</summary>
        private RectF PanelRect(Vec2 screen, float top, float width)
        {
            if (_settings.PanelDocked)
            {
                return new RectF(0f, top, width, screen.Y);
            }
            // like the width, the height is snapped to a whole pixel before use
            // and the snapped value used to check the position, so the panel
            // can't end up a pixel outside the screen
            float height = (float)Math.Round(Math.Max(Math.Min(screen.Y - top, 10f * _gui.FrameHeight()), Math.Min(screen.Y - top, _settings.PanelHeight * screen.Y)));
            // Each position is clamped after snapping the height, so the panel stays reachable
            // however the stored fractions were set.
            float x = (float)Math.Round(ClampX(_settings.PanelX * screen.X, width, screen));
            float y = (float)Math.Round(ClampY(_settings.PanelY * screen.Y, height, screen, top));
            return new RectF(x, y, x + width, y + height);
        }

        /// <summary>Keeps the panel visible, with its title bar or part of it on the screen.</summary>
        private static float ClampX(float x, float width, Vec2 screen)
        {
            // Up to all but 80 px of the panel may leave the left side, and at least 80 px stays
            // left of the right edge. Example: a 672 px panel on a 1920 px screen gives x from
            // -592 to 1840.
            return Math.Max(-(width - KeepVisible), Math.Min(screen.X - KeepVisible, x));
        }

        private static float ClampY(float y, float height, Vec2 screen, float top)
        {
            // The panel is never above top, so it never covers the splash. PanelRect caps the
            // height at the room below top, so both bounds can always be met.
            return Math.Max(top, Math.Min(screen.Y - height, y));
        }

        /// <summary>
        /// Switches between docked (full height on the left) and undocked
        /// (movable), storing the result and saying what to do next.
        /// </summary>
        private void SetDocked(bool docked)
        {
            // Only a real change stores the setting and shows the hint, so repeated calls don't
            // repeat the message.
            if (_settings.PanelDocked == docked)
            {
                return;
            }
            _settings.PanelDocked = docked;
            ShowMessage(docked
                ? "Docked on the left. Drag the title bar to move it again."
                : "Undocked: drag the title bar to move it, its edges or corner to resize it.", false, 3);
        }

        /// <summary>
        /// The title bar: a menu button at the left that opens the window menu,
        /// then one tab per page, each as wide as its name. What's left of the bar
        /// moves the panel.
        /// </summary>
        private void DrawTitleBar(RectF panel, Vec2 screen, float top)
        {
            Gui g = _gui;
            Style s = g.Style;
            DrawList dl = g.GetWindowDrawList();
            float height = g.FrameHeight();
            RectF strip = new RectF(panel.X0, panel.Y0, panel.X1, panel.Y0 + height);
            dl.AddRectFilled(strip, g.GetColor(StyleCol.TitleBgActive));

            // the menu button: a bar over a downward arrow
            float arrow = s.FramePadding.X;
            RectF arrowBox = new RectF(strip.X0 + arrow, strip.Y0 + s.FramePadding.Y, strip.X0 + arrow + g.FontSize, strip.Y0 + s.FramePadding.Y + g.FontSize);
            uint menuId = g.GetId("#COLLAPSE");
            g.SetCursorScreenPos(arrowBox.Min);
            g.ItemSize(arrowBox.Size);
            g.ItemAdd(arrowBox, menuId);
            bool menuHovered, menuHeld;
            if (g.ButtonBehavior(arrowBox, menuId, out menuHovered, out menuHeld))
            {
                // Opened the same frame the button reports it.
                g.OpenPopup("##windowmenu");
            }
            // The highlight uses the two flags ButtonBehavior reports, with the pressed colour
            // only when both are set.
            if (menuHovered || menuHeld)
            {
                dl.AddRectFilled(arrowBox, g.GetColor(menuHeld && menuHovered ? StyleCol.ButtonActive : StyleCol.ButtonHovered));
            }
            float dot = g.FontSize;
            uint arrowCol = g.GetColor(StyleCol.Text);
            dl.AddRectFilled(new RectF(arrowBox.X0 + dot * 0.2f, arrowBox.Y0 + dot * 0.15f, arrowBox.X0 + dot * 0.8f, arrowBox.Y0 + dot * 0.3f), arrowCol);
            Vec2 arrowTip = new Vec2(arrowBox.X0 + dot * 0.5f, arrowBox.Y0 + dot * 0.85f);
            dl.AddTriangleFilled(new Vec2(arrowTip.X - dot * 0.3f, arrowTip.Y - dot * 0.4f), new Vec2(arrowTip.X + dot * 0.3f, arrowTip.Y - dot * 0.4f), arrowTip, arrowCol);

            float start = arrowBox.X1 + s.ItemInnerSpacing.X;
            float x = start;
            for (int i = 0; i < TabNames.Length; i++)
            {
                string name = TabNames[i];

                // Rounded so every tab starts and ends on a whole pixel.
                float width = (float)Math.Round(g.CalcTextSize(name, false, 0).X + s.FramePadding.X * 2f);
                RectF box = new RectF(x, strip.Y0, x + width, strip.Y1);
                // Tabs that would start past the right end of the bar are not drawn at all. The
                // window menu below lists every tab, so they stay reachable on a narrow panel.
                if (box.X0 >= strip.X1 - s.FramePadding.X)
                {
                    // no room for another tab
                    break;
                }

                uint id = g.GetId("###tab" + i);
                g.SetCursorScreenPos(box.Min);
                g.ItemSize(box.Size);
                g.ItemAdd(box, id);

                bool hovered, held;
                // PressedOnClick selects the tab on mouse-down. Making the tab the active item
                // keeps it held, so UpdateTitleDrag sees ActiveId equal to _titleDragId and a tab
                // can drag the panel like the empty bar can.
                if (g.ButtonBehavior(box, id, out hovered, out held, Gui.ButtonFlags.PressedOnClick))
                {
                    SelectTab(i);
                    // a click on a tab also starts a drag of the panel from it
                    g.SetActiveId(id);
                    StartTitleDrag(id, panel);
                }

                bool selected = _tab == i;
                uint col = g.GetColor((held || hovered) ? StyleCol.TabActive : (selected ? StyleCol.TabSelected : StyleCol.Tab));

                TabBackground(dl, box, col);
                if (selected && s.TabBarOverlineSize > 0f)
                {
                    // the overline follows the tab's rounded top
                    float rounding = s.TabRounding;
                    float by = box.Y0 + 1f;
                    if (rounding > 0f)
                    {
                        dl.PathArcToFast(new Vec2(box.X0 + rounding, by + rounding), rounding, 7, 9);
                        dl.PathArcToFast(new Vec2(box.X1 - rounding, by + rounding), rounding, 9, 11);
                        dl.PathStroke(g.GetColor(StyleCol.TabSelectedOverline), false, s.TabBarOverlineSize);
                    }
                    else
                    {
                        dl.PrimRect(box.X0, by - 1f, box.X1, by - 1f + s.TabBarOverlineSize, g.GetColor(StyleCol.TabSelectedOverline));
                    }
                }

                dl.PushClipRect(box, true);
                dl.AddText(g.Font, new Vec2(box.X0 + s.FramePadding.X, box.Y0 + s.FramePadding.Y), g.GetColor(StyleCol.Text), name);
                dl.PopClipRect();

                x = box.X1 + s.ItemInnerSpacing.X;
            }

            // what's left of the strip is a handle for moving a floating panel
            DrawTitleDragHandle(new RectF(Math.Min(x, strip.X1), strip.Y0, strip.X1, strip.Y1), panel);
            // Runs after both the tabs and the handle, so a drag started from either is followed
            // in the same frame.
            UpdateTitleDrag(panel, screen, top);

            // a line under the tabs, the way a window's title bar meets its body
            if (s.TabBarBorderSize > 0f)
            {
                dl.PrimRect(start - (float)Math.Floor(s.WindowPadding.X * 0.5f), strip.Y1 - s.TabBarBorderSize,
                    strip.X1 - s.FramePadding.X + (float)Math.Floor(s.WindowPadding.X * 0.5f), strip.Y1, g.GetColor(StyleCol.TabSelected));
            }

            // The menu is anchored under the menu button. It lists every page, including those cut
            // off the bar, then the dock or undock entry.
            if (g.BeginPopup("##windowmenu", new Vec2(arrowBox.X0, strip.Y1)))
            {
                for (int i = 0; i < TabNames.Length; i++)
                {
                    if (g.Selectable(TabNames[i] + "##menu" + i, _tab == i))
                    {
                        SelectTab(i);
                    }
                }
                g.Separator();
                if (_settings.PanelDocked)
                {
                    if (g.Selectable("Undock (move and resize freely)##dock"))
                    {
                        SetDocked(false);
                    }
                }
                else if (g.Selectable("Dock on the left##dock"))
                {
                    SetDocked(true);
                }
                g.EndPopup();
            }
        }

        /// <summary>
        /// The rest of the title bar, which starts moving the panel when it's
        /// pressed, and docks or undocks it on a double click.
        /// </summary>
        private void DrawTitleDragHandle(RectF bb, RectF panel)
        {
            Gui g = _gui;
            // No item is registered when the tabs leave no room for a handle.
            if (bb.Width <= 0f)
            {
                return;
            }
            uint id = g.GetId("##titledrag");
            g.SetCursorScreenPos(bb.Min);
            g.ItemSize(bb.Size);
            g.ItemAdd(bb, id);
            bool hovered, held;
            if (g.ButtonBehavior(bb, id, out hovered, out held, Gui.ButtonFlags.PressedOnClick))
            {
                StartTitleDrag(id, panel);
            }
            // The drag is cleared before toggling, so the second click of a double click can't
            // leave a drag running against the new layout.
            if (hovered && g.MouseDoubleClicked[0])
            {
                EndTitleDrag();
                SetDocked(!_settings.PanelDocked);
            }
        }

        private void StartTitleDrag(uint id, RectF panel)
        {
            Vec2 mouse = _gui.IO.MousePos;
            _titleDragId = id;
            _titleDragMoved = false;
            _titleDragStart = mouse;
            // The grab point's offset from the panel's corner is kept while dragging. Example: a
            // panel at (100, 50) grabbed at (300, 60) keeps the cursor 200 px right of and 10 px
            // below the panel's corner.
            _titleDragOffset = mouse - panel.Min;
        }

        private void EndTitleDrag()
        {
            _titleDragId = 0;
            _titleDragMoved = false;
            _dockPreview = false;
        }

        /// <summary>
        /// Moves the panel with the title bar while it's held, once the mouse has
        /// gone a few pixels; a docked panel is undocked then. Letting go with the
        /// mouse at the screen's left edge docks it again.
        /// </summary>
        private void UpdateTitleDrag(RectF panel, Vec2 screen, float top)
        {
            Gui g = _gui;
            if (_titleDragId == 0)
            {
                return;
            }
            // The drag ends when the item loses focus or the button is released. A drop with the
            // preview showing docks the panel.
            if (g.ActiveId != _titleDragId || !g.IO.MouseDown[0])
            {
                // let go: dock it again when that's what it would have done
                // anyway, then stop following it
                if (_dockPreview)
                {
                    SetDocked(true);
                }
                EndTitleDrag();
                return;
            }

            Vec2 mouse = g.IO.MousePos;
            if (!_titleDragMoved)
            {
                // Only a real move counts: a double click shouldn't find the panel
                // already floating, and a click shouldn't move it by accident.
                if (Math.Abs(mouse.X - _titleDragStart.X) > 6f || Math.Abs(mouse.Y - _titleDragStart.Y) > 6f)
                {
                    // Six pixels on either axis counts as a real move. Below that, a click or a
                    // double click leaves the panel where it is.
                    _titleDragMoved = true;
                    if (_settings.PanelDocked)
                    {
                        // A docked panel is undocked on the first real move. Its width is kept and
                        // it floats from this frame on.
                        SetDocked(false);
                    }
                }
            }
            if (!_titleDragMoved)
            {
                return;
            }

            float x = ClampX(mouse.X - _titleDragOffset.X, panel.Width, screen);
            float y = ClampY(mouse.Y - _titleDragOffset.Y, panel.Height, screen, top);
            // Stored as fractions of the screen, so the panel keeps its place across resolution
            // changes. Math.Max(1, ...) guards against a zero-size screen.
            _settings.PanelX = x / Math.Max(1f, screen.X);
            _settings.PanelY = y / Math.Max(1f, screen.Y);
            // The preview shows while the cursor is within 8 px of the left edge. Releasing the
            // mouse then docks the panel.
            _dockPreview = mouse.X <= 8f;
        }

        /// <summary>
        /// Switches tabs, clearing the active item first, so that a text box the
        /// user is in the middle of editing doesn't stay focused on a tab that's
        /// no longer shown.
        /// </summary>
        private void SelectTab(int i)
        {
            if (_tab == i)
            {
                return;
            }
            _gui.ClearActiveId();
            _tab = i;
        }

        private void TabBackground(DrawList dl, RectF bb, uint col)
        {
            // a tab with rounded top corners, the rounding kept below half its
            // width so the two corners can't overlap
            Style s = _gui.Style;
            // The rounding is held below half the tab's width and never goes below zero. Example:
            // a 10 px tab with rounding 12 gets 4.
            float rounding = Math.Max(0f, Math.Min(s.TabRounding, bb.Width * 0.5f - 1f));
            float top = bb.Y0 + 1f;
            // The fill stops above the bar's bottom border line, so the line drawn under the tabs
            // stays visible.
            float bottom = bb.Y1 - s.TabBarBorderSize;
            dl.PathLineTo(new Vec2(bb.X0, bottom));
            dl.PathArcToFast(new Vec2(bb.X0 + rounding, top + rounding), rounding, 6, 9);
            dl.PathArcToFast(new Vec2(bb.X1 - rounding, top + rounding), rounding, 9, 12);
            dl.PathLineTo(new Vec2(bb.X1, bottom));
            dl.PathFillConvex(col);
        }

        /// <summary>
        /// Invisible grabs at the panel's edges: the right edge resizes the width,
        /// and when undocked the bottom edge resizes the height and the
        /// bottom-right corner both. A grabbed or hovered edge is highlighted.
        /// </summary>
        private void DrawPanelResizers(RectF panel, Vec2 screen, float top)
        {
            Gui g = _gui;
            bool docked = _settings.PanelDocked;
            Vec2 mouse = g.IO.MousePos;

            bool hovered, held;
            // Each grab is 6 px wide, centred on the edge. Grab returns true only while it is
            // held.
            if (Grab("rightedge", new RectF(panel.X1 - 3f, panel.Y0, panel.X1 + 3f, panel.Y1), out hovered, out held))
            {
                // measured from the panel's left edge, which is the screen's when
                // it's docked
                _settings.PanelWidth = Math.Max(0.15f, Math.Min(0.9f, (mouse.X - (docked ? 0f : panel.X0)) / Math.Max(1f, screen.X)));
            }
            // An edge is only highlighted while hovered or held, so an idle panel shows no grab
            // lines.
            if (hovered || held)
            {
                g.GetWindowDrawList().PrimRect(panel.X1 - 1f, panel.Y0, panel.X1 + 1f, panel.Y1, g.GetColor(held ? StyleCol.ResizeGripActive : StyleCol.ResizeGripHovered));
            }
            // Grab leaves its window open so the highlight can be drawn into it. This EndWindow
            // closes it.
            g.EndWindow();

            // A docked panel only resizes its width. The bottom edge and the corner are for a
            // floating panel.
            if (docked)
            {
                return;
            }

            if (Grab("bottomedge", new RectF(panel.X0, panel.Y1 - 3f, panel.X1, panel.Y1 + 3f), out hovered, out held))
            {
                SetHeight(mouse.Y - panel.Y0, screen, top);
            }
            if (hovered || held)
            {
                g.GetWindowDrawList().PrimRect(panel.X0, panel.Y1 - 1f, panel.X1, panel.Y1 + 1f, g.GetColor(held ? StyleCol.ResizeGripActive : StyleCol.ResizeGripHovered));
            }
            g.EndWindow();

            // Sized from the font and the window's rounding rather than with fixed
            // pixels, so the triangle stays clear of the rounded corner however
            // large or small the font and the rounding are.
            float grip = (float)Math.Floor(Math.Max(g.FontSize * 1.1f, g.Style.WindowRounding + 1f + g.FontSize * 0.2f));
            // Example: a 13 px font with rounding 0 gives a 14 px grip. With rounding 12 it gives
            // floor(15.6) = 15 px.
            RectF corner = new RectF(panel.X1 - grip, panel.Y1 - grip, panel.X1, panel.Y1);
            if (Grab("corner", corner, out hovered, out held))
            {
                // The corner's width is measured from the panel's left edge. Example: X0 200,
                // mouse at 872 on a 1920 px screen gives 0.35.
                _settings.PanelWidth = Math.Max(0.15f, Math.Min(0.9f, (mouse.X - panel.X0) / Math.Max(1f, screen.X)));
                SetHeight(mouse.Y - panel.Y0, screen, top);
            }
            uint color = g.GetColor(held ? StyleCol.ButtonActive : (hovered ? StyleCol.ButtonHovered : StyleCol.Button));
            g.GetWindowDrawList().AddTriangleFilled(new Vec2(corner.X1, corner.Y0), new Vec2(corner.X1, corner.Y1), new Vec2(corner.X0, corner.Y1), color);
            g.EndWindow();
        }

        /// <summary>
        /// Sets the panel's height from a height in pixels, as a fraction of the
        /// screen, keeping it at least ten lines tall and within the screen below
        /// <paramref name="top"/>.
        /// </summary>
        private void SetHeight(float pixels, Vec2 screen, float top)
        {
            float available = screen.Y - top;
            // The height is at least ten frame heights but never more than the room below top.
            // Example: 500 px on a 1080 px screen stores 0.463.
            float height = Math.Max(Math.Min(available, 10f * _gui.FrameHeight()), Math.Min(available, pixels));
            // The fraction is also clamped to 0.15 to 1.
            _settings.PanelHeight = Math.Max(0.15f, Math.Min(1f, height / Math.Max(1f, screen.Y)));
        }

        /// <summary>A transparent window covering an edge, which reports hover and drag. The caller ends the window.</summary>
        private bool Grab(string name, RectF bb, out bool hovered, out bool held)
        {
            Gui g = _gui;
            g.BeginWindow("ReConfig##" + name, bb, WindowFlags.NoBackground | WindowFlags.NoScrollbar, Vec2.Zero);
            uint id = g.GetId("##grab");
            g.ItemSize(bb.Size);
            g.ItemAdd(bb, id);
            // The IDs are scoped by each grab's own window, so one "##grab" name serves every
            // edge.
            g.ButtonBehavior(bb, id, out hovered, out held);
            return held;
        }

        // -------------------------------------------------------------- tabs

        /// <summary>Home: the filter, the mod list, the settings below it and the bottom row.</summary>
        private void DrawHome()
        {
            Gui g = _gui;
            Style s = g.Style;
            // Used both for the two buttons beside the filter and for the space the Reload button
            // leaves. Example: 12.5 × 13 = 162.5 px.
            float button = 12.5f * g.FontSize;

            int total = 0;
            foreach (var source in ModSources())
            {
                total += source.SettingCount;
            }

            // Spans the panel's content width, less the two buttons beside it.
            SearchBox("##filter", ref _filter, "Search " + total + " settings", -(2f * (s.ItemSpacing.X + 2f + button)));
            // The filter's negative width leaves room for both buttons. Example: with 162.5 px
            // buttons and 8 px spacing, it ends 345 px short of the edge.
            g.SameLine();

            g.ToggleButton((_changedOnly ? "Changed only" : "All settings") + "###changedonly", ref _changedOnly, button);
            g.SetItemTooltip("Show only the settings that differ from their defaults.");
            g.SameLine();
            // The ### keeps the button's ID fixed while its label switches between 'Expand all'
            // and 'Collapse all'.
            if (g.Button((_allExpanded ? "Collapse all" : "Expand all") + "###expand", new Vec2(button, 0)))
            {
                _allExpanded = !_allExpanded;
                // Bit 1 forces every tree node open or shut for one frame, and bit 2 says which.
                // The state is cleared after DrawEditor, so the user can open and close nodes
                // freely from the next frame on.
                _expandState = 1 | (_allExpanded ? 2 : 0);
            }
            g.Spacing();

            int erroneous = 0;
            foreach (var source in ModSources())
            {
                if (source.Error != null)
                {
                    erroneous++;
                }
            }
            if (erroneous > 0 || _catalog.ScanError != null)
            {
                g.PushTextWrapPos(0);
                if (_catalog.ScanError != null)
                {
                    g.TextColored(Style.ColorRed, _catalog.ScanError);
                }
                if (erroneous > 0)
                {
                    g.TextColored(Style.ColorRed, "There were errors reading some config files.");
                    g.TextColored(Style.ColorRed, "Hover the cursor over any red entries below to see the related error messages and/or check the log for more details if there are none.");
                }
                g.PopTextWrapPos();
                g.Spacing();
            }
            if (!_platform.InputBlockingWorks)
            {
                g.TextWrappedColored(Style.ColorYellow, "Some of the game's input couldn't be blocked, so the game may also react to keys and clicks while the overlay is open (see Settings > Block game input, and the log).");
                g.Spacing();
            }

            // The settings list's height, which the splitter between it and the
            // mod list changes. A stored value of 0 means not set yet.
            float fileHeight = _settings.EditorHeight > 0 ? Math.Max(20f, _settings.EditorHeight) : (float)Math.Floor(Math.Max(100f, g.GetContentRegionAvail().Y * 0.62f));

            // The mod list on top and the settings below it, with a bar between
            // the two to share the space.
            float below = g.FrameHeightWithSpacing() + s.ItemSpacing.Y + 17f + fileHeight;
            // The settings list is capped so the mod list above keeps at least 20 px.
            below = Math.Min(below, g.GetContentRegionAvail().Y - 20f);
            g.BeginChild("##mods", new Vec2(0, -below), true);
            DrawModList();
            g.EndChild();

            // Dragging the bar moves the space from one list to the other.
            float dragged = g.HorizontalSplitter("##splitter", 5f);
            if (dragged != 0)
            {
                // Dragging the bar down shrinks the settings list. Example: 300 px dragged 25 px
                // down stores 275.
                _settings.EditorHeight = Math.Max(20f, fileHeight - dragged);
            }

            g.BeginChild("##settings", new Vec2(0, -(g.FrameHeightWithSpacing() + s.ItemSpacing.Y)), true);
            DrawEditor();
            g.EndChild();

            // This reset must come after DrawEditor. Otherwise the forced open state from 'Expand
            // all' or 'Collapse all' would stay on and pin every node every frame.
            _expandState = 0;

            g.Spacing();

            if (g.Button(Icons.Refresh + " Reload", new Vec2(-(2f + button), 0)))
            {
                // The folder is rescanned first so new files are found, then every file is read
                // again. The count in the message includes the overlay's own file.
                _catalog.Rescan();
                foreach (var source in _catalog.Sources)
                {
                    source.Reload();
                }
                ShowMessage("Reloaded " + _catalog.Sources.Count + " config files from disk.");
            }
            g.SetItemTooltip("Look for config files again and read every one from disk (picks up changes made in r2modman or a text editor).");
            g.SameLine();
            bool descriptions = _settings.ShowDescriptions;
            if (g.Checkbox("Descriptions", ref descriptions))
            {
                _settings.ShowDescriptions = descriptions;
            }
            g.SetItemTooltip("Show each setting's description under it, as r2modman does. Without it, hover a setting to see its description.");
        }

        private bool SourceVisible(ConfigSource s)
        {
            // With no filter and 'Changed only' off, every source shows, including those with
            // errors.
            if (string.IsNullOrEmpty(_filter) && !_changedOnly)
            {
                return true;
            }
            if (s.Error != null)
            {
                // A file that couldn't be read has no settings to search, so only its display name
                // is matched. With 'Changed only' on and an empty filter, it still shows.
                return string.IsNullOrEmpty(_filter) || Setting.Contains(s.DisplayName, _filter);
            }

            foreach (var setting in s.AllSettings())
            {
                if (SettingVisible(s, setting))
                {
                    return true;
                }
            }
            return false;
        }

        private bool SettingVisible(ConfigSource src, Setting s)
        {
            // Hidden settings never show, whatever the filter.
            if (s.Hidden)
            {
                return false;
            }
            // ConfigurationManager's IsAdvanced
            if (s.Advanced && !_settings.ShowAdvanced)
            {
                return false;
            }
            if (_changedOnly && s.IsDefault)
            {
                return false;
            }
            if (string.IsNullOrEmpty(_filter))
            {
                return true;
            }
            // A match on the mod's name or file name shows all of its visible settings, not only
            // those whose own text matches.
            return Setting.Contains(src.DisplayName, _filter)
                || Setting.Contains(src.FileName, _filter)
                || s.Matches(_filter);
        }

        /// <summary>
        /// The mod list on Home: one row per mod with its version at the right,
        /// then the files that aren't BepInEx .cfg files. Clicking a row scrolls
        /// the settings below to that mod; right-clicking it opens a menu.
        /// </summary>
        private void DrawModList()
        {
            Gui g = _gui;

            int index = 0;
            bool anyShown = false;

            foreach (ConfigSource s in ModSources())
            {
                // The index counts every source before filtering, so a row keeps the same ID as
                // the filter changes.
                index++;
                if (!SourceVisible(s))
                {
                    continue;
                }
                anyShown = true;

                g.PushId(index);
                uint colour = s.Error != null ? Style.ColorRed : (s.IsLoaded ? g.Style.Colors[(int)StyleCol.Text] : g.Style.Colors[(int)StyleCol.TextDisabled]);
                g.PushColor(StyleCol.Text, colour);
                // The core file is never labelled '(not loaded)'.
                string label = s.DisplayName + (s.IsLoaded || s.IsCore ? "" : "  (not loaded)");
                if (g.Selectable(label + "##row", _focused == s))
                {
                    _focused = s;
                    _focusPending = true;
                }
                g.PopColor();

                // Taken right after the selectable, before the context menu and the version text
                // add items, so the tooltip belongs to the row.
                bool hovered = g.IsItemHoveredForTooltip();

                if (g.BeginPopupContextItem("##ctx"))
                {
                    SourceContextMenu(s);
                }

                string version = string.IsNullOrEmpty(s.Version) ? s.FileName : "v" + s.Version;
                float versionWidth = g.CalcTextSize(version).X;
                // Right-aligned, but never over the label. The Max keeps it after the cursor when
                // the name is long.
                g.SameLine(Math.Max(g.GetCursorPosX(), g.GetContentRegionMaxX() - versionWidth));
                g.TextDisabled(version);

                if (hovered)
                {
                    g.SetTooltip(SourceTooltip(s));
                }

                g.PopId();
            }

            if (!anyShown)
            {
                g.TextDisabled(string.IsNullOrEmpty(_filter) && !_changedOnly ? "No config files found in " + _catalog.ConfigDirectory : "Nothing matches.");
            }

            // the files that aren't BepInEx .cfg files, opened in their default
            // program, since their format is the mod's own
            if (_catalog.OtherFiles.Count > 0 && string.IsNullOrEmpty(_filter) && !_changedOnly)
            {
                g.Spacing();
                g.TextDisabled("Other files (open in your editor):");
                int i = 0;
                foreach (OtherConfigFile file in _catalog.OtherFiles)
                {
                    // Numbered separately from the mod rows' IDs.
                    g.PushId("other" + i++);
                    g.PushColor(StyleCol.Text, g.Style.Colors[(int)StyleCol.TextDisabled]);
                    if (g.Selectable(Icons.File + " " + file.RelativePath + "##of"))
                    {
                        Open(file.Path);
                    }
                    g.PopColor();
                    g.SetItemTooltip(file.Path + "\n\nThis isn't a BepInEx .cfg file, so its format is the mod's own. Click to open it in its default program.");
                    g.PopId();
                }
            }
        }

        /// <summary>
        /// The tooltip of a mod's row: the display name and version, the GUID,
        /// the file, then where the changes go and anything notable about it.
        /// </summary>
        private string SourceTooltip(ConfigSource s)
        {
            var text = new StringBuilder();
            text.Append(s.DisplayName);
            if (!string.IsNullOrEmpty(s.Version))
            {
                text.Append(' ').Append(s.Version);
            }
            if (!string.IsNullOrEmpty(s.Guid))
            {
                text.Append("  (").Append(s.Guid).Append(')');
            }
            text.Append('\n').Append(s.FilePath);
            text.Append("\n\n");
            if (s.Error != null)
            {
                text.Append("Error: ").Append(s.Error);
            }
            else if (s.IsCore)
            {
                text.Append("BepInEx's own settings: read when the game starts.");
            }
            else if (s.IsLoaded)
            {
                text.Append("Loaded. ").Append(s.SettingCount).Append(" settings; changes are applied to the running mod and saved.");
            }
            else
            {
                text.Append("Not loaded (disabled, or not installed). ").Append(s.SettingCount).Append(" settings; changes are saved to the file and used the next time the mod loads.");
            }
            foreach (string warning in s.Warnings)
            {
                text.Append("\nNote: ").Append(warning);
            }
            text.Append("\n\nClick to go to its settings. Right-click for more.");
            return text.ToString();
        }

        /// <summary>
        /// The right-click menu on a mod's row: open its file or folder, reload
        /// it, or reset everything in it at once.
        /// </summary>
        private void SourceContextMenu(ConfigSource src)
        {
            Gui g = _gui;
            float width = 18f * g.FontSize;

            if (g.Button(Icons.File + " Open file", new Vec2(width, 0)))
            {
                Open(src.FilePath);
                g.CloseCurrentPopup();
            }
            if (g.Button(Icons.Folder + " Open folder in explorer", new Vec2(width, 0)))
            {
                Open(System.IO.Path.GetDirectoryName(src.FilePath));
                g.CloseCurrentPopup();
            }
            if (g.Button(Icons.Refresh + " Reload from file", new Vec2(width, 0)))
            {
                src.Reload();
                ShowMessage("Reloaded " + src.FileName + ".");
                g.CloseCurrentPopup();
            }
            // Offered only for files that were read, and only after the user confirms.
            if (src.Error == null && g.ConfirmButton(Icons.Undo + " Reset all to default", width, "Do you really want to reset all values in '" + src.DisplayName + "' to their defaults?"))
            {
                ResetAll(src, null);
                g.CloseAllPopups();
            }

            g.EndPopup();
        }

        /// <summary>
        /// Sets every editable setting that isn't at its default back to the
        /// default, or only the ones of one section when <paramref name="section"/>
        /// is given, and says when there was nothing to do.
        /// </summary>
        private void ResetAll(ConfigSource src, string section)
        {
            int changed = 0;
            foreach (var cat in src.Sections)
            {
                if (section != null && cat.Name != section)
                {
                    continue;
                }

                foreach (var setting in cat.Settings)
                {
                    // Settings without a default, read-only, hidden, orphaned or already at their
                    // default are skipped. Only successful sets count toward 'changed'.
                    if (!setting.HasDefault || setting.ReadOnly || setting.Hidden || setting.Orphan || setting.IsDefault)
                    {
                        continue;
                    }
                    // Passing true defers writing for each value. The file is then written once by
                    // the Commit below, not once per setting.
                    if (src.TrySetValue(setting, setting.DefaultText, true))
                    {
                        changed++;
                    }
                }
            }
            src.Commit();
            // With nothing changed, the user still gets a message, so the reset doesn't look like
            // it did nothing silently.
            if (changed == 0)
            {
                ShowMessage("Everything was already at its default.");
            }
        }

        /// <summary>
        /// The tree below the mod list: every shown setting of every mod, one
        /// node per mod and one per section under it.
        /// </summary>
        private void DrawEditor()
        {
            Gui g = _gui;

            int index = 0;
            int shown = 0;

            foreach (ConfigSource src in ModSources())
            {
                index++;
                if (!SourceVisible(src))
                {
                    continue;
                }
                shown++;

                bool focus = _focusPending && _focused == src;
                // SetNextItemOpen is only called when something forces the state. A focused source
                // always opens, even under 'Collapse all'. Otherwise the node keeps whatever state
                // the user left it in.
                if (focus || (_expandState & 1) != 0)
                {
                    g.SetNextItemOpen(focus || (_expandState & 2) != 0);
                }

                string hint = src.Error != null ? "error" : (src.IsCore ? "read at start-up" : (!src.IsLoaded ? "not loaded" : src.SettingCount + " settings"));
                // The ### keeps the node's ID fixed while the display name and the hint change.
                bool open = g.TreeNode(src.DisplayName + "###src" + index, TreeNodeFlags.DefaultOpen, hint);
                if (focus)
                {
                    // The node is scrolled to the top of the list in the frame it is drawn, and
                    // the request is cleared so it happens once. A source hidden by the filter
                    // keeps its request pending until it shows.
                    g.SetScrollHereY(0);
                    _focusPending = false;
                }
                if (open)
                {
                    DrawSourceBody(src);
                    g.TreePop();
                }
            }

            if (shown == 0)
            {
                g.TextDisabled(string.IsNullOrEmpty(_filter) && !_changedOnly ? "No settings to show." : "No settings match.");
            }
        }

        /// <summary>
        /// One mod's file under its tree node: either why its settings can't be shown, or the reset,
        /// then the sections.
        /// </summary>
        private void DrawSourceBody(ConfigSource src)
        {
            Gui g = _gui;
            Style s = g.Style;

            // A file that couldn't be read shows its error and a retry button instead of any
            // sections.
            if (src.Error != null)
            {
                g.TextWrappedColored(Style.ColorRed, src.Error);
                if (g.Button(Icons.Refresh + " Try again"))
                {
                    src.Reload();
                }
                g.Spacing();
                return;
            }

            Vec2 framePadding = s.FramePadding;
            // Zero vertical padding makes the reset button a thin row. The padding is restored
            // right after.
            s.FramePadding = new Vec2(framePadding.X, 0);
            if (g.ConfirmButton(Icons.Undo + " Reset all to default", g.CalcItemWidth(), "Do you really want to reset all values in '" + src.DisplayName + "' to their defaults?"))
            {
                ResetAll(src, null);
            }
            s.FramePadding = framePadding;

            if (src.IsCore)
            {
                g.TextWrappedColored(Style.ColorYellow, "BepInEx reads these when the game starts: changes apply after a restart.");
            }
            else if (!src.IsLoaded)
            {
                g.TextWrapped("Not loaded (disabled in your mod manager, or not installed). Changes are saved to " + src.FileName + " and used the next time the mod loads.");
            }
            foreach (string warning in src.Warnings)
            {
                g.TextWrappedColored(Style.ColorYellow, warning);
            }

            int sections = 0;
            // A copy, since a save that fails reloads the file and refills src.Sections.
            foreach (SettingSection cat in new List<SettingSection>(src.Sections))
            {
                // A section with no visible setting is skipped entirely, node and all.
                bool anyShown = false;
                foreach (Setting setting in cat.Settings)
                {
                    if (SettingVisible(src, setting))
                    {
                        anyShown = true;
                        break;
                    }
                }
                if (!anyShown)
                {
                    continue;
                }

                string label = (string.IsNullOrEmpty(cat.Name) ? "(no section)" : cat.Name) + "###cat" + sections++;
                // NoTreePushOnOpen means there is no TreePop to match, and the settings are not
                // indented under the section.
                bool open = g.TreeNode(label, TreeNodeFlags.DefaultOpen | TreeNodeFlags.NoTreePushOnOpen | TreeNodeFlags.CenterLabel);

                // Drawn before the open check, so a collapsed section still has its reset menu.
                if (g.BeginPopupContextItem("##catctx" + sections))
                {
                    if (g.ConfirmButton(Icons.Undo + " Reset all in '" + cat.Name + "' to default", 18f * g.FontSize, "Do you really want to reset all values in '" + cat.Name + "' to their defaults?"))
                    {
                        ResetAll(src, cat.Name);
                        g.CloseAllPopups();
                    }
                    g.EndPopup();
                }

                if (!open)
                {
                    continue;
                }

                foreach (Setting setting in cat.Settings)
                {
                    if (SettingVisible(src, setting))
                    {
                        DrawSetting(src, setting);
                    }
                }
            }
        }

        /// <summary>
        /// Mods: every config file in a box of its own, which opens to show the
        /// file, GUID, version, setting count and where changes go, with buttons
        /// to edit its settings or open the file or its folder.
        /// </summary>
        private void DrawMods()
        {
            Gui g = _gui;

            SearchBox("##modsfilter", ref _modsFilter, "Search " + _catalog.Sources.Count + " config files");
            g.Spacing();

            g.BeginChild("##modlist", new Vec2(0, 0), false);
            // Measured once inside the child, so every row's box has the same width.
            float width = g.GetContentRegionAvail().X;
            int index = 0;
            foreach (ConfigSource source in _catalog.Sources)
            {
                index++;
                // The Mods page matches on name, file name and GUID. It lists every file, the
                // overlay's own included.
                if (!string.IsNullOrEmpty(_modsFilter)
                    && !Setting.Contains(source.DisplayName, _modsFilter)
                    && !Setting.Contains(source.FileName, _modsFilter)
                    && !Setting.Contains(source.Guid, _modsFilter))
                {
                    continue;
                }
                g.PushId(index);
                string path = source.FilePath;

                Vec2 start = g.GetCursorScreenPos();
                g.BeginGroup();
                // an invisible, zero-size item at the top-left, so the group
                // starts where the box around the whole row does
                g.Dummy(new Vec2(0, 0));
                g.SetCursorScreenPos(new Vec2(start.X + g.Style.WindowPadding.X, start.Y + g.Style.WindowPadding.Y));

                // The open state is keyed by file path, so it survives filtering and reordering.
                bool open = _modsOpen.Contains(path);
                if (g.ArrowButton("##open", open ? Dir.Down : Dir.Right))
                {
                    if (open)
                    {
                        _modsOpen.Remove(path);
                    }
                    else
                    {
                        _modsOpen.Add(path);
                    }
                    open = !open;
                }
                g.SameLine();
                g.AlignTextToFramePadding();
                uint colour = source.Error != null ? Style.ColorRed : (source.IsLoaded ? g.Style.Colors[(int)StyleCol.Text] : g.Style.Colors[(int)StyleCol.TextDisabled]);
                g.TextColored(colour, source.DisplayName);
                g.SameLine();
                g.TextDisabled(source.IsSelf ? "(this overlay)" : (source.IsCore ? "(mod loader)" : (source.Error != null ? "(can't be read)" : (source.IsLoaded ? "(loaded)" : "(not loaded)"))));

                if (open)
                {
                    g.Spacing();
                    // A fraction rather than a fixed width, so the label's column
                    // scales with the window's width.
                    float valueX = g.GetWindowWidth() * 0.25f;
                    Row("File:", source.FilePath, valueX);
                    if (!string.IsNullOrEmpty(source.Guid))
                    {
                        Row("GUID:", source.Guid, valueX);
                    }
                    if (!string.IsNullOrEmpty(source.Version))
                    {
                        Row("Version:", source.Version, valueX);
                    }
                    Row("Settings:", source.Error != null ? "-" : source.SettingCount.ToString(), valueX);
                    Row("Changes:", source.Error != null ? source.Error : (source.IsCore ? "Saved now, used when the game next starts." : (source.IsLoaded ? "Applied to the running mod and saved." : "Saved to the file, used the next time the mod loads.")), valueX);
                    foreach (string warning in source.Warnings)
                    {
                        Row("Note:", warning, valueX);
                    }

                    g.Spacing();
                    // Three buttons share the row. Example: 600 px wide with 8 px padding and
                    // spacing gives floor(568 / 3) = 189 px each.
                    float buttonWidth = (float)Math.Floor((width - g.Style.WindowPadding.X * 2f - g.Style.ItemSpacing.X * 2f) / 3f);
                    if (!source.IsSelf)
                    {
                        if (g.Button(Icons.Pencil + " Edit settings", new Vec2(buttonWidth, 0)))
                        {
                            _focused = source;
                            _focusPending = true;
                            // The filter and 'Changed only' are cleared so the chosen mod is sure
                            // to be listed. The overlay's own file goes to the Settings page instead.
                            _filter = "";
                            _changedOnly = false;
                            SelectTab(0);
                        }
                    }
                    else if (g.Button(Icons.Cog + " Edit settings", new Vec2(buttonWidth, 0)))
                    {
                        SelectTab(2);
                    }
                    g.SameLine();
                    if (g.Button(Icons.File + " Open file", new Vec2(buttonWidth, 0)))
                    {
                        Open(source.FilePath);
                    }
                    g.SameLine();
                    if (g.Button(Icons.Folder + " Open folder", new Vec2(buttonWidth, 0)))
                    {
                        Open(System.IO.Path.GetDirectoryName(source.FilePath));
                    }
                }

                // fills the rest of the window's width and brings the cursor down
                // past the last thing drawn, so the frame below wraps all of it
                g.Dummy(new Vec2(width - g.Style.WindowPadding.X, 0));
                g.EndGroup();

                Vec2 end = g.GetCursorScreenPos();
                // The spacing the last items added is taken off and the top padding mirrored at
                // the bottom, so the box's border wraps the contents evenly.
                RectF bb = new RectF(start.X, start.Y, start.X + width, end.Y - g.Style.ItemSpacing.Y + g.Style.WindowPadding.Y - g.Style.ItemSpacing.Y);
                g.GetWindowDrawList().AddRect(bb, g.GetColor(StyleCol.Border), g.Style.ChildRounding, 1f);
                g.SetCursorScreenPos(new Vec2(start.X, bb.Y1 + g.Style.ItemSpacing.Y));
                // Registers the cursor move, so the next row starts below this one's box.
                g.Dummy(new Vec2(0, 0));
                g.PopId();
            }

            if (_catalog.OtherFiles.Count > 0 && string.IsNullOrEmpty(_modsFilter))
            {
                g.Spacing();
                g.TextDisabled("Other config files in " + _catalog.ConfigDirectory + ":");
                foreach (OtherConfigFile file in _catalog.OtherFiles)
                {
                    g.PushId(file.Path);
                    if (g.Selectable(Icons.File + " " + file.RelativePath))
                    {
                        Open(file.Path);
                    }
                    g.SetItemTooltip("Open in its default program. Its format is the mod's own, so it isn't edited in-game.");
                    g.PopId();
                }
            }
            g.EndChild();
        }

        /// <summary>One label-and-value line of a mod's box, the value wrapped so a long GUID or file name doesn't run off into the next one.</summary>
        private void Row(string label, string value, float valueX)
        {
            Gui g = _gui;
            g.TextUnformatted(label);
            g.SameLine(valueX);
            // A wrap position of 0 wraps at the window's right edge.
            g.PushTextWrapPos(0);
            g.TextUnformatted(value);
            g.PopTextWrapPos();
        }

        private void DrawSettingsTab()
        {
            Gui g = _gui;

            if (g.Button(Icons.Folder + " Open config folder in explorer", new Vec2(g.GetContentRegionAvail().X, 0)))
            {
                Open(_catalog.ConfigDirectory);
            }
            g.Spacing();

            if (g.CollapsingHeader("General", TreeNodeFlags.DefaultOpen))
            {
                // A null key is edited as an empty one.
                string key = _settings.OverlayKey ?? "";
                if (g.KeyBox("Overlay key", ref key))
                {
                    _settings.OverlayKey = key;
                }

                bool splash = _settings.ShowSplash;
                if (g.Checkbox("Show the start-up message", ref splash))
                {
                    _settings.ShowSplash = splash;
                }
                g.SetItemTooltip("The bar at the top-left when the game starts, with the overlay key.");

                bool descriptions = _settings.ShowDescriptions;
                if (g.Checkbox("Show descriptions under settings", ref descriptions))
                {
                    _settings.ShowDescriptions = descriptions;
                }
                g.SetItemTooltip("As r2modman shows them. Without this, hover a setting to see its description.");

                bool advanced = _settings.ShowAdvanced;
                if (g.Checkbox("Show advanced settings", ref advanced))
                {
                    _settings.ShowAdvanced = advanced;
                }
                g.SetItemTooltip("Settings a mod marks as advanced (ConfigurationManager's IsAdvanced) are hidden unless this is on.");

                int blocking = (int)_settings.InputBlocking;
                // The index is checked before the cast, so only the three named modes can be
                // stored.
                if (g.ComboWithButtons("Block game input", InputBlockingNames, ref blocking) && blocking >= 0 && blocking < InputBlockingNames.Length)
                {
                    _settings.InputBlocking = (OverlayInputBlocking)blocking;
                }
                g.SetItemTooltip("Keeps the game from reacting to keyboard and mouse while the overlay is open.\n\n"
                    + "Auto: the game's own input modes if ReConfig knows the game, otherwise whatever it uses (Input System, legacy Input Manager, Rewired); the cursor is freed.\n"
                    + "Cursor only: frees the cursor; the game still sees keys and clicks.\n"
                    + "Off: touches neither.\n\n"
                    + "Now: " + _platform.InputBlockingStatus);
                g.Spacing();
            }

            if (g.CollapsingHeader("Overlay & Styling", TreeNodeFlags.DefaultOpen))
            {
                // Automatic scaling by resolution is stored as a scale of 0; turning
                // it off keeps the scale that's in effect.
                bool automatic = _settings.FontScale <= 0;
                if (g.Checkbox("Automatic font size", ref automatic))
                {
                    // Switching automatic off keeps the scale that was in effect. Switching it on
                    // stores 0.
                    _settings.FontScale = automatic ? 0f : CurrentScale(g.IO.DisplaySize.Y);
                }
                g.SetItemTooltip("1x below 1440p, 1.5x from 1440p, 2x from 2160p, like ReShade.");

                g.BeginDisabled(automatic);
                double size = CurrentScale(g.IO.DisplaySize.Y);
                // Rounded to a quarter step and saved once nothing is active,
                // rather than rebuilding the font while it's being dragged.
                if (g.SliderWithButtons("Font scale", ref size, 0.5, 4d, 0.25, 2, false, (size * 13d).ToString("0") + " px (" + size.ToString("0.00", CultureInfo.InvariantCulture) + "x)"))
                {
                    // Rounded to a quarter step. Example: 1.63 gives round(6.52) / 4 = 1.75.
                    _pendingFontScale = (float)(Math.Round(size * 4d) / 4d);
                }
                // Saved once nothing is active. Until then TargetFontSize uses the pending value.
                if (!g.IsAnyItemActive && _pendingFontScale > 0f)
                {
                    _settings.FontScale = _pendingFontScale;
                    _pendingFontScale = -1f;
                }
                g.EndDisabled();
                g.SetItemTooltip("You can also hold Ctrl and turn the mouse wheel over the overlay.");

                double alpha = _settings.Alpha;
                if (g.SliderWithButtons("Global alpha", ref alpha, 0.1, 1, 0.01, 2))
                {
                    _settings.Alpha = (float)alpha;
                }

                double rounding = _settings.FrameRounding;
                if (g.SliderWithButtons("Frame rounding", ref rounding, 0, 12, 1, 0))
                {
                    _settings.FrameRounding = (float)rounding;
                }

                uint accent;
                if (!Col.TryParseHex(_settings.AccentColor ?? "", out accent))
                {
                    accent = Style.DefaultAccent;
                }
                Style style = g.Style;
                float itemWidth = g.CalcItemWidth();
                g.BeginGroup();
                g.PushId("accent");
                // The hex box first and the swatch after it.
                string hex = Col.ToHex(accent, false);
                // The box edits RRGGBB only. Alpha is forced to 255 when stored.
                if (g.InputText("##hex", ref hex, "RRGGBB", InputTextFlags.AutoSelectAll, Math.Max(1f, itemWidth - g.FrameHeight() - style.ItemInnerSpacing.X)))
                {
                    uint parsed;
                    if (Col.TryParseHex(hex, out parsed))
                    {
                        _settings.AccentColor = Col.ToHex(Col.WithAlpha(parsed, 255), true);
                    }
                }
                g.SameLine(0f, style.ItemInnerSpacing.X);
                Vec2 swatchAt = g.GetCursorScreenPos();
                if (g.ColorButton("##swatch", accent, new Vec2(g.FrameHeight(), g.FrameHeight())))
                {
                    g.OpenPopup("##accentpicker");
                }
                Vec2 popupAt = new Vec2(swatchAt.X, swatchAt.Y + g.FrameHeight() + 2f);
                if (g.BeginPopup("##accentpicker", popupAt))
                {
                    g.PushItemWidth(14f * g.FontSize);
                    double r = Col.R(accent);
                    double gr = Col.G(accent);
                    double b = Col.B(accent);
                    bool changedPicker = false;
                    changedPicker |= g.SliderDouble("R", ref r, 0, 255, 0, true);
                    changedPicker |= g.SliderDouble("G", ref gr, 0, 255, 0, true);
                    changedPicker |= g.SliderDouble("B", ref b, 0, 255, 0, true);
                    g.PopItemWidth();
                    if (changedPicker)
                    {
                        // The channels are cast to int, which truncates, e.g. 127.9 becomes 127.
                        _settings.AccentColor = Col.ToHex(Col.Rgba((int)r, (int)gr, (int)b, 255), true);
                    }
                    if (g.Button("Red (default)"))
                    {
                        _settings.AccentColor = Col.ToHex(Style.DefaultAccent, true);
                    }
                    g.SameLine();
                    if (g.Button("Soft red"))
                    {
                        _settings.AccentColor = Col.ToHex(Style.SoftRed, true);
                    }
                    g.SameLine();
                    if (g.Button("ReShade blue"))
                    {
                        _settings.AccentColor = Col.ToHex(Style.ReShadeBlue, true);
                    }
                    g.EndPopup();
                }
                g.PopId();
                g.SameLine(0f, style.ItemInnerSpacing.X);
                // The label after it, the way any widget's label is.
                g.TextUnformatted("Accent colour");
                g.EndGroup();
                g.Spacing();

                // Which colour space the overlay's colours are written in: Auto
                // works it out, Gamma and Linear force one.
                string[] colorSpaces = ColorSpaceNames;
                int space = (int)_settings.ColorSpace;
                // The index is checked before the cast, as with input blocking. The names' order
                // must match OverlayColorSpace.
                if (g.ComboWithButtons("Colour space", colorSpaces, ref space) && space >= 0 && space < colorSpaces.Length)
                {
                    _settings.ColorSpace = (OverlayColorSpace)space;
                }
                g.SetItemTooltip("How the overlay's colours are written to the screen.\n\n"
                    + "Auto tests the screen and picks one. Gamma draws the colours unchanged; Linear converts them for a screen that converts them back.\n"
                    + "If the overlay looks much too dark (black background, deep red), choose Gamma; if it looks washed out, choose Linear.\n\n"
                    + "Now: " + _platform.ColorSpaceStatus);
                g.Spacing();

                if (g.Button(Icons.Undo + " Reset styling", new Vec2(g.CalcItemWidth(), 0)))
                {
                    // Styling and panel layout only. The key, input blocking and display options
                    // stay as they are.
                    _settings.FontScale = 0f;
                    _settings.Alpha = 1f;
                    _settings.FrameRounding = 0f;
                    _settings.AccentColor = Col.ToHex(Style.DefaultAccent, true);
                    _settings.PanelWidth = 0.35f;
                    _settings.EditorHeight = 0f;
                    _settings.PanelDocked = true;
                    _settings.PanelX = 0.1f;
                    _settings.PanelY = 0.1f;
                    _settings.PanelHeight = 0.75f;
                    // The colour space too.
                    _settings.ColorSpace = OverlayColorSpace.Auto;
                }
                g.Spacing();
            }

            g.TextWrapped("These settings are saved in " + MyFileName() + ". Drag the panel's right edge to resize it, and the bar between the mod list and the settings on the Home tab to share the space.");
        }

        /// <summary>The file the overlay's own settings were read from, for the note on the Settings tab.</summary>
        private string MyFileName()
        {
            foreach (var source in _catalog.Sources)
            {
                if (source.IsSelf)
                {
                    return source.FileName;
                }
            }
            // Shown only when the overlay's own file isn't among the sources.
            return "BepInEx/config";
        }

        private void DrawLog()
        {
            Gui g = _gui;
            Style s = g.Style;
            float buttonWidth = 8f * g.FontSize;

            // The box ends short of the Clear Log button and the Word Wrap checkbox beside it.
            SearchBox("##logfilter", ref _logFilter, "Filter", -(g.FrameHeight() + buttonWidth + 2f * s.ItemSpacing.X + 8f * g.FontSize));
            g.SameLine();
            if (g.Button("Clear Log", new Vec2(buttonWidth, 0)))
            {
                _log.Clear();
            }
            g.SameLine();
            g.Checkbox("Word Wrap", ref _logWrap);
            g.Spacing();

            // A new snapshot is taken only when the buffer's version moves. Each new snapshot also
            // scrolls to the end once, so fresh lines come into view.
            if (_log.Version != _logVersion)
            {
                _logLines = _log.Snapshot();
                _logVersion = _log.Version;
                _logScrollToBottom = true;
            }

            g.BeginChild("##log", new Vec2(0, 0), true);
            if (_logWrap)
            {
                g.PushTextWrapPos(0);
            }

            // When not wrapping, only the lines on screen are drawn, the rest being
            // dummy space of the right height, since a log can be thousands of
            // lines long.
            float lineHeight = g.TextLineHeightWithSpacing();
            // The filter is applied every frame against both the line's text and its source, on
            // the snapshot rather than the live buffer.
            List<LogLine> shown = string.IsNullOrEmpty(_logFilter) ? _logLines : _logLines.FindAll(l => Setting.Contains(l.Text, _logFilter) || Setting.Contains(l.Source, _logFilter));

            if (_logWrap)
            {
                // wrapped lines don't all have the height of one line, so they're
                // all drawn
                foreach (LogLine line in shown)
                {
                    LogLineText(line);
                }
            }
            else
            {
                // Only the rows around the scroll position are drawn, starting one line early.
                // Example: 17 px lines scrolled to 340 give row 19 as the first row.
                int first = (int)Math.Max(0, Math.Floor(g.GetScrollY() / lineHeight) - 1);
                // Enough rows to fill the window plus three spare. Example: a 500 px window with
                // 17 px lines gives ceil(29.4) + 3 = 33 rows.
                int visible = (int)Math.Ceiling(Math.Max(lineHeight, g.GetWindowRect().Height) / lineHeight) + 3;
                if (first > 0)
                {
                    // The spacer stands in for the rows above. ItemSpacing.Y is taken off because
                    // Dummy adds that spacing after itself, which keeps the total height and the
                    // scrollbar exact.
                    g.Dummy(new Vec2(1, first * lineHeight - s.ItemSpacing.Y));
                }
                int last = Math.Min(shown.Count, first + visible);
                for (int n = first; n < last; n++)
                {
                    LogLineText(shown[n]);
                }
                if (last < shown.Count)
                {
                    // The same kind of spacer for the rows below, so the scroll range matches the
                    // full filtered list.
                    g.Dummy(new Vec2(1, (shown.Count - last) * lineHeight - s.ItemSpacing.Y));
                }
            }

            if (_logWrap)
            {
                g.PopTextWrapPos();
            }
            if (_logScrollToBottom)
            {
                // This asks for the largest possible scroll offset, so the view lands on the
                // newest lines.
                g.SetScrollY(float.MaxValue);
                _logScrollToBottom = false;
            }
            g.EndChild();
        }

        private void LogLineText(LogLine l)
        {
            Gui g = _gui;
            // The level is padded to 7 characters and the source to 10, so short names line up in
            // columns. Longer names are not cut.
            string text = "[" + l.Level.ToString().PadRight(7) + ":" + l.Source.PadLeft(10) + "] " + l.Text;
            switch (l.Level)
            {
                case LogLevel.Error:
                case LogLevel.Fatal:
                    g.TextColored(Style.ColorRed, text);
                    break;
                case LogLevel.Warning:
                    g.TextColored(Style.ColorYellow, text);
                    break;
                case LogLevel.Debug:
                    g.TextDisabled(text);
                    break;
                default:
                    g.TextUnformatted(text);
                    break;
            }
        }

        private void DrawAbout()
        {
            Gui g = _gui;

            if (g.CollapsingHeader(ProductName, TreeNodeFlags.DefaultOpen))
            {
                g.TextUnformatted("Version " + _platform.ModVersion);
                g.TextUnformatted(_platform.GameDescription);
                g.TextUnformatted("BepInEx " + _platform.BepInExVersion);
                g.Spacing();
                g.TextWrapped("An in-game configuration menu for BepInEx 5 mods in Unity games, made to look and work like ReShade's overlay, with a red accent. It edits the same BepInEx config files r2modman edits, picks controls from each setting's own metadata, and applies changes to loaded mods while you play.");
                g.Spacing();
                g.TextWrapped("ReConfig is not affiliated with or endorsed by ReShade or its author. It contains no ReShade code, shaders or executables: the overlay is drawn by its own code, following ReShade's and Dear ImGui's look.");
                g.Spacing();
                g.TextWrapped("Copyright (c) 2026 dorraRia. MIT License.");
                g.Spacing();
            }
            if (g.CollapsingHeader("ProggyClean"))
            {
                g.TextWrapped("The overlay's font. Copyright (c) 2004, 2005 Tristan Grimmer. MIT License (see THIRD-PARTY-NOTICES.md).");
                g.Spacing();
            }
            if (g.CollapsingHeader("Fork Awesome"))
            {
                g.TextWrapped("The icons. A fork of Font Awesome 4.7.0 by Dave Gandy (https://forkaweso.me/Fork-Awesome/). SIL Open Font License 1.1 (see THIRD-PARTY-NOTICES.md); the font is included unmodified.");
                g.Spacing();
            }
            if (g.CollapsingHeader("ReShade (design reference)"))
            {
                g.TextWrapped("The overlay's layout, colour scheme and widget behaviour follow ReShade's overlay. Copyright 2014 Patrick Mours. BSD 3-Clause License (see THIRD-PARTY-NOTICES.md).");
                g.Spacing();
            }
            if (g.CollapsingHeader("Dear ImGui (design reference)"))
            {
                g.TextWrapped("Widget metrics, drawing and anti-aliasing follow Dear ImGui. Copyright (c) 2014-2026 Omar Cornut. MIT License (see THIRD-PARTY-NOTICES.md).");
                g.Spacing();
            }
        }

        // ----------------------------------------------------------- searching

        /// <summary>
        /// The filter box with a clear button beside it while there's text: a
        /// <paramref name="width"/> of 0 takes the rest of the content region, a
        /// negative one the rest less that much.
        /// </summary>
        private bool SearchBox(string id, ref string filter, string hint, float width = 0)
        {
            Gui g = _gui;
            // Width 0 takes the whole region. A negative width is the region less that much, e.g.
            // -100 in a 600 px region gives 500.
            if (width == 0)
            {
                width = g.GetContentRegionAvail().X;
            }
            else if (width < 0)
            {
                width = g.GetContentRegionAvail().X + width;
            }

            // Room for the clear button on the right whenever there's text to clear.
            bool clearable = !string.IsNullOrEmpty(filter);
            // The box shrinks to make room for the clear button only while there is text.
            g.SetNextItemWidth(width - (clearable ? g.FrameHeight() + g.Style.ItemSpacing.X : 0));
            bool changed = g.InputText(id, ref filter, hint + " " + Icons.Search, InputTextFlags.Live | InputTextFlags.AutoSelectAll);
            if (clearable)
            {
                g.SameLine();
                if (g.Button(Icons.Cancel + "##clear" + id, new Vec2(g.FrameHeight(), 0)))
                {
                    filter = "";
                    // Clearing counts as a change, the same as typing.
                    changed = true;
                }
            }
            return changed;
        }

        private void Open(string path)
        {
            try
            {
                _platform.OpenPath(path);
            }
            catch (Exception e)
            {
                // A failure to open a file or folder becomes an error message instead of an
                // exception in the frame.
                ShowMessage("Couldn't open " + path + ": " + e.Message, true, 4);
            }
        }

        /// <summary>
        /// Index order is the enum's value order. The settings page casts indices straight to
        /// OverlayColorSpace.
        /// </summary>
        private static readonly string[] ColorSpaceNames = { "Auto", "Gamma", "Linear" };
        private static readonly string[] InputBlockingNames = { "Auto", "Cursor only", "Off" };
        /// <summary>
        /// Index order is _tab's value, and it must match the switch in DrawPanel.
        /// </summary>
        private static readonly string[] TabNames = { "Home", "Mods", "Settings", "Log", "About" };

        // ------------------------------------------------------------ settings

        private void DrawSetting(ConfigSource src, Setting s)
        {
            Gui g = _gui;
            // The control character between section and key keeps IDs from colliding. Section "A"
            // with key "BC" and section "AB" with key "C" would otherwise both hash as "ABC".
            g.PushId(s.Section + "\u0001" + s.Key);
            // A read-only setting is drawn but can't be changed.
            g.BeginDisabled(s.ReadOnly);

            // The control measured as one group, so its activation and release
            // are reported for the setting as a whole.
            g.BeginGroup();
            Edit edit;
            try
            {
                edit = DrawControl(s);
            }
            catch (Exception e)
            {
                // A control that throws shows its message in red and reports no change, so the
                // rest of the list still draws.
                edit = new Edit();
                g.TextColored(Style.ColorRed, s.DisplayName + ": " + e.Message);
            }
            GroupResult group = g.EndGroup();

            g.EndDisabled();

            // No tooltip while any item is active, so it doesn't cover a control being dragged.
            bool hovered = g.IsItemHoveredForTooltip() && !g.IsAnyItemActive;

            // The per-setting context menu: reset, and copying the value or the
            // name.
            if (g.BeginPopupContextItem("##context"))
            {
                SettingContextMenu(src, s);
                g.EndPopup();
            }

            // While a control is being dragged each value is applied live, but
            // the file is written once, when the control lets go.
            bool dragging = group.Active || edit.Dragging;
            // A rejected value is reported for 4 seconds and also stays in LastError, which is
            // shown under the setting.
            if (edit.Changed && !src.TrySetValue(s, edit.Value, dragging))
            {
                ShowMessage(s.DisplayName + ": " + s.LastError, true, 4);
            }
            // A plain edit is written at once. A drag is written when the group or a colour
            // channel lets go, so the file is written once per drag.
            if ((edit.Changed && !dragging) || group.Deactivated || edit.Released)
            {
                src.Commit();
            }

            // The reset button shows only for an editable, changed setting with a default that the
            // mod still uses.
            if (!s.IsDefault && !s.ReadOnly && s.HasDefault && !s.Orphan)
            {
                g.SameLine();
                if (g.SmallButton(Icons.Undo))
                {
                    // No Commit here. The CommitAll in Frame writes the value once no item is
                    // active.
                    if (!src.TrySetValue(s, s.DefaultText, false))
                    {
                        ShowMessage(s.DisplayName + ": " + s.LastError, true, 4);
                    }
                }
                g.SetItemTooltip("Reset to default (" + ShortValue(s, s.DefaultText) + ")");
            }

            // The description is in the tooltip, with the type, the default and
            // the limits.
            if (hovered)
            {
                g.SetTooltip(SettingTooltip(s));
            }

            // The description under the setting as well when that's turned on,
            // the way r2modman shows it.
            if (_settings.ShowDescriptions && s.Description.Length > 0)
            {
                g.PushColor(StyleCol.Text, g.Style.Colors[(int)StyleCol.TextDisabled]);
                g.TextWrapped(s.Description);
                g.PopColor();
            }

            if (s.LastError != null)
            {
                g.TextWrappedColored(Style.ColorRed, s.LastError);
            }

            g.PopId();
        }

        private Edit DrawControl(Setting s)
        {
            Gui g = _gui;
            string label = s.DisplayName + (s.Orphan ? " (unused)" : "");
            string value = s.Value;
            Edit edit = new Edit();

            switch (s.Control)
            {
                case ControlKind.Checkbox:
                {
                    // Only "true", trimmed and in any case, counts as on. The box writes lowercase
                    // "true" or "false".
                    bool v = string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
                    if (g.Checkbox(label, ref v))
                    {
                        edit.Changed = true;
                        edit.Value = v ? "true" : "false";
                    }
                    break;
                }

                case ControlKind.Slider:
                {
                    double v;
                    if (!Setting.TryNumber(value, out v))
                    {
                        // An unreadable number puts the slider at its minimum.
                        v = s.Min;
                    }
                    // Percentage sliders show their value as a percentage of the
                    // range on their face.
                    string percent = null;
                    // The check on Max > Min avoids dividing by a zero range. Example: range 0 to
                    // 2 and value 0.5 shows "25%".
                    if (s.ShowAsPercent && s.Max > s.Min)
                    {
                        double p = (v - s.Min) / (s.Max - s.Min) * 100;
                        percent = p.ToString("0", CultureInfo.InvariantCulture) + "%";
                    }
                    if (g.SliderWithButtons(label, ref v, s.Min, s.Max, s.Step, s.Decimals, s.IsInteger, percent))
                    {
                        edit.Changed = true;
                        edit.Value = TomlText.FormatNumber(v, s.IsInteger, 10);
                    }
                    break;
                }

                case ControlKind.Combo:
                {
                    int selected = -1;
                    for (int i = 0; i < s.Options.Length; i++)
                    {
                        // Matched in any case, the last match winning. No match leaves -1, and the
                        // raw value is still shown as the preview.
                        if (string.Equals(s.Options[i], value?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            selected = i;
                        }
                    }
                    if (g.ComboWithButtons(label, s.Options, ref selected, value) && selected >= 0)
                    {
                        edit.Changed = true;
                        // The option's own spelling is written, whatever case the file had.
                        edit.Value = s.Options[selected];
                    }
                    break;
                }

                case ControlKind.Flags:
                {
                    edit = FlagsControl(s, label, value);
                    break;
                }

                case ControlKind.Number:
                {
                    edit = NumberControl(s, label, value);
                    break;
                }

                case ControlKind.Key:
                {
                    // A null value is edited as an empty one.
                    string v = value ?? "";
                    if (g.KeyBox(label, ref v))
                    {
                        edit.Changed = true;
                        edit.Value = v;
                    }
                    break;
                }

                case ControlKind.Color:
                {
                    edit = ColorControl(s, label, value);
                    break;
                }

                case ControlKind.Vector:
                {
                    edit = VectorControl(s, label, value);
                    break;
                }

                default:
                {
                    string v = value ?? "";
                    if (g.InputText(label, ref v))
                    {
                        edit.Changed = true;
                        edit.Value = v;
                    }
                    break;
                }
            }

            return edit;
        }

        /// <summary>
        /// A combo with a checkbox per flag, where 'None' and 'All' clear the
        /// others. Returns the whole value again after every change, comma
        /// separated in the options' own order.
        /// </summary>
        private Edit FlagsControl(Setting s, string label, string value)
        {
            Gui g = _gui;
            Edit edit = new Edit();

            var chosen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Parts are trimmed and empty ones dropped. The set ignores case, so "a" in the file
            // matches option "A".
            foreach (string part in (value ?? "").Split(','))
            {
                if (part.Trim().Length > 0)
                {
                    chosen.Add(part.Trim());
                }
            }

            if (g.BeginCombo(label, value, -1, 8))
            {
                foreach (string option in s.Options)
                {
                    bool on = chosen.Contains(option);
                    if (g.Checkbox(option + "##flag", ref on))
                    {
                        if (on)
                        {
                            // Ticking 'None' or 'All' clears the rest. Ticking any other flag
                            // removes 'None' but leaves 'All'. The names are compared
                            // case-sensitively.
                            if (option == "None" || option == "All")
                            {
                                chosen.Clear();
                            }
                            else
                            {
                                chosen.Remove("None");
                            }
                            chosen.Add(option);
                        }
                        else
                        {
                            chosen.Remove(option);
                        }

                        // Rebuilt in the options' order and spelling. Example: options None, A, B,
                        // C with value "c, a" and B ticked gives "A, B, C".
                        var ordered = new List<string>();
                        foreach (string option2 in s.Options)
                        {
                            if (chosen.Contains(option2))
                            {
                                ordered.Add(option2);
                            }
                        }

                        edit.Changed = true;
                        edit.Value = string.Join(", ", ordered.ToArray());
                    }
                }
                g.EndCombo();
            }

            return edit;
        }

        /// <summary>
        /// A single-line box for a number, with '-' and '+' beside it for whole
        /// numbers. Only numeric characters can be typed.
        /// </summary>
        private Edit NumberControl(Setting s, string label, string value)
        {
            Gui g = _gui;
            Edit edit = new Edit();
            Style style = g.Style;
            float height = g.FrameHeight();
            float width = g.CalcItemWidth();

            string text = value ?? "";
            g.BeginGroup();
            // The label scopes the inner IDs, so every number box can use "##value".
            g.PushId(label);
            // For whole numbers the box gives up room for two square buttons.
            float editWidth = s.IsInteger ? Math.Max(1f, width - 2f * (style.ItemInnerSpacing.X + height)) : width;
            if (g.InputText("##value", ref text, null, InputTextFlags.AutoSelectAll | InputTextFlags.CharsNumeric, editWidth))
            {
                edit.Changed = true;
                edit.Value = text.Trim();
            }
            if (s.IsInteger)
            {
                double current;
                // The buttons step from the stored value, not from text still being typed.
                Setting.TryNumber(value, out current);
                g.SameLine(0f, style.ItemInnerSpacing.X);
                // A step is only taken from inside the range. Example: with Min 0 and a value of
                // 0, '-' does nothing. Repeat keeps stepping while the button is held.
                if (g.Button("-", new Vec2(height, 0), Gui.ButtonFlags.Repeat) && current > s.Min)
                {
                    edit.Changed = true;
                    edit.Value = TomlText.FormatNumber(current - 1, true, 0);
                }
                g.SameLine(0f, style.ItemInnerSpacing.X);
                if (g.Button("+", new Vec2(height, 0), Gui.ButtonFlags.Repeat) && current < s.Max)
                {
                    edit.Changed = true;
                    edit.Value = TomlText.FormatNumber(current + 1, true, 0);
                }
            }
            g.PopId();
            g.SameLine(0f, style.ItemInnerSpacing.X);
            g.TextUnformatted(label);
            g.EndGroup();

            return edit;
        }

        /// <summary>
        /// A colour setting: the hex text box first and the colour swatch beside
        /// it. Clicking the swatch opens a picker with a slider per channel.
        /// </summary>
        private Edit ColorControl(Setting s, string label, string value)
        {
            Gui g = _gui;
            Edit edit = new Edit();
            Style style = g.Style;

            uint colour;
            if (!Col.TryParseHex(value, out colour))
            {
                // An unreadable value gives a white swatch and picker, while the box still shows
                // the text as it is.
                colour = Col.Rgba(255, 255, 255, 255);
            }

            float width = g.CalcItemWidth();
            float swatch = g.FrameHeight();

            g.BeginGroup();
            g.PushId(label);

            // The box and the swatch share one item's width.
            string hex = value ?? "";
            if (g.InputText("##hex", ref hex, "RRGGBBAA", InputTextFlags.AutoSelectAll, Math.Max(1f, width - swatch - style.ItemInnerSpacing.X)))
            {
                edit.Changed = true;
                edit.Value = hex.Trim();
            }

            g.SameLine(0f, style.ItemInnerSpacing.X);
            Vec2 swatchAt = g.GetCursorScreenPos();
            if (g.ColorButton("##swatch", colour, new Vec2(swatch, swatch)))
            {
                g.OpenPopup("##picker");
            }
            g.SetItemTooltip("#" + Col.ToHex(colour, true) + "\nClick to change.");

            // The picker sits directly under the swatch.
            Vec2 popupAt = new Vec2(swatchAt.X, swatchAt.Y + swatch + 2f);
            if (g.BeginPopup("##picker", popupAt))
            {
                g.PushItemWidth(14f * g.FontSize);
                double r = Col.R(colour);
                double gr = Col.G(colour);
                double b = Col.B(colour);
                double a = Col.A(colour);
                bool changedPicker = false;
                // Marks the setting as being dragged while a channel is, so the
                // colour is committed once when it's let go rather than every frame.
                bool Channel(string name, ref double v)
                {
                    // Channel is a local function, so it writes to the edit variable itself rather
                    // than to a copy of the struct. That is how Dragging and Released reach the
                    // Edit that ColorControl returns.
                    bool chan = g.SliderDouble(name, ref v, 0, 255, 0, true);
                    if (g.IsItemActive())
                    {
                        edit.Dragging = true;
                    }
                    if (g.IsItemDeactivated())
                    {
                        edit.Released = true;
                    }
                    return chan;
                }
                changedPicker |= Channel("R", ref r);
                changedPicker |= Channel("G", ref gr);
                changedPicker |= Channel("B", ref b);
                changedPicker |= Channel("A", ref a);
                g.PopItemWidth();
                if (changedPicker)
                {
                    edit.Changed = true;
                    // The channels are truncated to whole values, alpha included, and written with
                    // alpha.
                    edit.Value = Col.ToHex(Col.Rgba((int)r, (int)gr, (int)b, (int)a), true);
                }

                // the colour in hand
                g.ColorButton("##preview", Col.Rgba((int)r, (int)gr, (int)b, (int)a), new Vec2(14f * g.FontSize, g.FrameHeight()));
                g.EndPopup();
            }
            g.PopId();

            // the label after the pair
            g.SameLine(0f, style.ItemInnerSpacing.X);
            g.TextUnformatted(label);
            g.EndGroup();

            return edit;
        }

        /// <summary>
        /// One field per component (at least two) for a vector setting.
        /// </summary>
        private Edit VectorControl(Setting s, string label, string value)
        {
            Gui g = _gui;
            Style style = g.Style;
            Edit edit = new Edit();

            // At least two fields, even when the setting names fewer components.
            int n = Math.Max(2, s.VectorComponents);
            double[] parts;
            if (!ConfigSource.TryParseVector(value, n, out parts))
            {
                // An unreadable value shows as zeros in every field.
                parts = new double[n];
            }

            float width = g.CalcItemWidth();
            // Example: 300 px for three fields with 4 px spacing gives floor(292 / 3) = 97 px
            // each.
            float each = Math.Max(1f, (float)Math.Floor((width - style.ItemInnerSpacing.X * (n - 1)) / n));

            g.BeginGroup();
            g.PushId(label);
            for (int i = 0; i < n; i++)
            {
                if (i > 0)
                {
                    g.SameLine(0f, style.ItemInnerSpacing.X);
                }
                // Up to six decimals, always with a point, in any culture.
                string text = parts[i].ToString("0.######", CultureInfo.InvariantCulture);
                double v;
                // Text that doesn't parse changes nothing. The field is rebuilt from the stored
                // value on the next frame.
                if (g.InputText("##c" + i, ref text, null, InputTextFlags.AutoSelectAll | InputTextFlags.CharsNumeric, each) && Setting.TryNumber(text, out v))
                {
                    parts[i] = v;
                    edit.Changed = true;
                    // Every change writes the whole vector, not just the one field.
                    edit.Value = ConfigSource.FormatVector(parts);
                }
            }
            g.PopId();
            g.SameLine(0f, style.ItemInnerSpacing.X);
            g.TextUnformatted(label);
            g.EndGroup();
            return edit;
        }

        /// <summary>The per-setting context menu: reset it, or copy its value or its name.</summary>
        private void SettingContextMenu(ConfigSource src, Setting s)
        {
            Gui g = _gui;
            float width = 18f * g.FontSize;

            if (s.HasDefault && !s.Orphan && !s.ReadOnly)
            {
                if (g.Button(Icons.Undo + " Reset to default", new Vec2(width, 0)))
                {
                    if (!src.TrySetValue(s, s.DefaultText, false))
                    {
                        ShowMessage(s.DisplayName + ": " + s.LastError, true, 4);
                    }
                    g.CloseCurrentPopup();
                }
            }
            if (g.Button(Icons.Copy + " Copy value", new Vec2(width, 0)))
            {
                g.IO.SetClipboard(s.Value);
                g.CloseCurrentPopup();
            }
            if (g.Button(Icons.Copy + " Copy name ([" + s.Section + "] " + s.Key + ")", new Vec2(width, 0)))
            {
                // The label shows "[Section] Key", but the clipboard gets "Section.Key".
                g.IO.SetClipboard(s.Section + "." + s.Key);
                g.CloseCurrentPopup();
            }
        }

        /// <summary>
        /// The short form of a value the tooltips quote: 'empty', or 'none' for a
        /// key, when there's nothing, and a long value cut to 40 characters.
        /// </summary>
        private static string ShortValue(Setting s, string v)
        {
            if (v == null)
            {
                return "";
            }
            if (v.Length == 0)
            {
                return s.Control == ControlKind.Key ? "none" : "empty";
            }
            // Long values become 37 characters and "...", 40 in all. Null gives an empty string.
            return v.Length > 40 ? v.Substring(0, 37) + "..." : v;
        }

        /// <summary>The setting's tooltip: description, type, default and range or values, then its section and key.</summary>
        private string SettingTooltip(Setting s)
        {
            var text = new StringBuilder();
            if (s.Description.Length > 0)
            {
                text.Append(s.Description).Append("\n\n");
            }
            // An orphaned value gets only this note, without type, default or range.
            if (s.Orphan)
            {
                text.Append("This value is in the file, but the mod's current version doesn't use it (BepInEx keeps such values). It's edited as text.\n\n");
            }
            else
            {
                if (!string.IsNullOrEmpty(s.TypeName))
                {
                    text.Append("Type: ").Append(s.TypeName);
                }
                if (s.HasDefault)
                {
                    text.Append("    Default: ").Append(ShortValue(s, s.DefaultText));
                }
                if (s.Control == ControlKind.Slider)
                {
                    text.Append("    Range: ").Append(TomlText.FormatNumber(s.Min, s.IsInteger, 10)).Append(" to ").Append(TomlText.FormatNumber(s.Max, s.IsInteger, 10));
                }
                else if (s.Options != null)
                {
                    // Values are listed only for combos and flags.
                    if (s.Control == ControlKind.Combo || s.Control == ControlKind.Flags)
                    {
                        text.Append("\nValues: ").Append(string.Join(", ", s.Options)).Append(s.Control == ControlKind.Flags ? " (more than one can be on)" : "");
                    }
                }
                text.Append("\n");
                if (s.Control == ControlKind.Slider)
                {
                    text.Append("Ctrl+click the slider to type a value.\n");
                }
            }
            text.Append('[').Append(s.Section).Append("] ").Append(s.Key).Append('\n');
            text.Append(ControlMapper.Describe(s.Hint));
            if (s.ReadOnly)
            {
                text.Append("\nThe mod marks this setting read-only.");
            }
            return text.ToString();
        }

        /// <summary>What DrawControl reports about one frame on a setting's widget.</summary>
        private struct Edit
        {
            /// <summary>
            /// A default Edit means no change. Dragging and Released are set only by ColorControl's
            /// channels.
            /// </summary>
            public bool Changed;
            public string Value;
            public bool Dragging;
            public bool Released;
        }
    }
}
