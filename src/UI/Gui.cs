/*
 * Runs an immediate-mode widget context: the host sets a font once, then each frame fills IO,
 * calls NewFrame, issues window, popup and widget calls, and ends with Render, which returns the
 * frame's DrawData. Every widget is identified by a hash of its label chained onto a stack of
 * parent ids. At most one item is "active" at a time, and it stays active only while its widget
 * keeps calling KeepAliveId each frame. Window hover is decided at NewFrame from the window
 * rectangles of the previous frame, and content sizes measured at End* feed the next frame's
 * scroll range and auto-sizing. Draw lists are pooled and handed back to the pool at the next
 * NewFrame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ReConfig.UI.Fonts;

namespace ReConfig.UI
{
    //=============================================================================
    //  CONTEXT
    //=============================================================================
    public sealed class Gui
    {
        /// <summary>
        /// Set through SetFont, and NewFrame throws while it is null; FontSize, FrameHeight and
        /// every text measurement read it.
        /// </summary>
        public Font Font { get; private set; }
        public FontAtlas Atlas { get; }
        /// <summary>
        /// Mutated in place by BeginDisabled (Alpha), PushColor and SmallButton, each of which
        /// restores the values it changed.
        /// </summary>
        public readonly Style Style = new Style();
        /// <summary>
        /// The host writes per-frame input here before NewFrame; Render sets WantTextInput and then
        /// calls IO.EndOfFrameReset.
        /// </summary>
        public readonly GuiIO IO = new GuiIO();

        public float FontSize => Font.Size;

        // Per-frame state
        public int FrameCount { get; private set; }
        /// <summary>
        /// Accumulated from IO.DeltaTime in NewFrame; the double-click test compares it against the
        /// stored time of the previous click.
        /// </summary>
        public double Time { get; private set; }
        /// <summary>
        /// Zero whenever either the current or the previous position is the off-screen marker;
        /// HorizontalSplitter returns its Y component while the splitter is being dragged.
        /// </summary>
        public Vec2 MouseDelta { get; private set; }
        /// <summary>
        /// Reset to 0 at every NewFrame and set again by ItemHoverable for whichever item claims
        /// the mouse during the frame.
        /// </summary>
        public uint HoveredId { get; private set; }
        /// <summary>
        /// 0 means no active item. While it is nonzero, ItemHoverable and ItemAdd refuse hover to
        /// every other id, so a drag keeps its target even when the mouse passes over other items.
        /// </summary>
        public uint ActiveId { get; private set; }
        /// <summary>
        /// Describe the most recent item passed to ItemAdd, or the group closed by EndGroup; the
        /// IsItem* queries and MarkItemEdited callers read them.
        /// </summary>
        public uint LastItemId { get; private set; }
        public RectF LastItemRect { get; private set; }
        /// <summary>
        /// One instance reused for the whole lifetime; Render clears it and refills it with this
        /// frame's lists.
        /// </summary>
        public readonly DrawData DrawData = new DrawData();

        /// <summary>
        /// Indexed by mouse button 0..2. Holds last frame's IO.MouseDown so that NewFrame can
        /// derive press and release edges.
        /// </summary>
        private readonly bool[] _mouseDownPrev = new bool[3];
        /// <summary>
        /// Held time per button: -1 while up, 0 on the frame the button goes down, then growing by
        /// DeltaTime; the Prev copy lets IsMouseClicked count repeat ticks between two frames.
        /// </summary>
        private readonly float[] _mouseDownDuration = { -1, -1, -1 };
        private readonly float[] _mouseDownDurationPrev = { -1, -1, -1 };
        /// <summary>
        /// Time and position of the last single click per button, used to decide whether the next
        /// click is a double click.
        /// </summary>
        private readonly double[] _mouseClickedTime = { -10, -10, -10 };
        private readonly Vec2[] _mouseClickedPos = new Vec2[3];
        /// <summary>
        /// Edge flags rebuilt on every NewFrame; they are public arrays, so widgets index them
        /// directly by button number.
        /// </summary>
        public readonly bool[] MouseClicked = new bool[3];
        public readonly bool[] MouseReleased = new bool[3];
        public readonly bool[] MouseDoubleClicked = new bool[3];
        /// <summary>
        /// Starts at the off-screen marker, so the first frame produces a zero MouseDelta instead
        /// of a jump from the origin.
        /// </summary>
        private Vec2 _mousePosPrev = new Vec2(-10000, -10000);
        /// <summary>
        /// Held time for each key currently down: 0 on the frame it goes down, then growing;
        /// released keys are removed. The Prev copy is last frame's snapshot, used for key repeat.
        /// </summary>
        private readonly Dictionary<GuiKey, float> _keyDownDuration = new Dictionary<GuiKey, float>();
        private readonly Dictionary<GuiKey, float> _keyDownDurationPrev = new Dictionary<GuiKey, float>();

        // Identity / windows
        private readonly Dictionary<uint, Window> _windows = new Dictionary<uint, Window>();
        /// <summary>
        /// Begin calls push and End calls pop; _current is always the top entry, or null outside
        /// any window.
        /// </summary>
        private readonly List<Window> _windowStack = new List<Window>();
        private Window _current;
        /// <summary>
        /// _hoveredRoot is the top-level window under the mouse, and _hoveredWindow is the deepest
        /// child inside it; both come from the previous frame's rectangles.
        /// </summary>
        private Window _hoveredWindow;
        private Window _hoveredRoot;
        /// <summary>
        /// Roots in begin order. Render draws them in this order, and the next NewFrame searches
        /// them in reverse, so the window begun last is both drawn on top and hovered first.
        /// </summary>
        private readonly List<Window> _rootsThisFrame = new List<Window>();
        private List<Window> _rootsPrevFrame = new List<Window>();
        /// <summary>
        /// Set when a click dismissed every popup; it disables window hover and item interaction
        /// for the rest of the frame.
        /// </summary>
        private bool _blockInputThisFrame;
        /// <summary>
        /// Set by StartTextEdit and KeyBox and cleared by ClearActiveId; Render reports text input
        /// only while it still equals ActiveId.
        /// </summary>
        private uint _keyboardOwner; // InputText with ongoing edits owns keyboard text events

        // Popups
        private readonly List<PopupRef> _openPopups = new List<PopupRef>();
        /// <summary>
        /// Ids of popups currently between BeginPopup and EndPopup, innermost last;
        /// CloseCurrentPopup and OpenPopup use its depth.
        /// </summary>
        private readonly List<uint> _beginPopupStack = new List<uint>();

        // IDs
        private readonly List<uint> _idStack = new List<uint>();
        /// <summary>
        /// Per-id values that persist across frames and are never cleared; tree nodes keep their
        /// open state in the bool table.
        /// </summary>
        private readonly Dictionary<uint, bool> _boolStorage = new Dictionary<uint, bool>();
        private readonly Dictionary<uint, float> _floatStorage = new Dictionary<uint, float>();

        // Item state
        private float _nextItemWidth = float.NaN;
        /// <summary>
        /// One-shot open state, consumed by the next TreeNodeBehavior call.
        /// </summary>
        private bool? _nextItemOpen;
        /// <summary>
        /// One entry per BeginDisabled call, recording whether that call actually disabled
        /// anything, so EndDisabled undoes exactly what its partner did.
        /// </summary>
        private readonly List<bool> _disabledStack = new List<bool>();
        private int _disabledDepth;
        /// <summary>
        /// Style.Alpha as it was before the outermost disabling BeginDisabled dimmed it.
        /// </summary>
        private float _disabledAlphaBackup;

        // Draw lists pooling
        private readonly List<DrawList> _freeLists = new List<DrawList>();
        private readonly List<DrawList> _usedLists = new List<DrawList>();
        private DrawList _foregroundList;
        /// <summary>
        /// Frame in which _foregroundList was rented; a list from an earlier frame is neither drawn
        /// nor handed out again as the foreground list.
        /// </summary>
        private int _foregroundFrame = -1;

        /// <summary>
        /// Only stores the atlas; SetFont must still be called before the first NewFrame.
        /// </summary>
        public Gui(FontAtlas atlas) { Atlas = atlas; }

        public void SetFont(Font font) { Font = font; }

        //-------------------------------------------------------------------------
        //  FRAME
        //-------------------------------------------------------------------------
        public void NewFrame()
        {
            // Every layout and text call depends on the font, so the frame refuses to start
            // without one.
            if (Font == null) throw new InvalidOperationException("SetFont before NewFrame");
            FrameCount++;
            Time += IO.DeltaTime;
            MouseDelta = IsMousePosValid(IO.MousePos) && IsMousePosValid(_mousePosPrev)
                ? IO.MousePos - _mousePosPrev : Vec2.Zero;
            // Motion above half a pixel on either axis restarts the stationary timer that
            // IsItemHoveredForTooltip waits on.
            if (Math.Abs(MouseDelta.X) > 0.5f || Math.Abs(MouseDelta.Y) > 0.5f)
                _mouseStationaryTimer = 0f;
            else
                _mouseStationaryTimer += IO.DeltaTime;
            _mousePosPrev = IO.MousePos;

            // Mouse state
            for (int b = 0; b < 3; b++)
            {
                bool down = IO.MouseDown[b];
                // Edges compare against last frame: for example, up last frame and down now gives
                // Clicked for this frame only, and the reverse gives Released.
                MouseClicked[b] = down && !_mouseDownPrev[b];
                MouseReleased[b] = !down && _mouseDownPrev[b];
                _mouseDownDurationPrev[b] = _mouseDownDuration[b];
                // Trace: the frame the button goes down gives 0; the next frame, with DeltaTime
                // 0.016, gives 0.016; release gives -1. The previous value is saved first, for
                // repeat counting.
                _mouseDownDuration[b] = down ? (_mouseDownDuration[b] < 0 ? 0 : _mouseDownDuration[b] + IO.DeltaTime) : -1;
                MouseDoubleClicked[b] = false;
                // A double click needs this press within IO.MouseDoubleClickTime of the stored
                // click and within MouseDoubleClickMaxDist of its position; the distance is
                // compared squared to avoid a square root.
                if (MouseClicked[b])
                {
                    var d = IO.MousePos - _mouseClickedPos[b];
                    if (Time - _mouseClickedTime[b] < IO.MouseDoubleClickTime &&
                        d.X * d.X + d.Y * d.Y < IO.MouseDoubleClickMaxDist * IO.MouseDoubleClickMaxDist)
                    {
                        MouseDoubleClicked[b] = true;
                        // After a double click the stored time is moved far into the past, so the
                        // next click is measured as a fresh first click rather than pairing with
                        // this one.
                        _mouseClickedTime[b] = -10;
                    }
                    else
                    {
                        _mouseClickedTime[b] = Time;
                    }
                    _mouseClickedPos[b] = IO.MousePos;
                }
                _mouseDownPrev[b] = down;
            }

            // Keys
            _keyDownDurationPrev.Clear();
            foreach (var kv in _keyDownDuration) _keyDownDurationPrev[kv.Key] = kv.Value;
            // Iterates a copy of the keys, because removing entries from a Dictionary while
            // enumerating its Keys throws.
            foreach (var k in new List<GuiKey>(_keyDownDuration.Keys))
                if (!IO.KeysDown.Contains(k)) _keyDownDuration.Remove(k);
            foreach (var k in IO.KeysDown)
            {
                float t;
                // A newly held key starts at 0, which IsKeyPressed reads as the press frame; keys
                // already held add this frame's DeltaTime.
                _keyDownDuration[k] = _keyDownDuration.TryGetValue(k, out t) ? t + IO.DeltaTime : 0f;
            }

            // Hover tracking
            if (HoveredId != 0 && HoveredId == _hoveredIdPrevFrame) _hoveredIdTimer += IO.DeltaTime;
            else _hoveredIdTimer = 0;
            // HoveredId is cleared after its timer is updated; items set it again during this
            // frame as they are submitted.
            _hoveredIdPrevFrame = HoveredId;
            HoveredId = 0;
            _activeIdPrevFrame = ActiveId;
            // Cleared each frame; the widget owning ActiveId must call KeepAliveId, directly or
            // through ItemAdd, before Render, or Render drops the active id.
            _activeIdIsAlive = false;
            _activeIdJustActivated = false;

            // Last frame's roots, with the Rects they had then, become the candidates for this
            // frame's hover search.
            _rootsPrevFrame = new List<Window>(_rootsThisFrame);
            _rootsThisFrame.Clear();
            _blockInputThisFrame = false;

            // First pass: find hovered window (based on last frame rects) for popup closing
            UpdateHoveredWindow();

            // Close popups on outside click
            if (MouseClicked[0] || MouseClicked[1])
            {
                if (_openPopups.Count > 0)
                {
                    // Searches from the innermost popup outward for the one under the mouse; -1
                    // means the click landed outside every open popup.
                    int focusedIdx = -1;
                    for (int i = _openPopups.Count - 1; i >= 0; i--)
                    {
                        var w = _openPopups[i].Window;
                        if (w != null && _hoveredRoot == w) { focusedIdx = i; break; }
                    }
                    // Closes every popup above the hovered one. Example: open [A, B, C] with B
                    // under the mouse gives focusedIdx 1, and only C is removed; a click outside
                    // all three removes all of them.
                    if (focusedIdx < _openPopups.Count - 1)
                    {
                        _openPopups.RemoveRange(focusedIdx + 1, _openPopups.Count - (focusedIdx + 1));
                        if (focusedIdx < 0)
                        {
                            // Blocking input stops the click that dismissed the popups from also
                            // activating the item under it; with the flag set, the following
                            // UpdateHoveredWindow leaves no window hovered.
                            _blockInputThisFrame = true;
                            // Recompute hover now that the popup is gone
                            UpdateHoveredWindow();
                        }
                    }
                }
            }

            // Recycle draw lists
            _freeLists.AddRange(_usedLists);
            // Lists from last frame return to the pool; no caller may hold on to a list across
            // NewFrame.
            _usedLists.Clear();

            // Reset stacks
            _idStack.Clear();
            // The id stack is rebuilt from a fixed root seed each frame, which also discards any
            // PushId left unbalanced by the previous frame.
            _idStack.Add(2654435769u);
            _pendingTooltip = null;
            // Restores alpha when the previous frame ended inside BeginDisabled without the
            // matching EndDisabled.
            if (_disabledDepth > 0) Style.Alpha = _disabledAlphaBackup;
            _disabledDepth = 0;
            _disabledStack.Clear();
            LastItemId = 0;

            // Based on last frame's rectangles, this tells the host whether the mouse is over any
            // GUI window.
            IO.WantCaptureMouse = _hoveredRoot != null;
        }

        /// <summary>
        /// Coordinates at or below -9000 mark "no mouse position", such as the initial -10000.
        /// </summary>
        private static bool IsMousePosValid(Vec2 p) { return p.X > -9000 && p.Y > -9000; }

        /// <summary>
        /// Tries last frame's roots from the most recently begun, which is drawn on top, downward.
        /// It skips NoInputs and hidden windows and, while any popup is open, every window that is
        /// not an open popup. The first window whose Rect contains the mouse becomes the hovered
        /// root.
        /// </summary>
        private void UpdateHoveredWindow()
        {
            _hoveredWindow = null;
            _hoveredRoot = null;
            if (_blockInputThisFrame) return;
            Vec2 mouse = IO.MousePos;
            for (int i = _rootsPrevFrame.Count - 1; i >= 0; i--)
            {
                var w = _rootsPrevFrame[i];
                // Hidden windows, such as auto-sized windows and popups in their first frame,
                // cannot be hovered.
                if ((w.Flags & WindowFlags.NoInputs) != 0 || w.Hidden) continue;
                if (_openPopups.Count > 0 && !IsOpenPopupWindow(w)) continue;
                if (w.Rect.Contains(mouse))
                {
                    _hoveredRoot = w;
                    _hoveredWindow = DeepestChildAt(w, mouse);
                    break;
                }
            }
        }

        private bool IsOpenPopupWindow(Window w)
        {
            foreach (var p in _openPopups) if (p.Window == w) return true;
            return false;
        }
        /// <summary>
        /// Runs from NewFrame before any window is begun again, so ChildrenThisFrame still lists
        /// last frame's children. It descends into the last-begun child whose visible area, either
        /// its ClipRect or its Rect cut to this window's ClipRect, contains the mouse, and returns
        /// w when none does.
        /// </summary>
        private static Window DeepestChildAt(Window w, Vec2 mouse)
        {
            for (int i = w.ChildrenThisFrame.Count - 1; i >= 0; i--)
            {
                var c = w.ChildrenThisFrame[i];
                if (c.ClipRect.Contains(mouse) || c.Rect.Intersect(w.ClipRect).Contains(mouse))
                    return DeepestChildAt(c, mouse);
            }
            return w;
        }

        //-------------------------------------------------------------------------
        //  RENDER
        //-------------------------------------------------------------------------
        public DrawData Render()
        {
            // The tooltip is begun here, after every user window, so it is the last root and is
            // drawn above all of them.
            if (_pendingTooltip != null)
            {
                DrawTooltipWindow(_pendingTooltip);
            }
            // An active id whose widget was not submitted this frame, and so was never kept alive,
            // is released here.
            if (ActiveId != 0 && !_activeIdIsAlive) ClearActiveId();
            // popups that weren't begun this frame auto-close
            for (int i = _openPopups.Count - 1; i >= 0; i--)
            {
                var p = _openPopups[i];
                // A popup survives only if it was opened this frame or its window was begun this
                // frame, so OpenPopup gives one frame of grace before BeginPopup must follow.
                if (p.OpenFrame < FrameCount && (p.Window == null || p.Window.LastFrameActive != FrameCount))
                    _openPopups.RemoveAt(i);
            }

            DrawData.Clear();
            DrawData.Atlas = Atlas;
            // Each root adds its background list and then its content list, in begin order, so
            // later roots paint over earlier ones. Child windows draw into their root's Dl and
            // need no entry of their own.
            for (int i = 0; i < _rootsThisFrame.Count; i++)
            {
                var w = _rootsThisFrame[i];
                if (w.Hidden) continue;
                DrawData.Append(w.BgDl);
                DrawData.Append(w.Dl);
            }
            // The foreground list is drawn only if it was rented this frame, and it is appended
            // last so it covers every window.
            if (_foregroundList != null && _foregroundFrame == FrameCount) DrawData.Append(_foregroundList);

            // Text input is reported only while the item that took the keyboard is still the
            // active item.
            IO.WantTextInput = _keyboardOwner != 0 && _keyboardOwner == ActiveId;
            IO.EndOfFrameReset();
            return DrawData;
        }

        //-------------------------------------------------------------------------
        //  DRAW LIST POOL
        //-------------------------------------------------------------------------
        private DrawList RentList()
        {
            DrawList list;
            // Reuses the most recently freed list; a new list is allocated only when the pool is
            // empty.
            if (_freeLists.Count > 0) { list = _freeLists[_freeLists.Count - 1]; _freeLists.RemoveAt(_freeLists.Count - 1); }
            else list = new DrawList();
            // Every rented list starts empty, clipped to the whole display.
            list.Reset(Atlas, new RectF(0, 0, IO.DisplaySize.X, IO.DisplaySize.Y));
            _usedLists.Add(list);
            return list;
        }

        //-------------------------------------------------------------------------
        //  INPUT QUERIES
        //-------------------------------------------------------------------------
        public bool IsMouseDown(int b) { return IO.MouseDown[b]; }
        /// <summary>
        /// With repeat set, a held button also returns true on each frame where its held time
        /// crosses another repeat interval, counted by RepeatAmount from the previous and current
        /// durations.
        /// </summary>
        public bool IsMouseClicked(int b, bool repeat = false)
        {
            if (MouseClicked[b]) return true;
            if (!repeat || !IO.MouseDown[b]) return false;
            return RepeatAmount(_mouseDownDurationPrev[b], _mouseDownDuration[b]) > 0;
        }

        public bool IsMouseHoveringRect(RectF r) { return r.Contains(IO.MousePos); }

        public bool IsKeyDown(GuiKey k) { return IO.KeysDown.Contains(k); }
        /// <summary>
        /// True on the press frame, when the held time is exactly 0. With repeat set, it is also
        /// true on later frames that cross a repeat tick; a key with no previous entry counts as
        /// -1, which yields no repeat.
        /// </summary>
        public bool IsKeyPressed(GuiKey k, bool repeat = true)
        {
            float t;
            if (!_keyDownDuration.TryGetValue(k, out t)) return false;
            if (t == 0f) return true;
            if (!repeat) return false;
            float tPrev = _keyDownDurationPrev.TryGetValue(k, out var tp) ? tp : -1;
            return RepeatAmount(tPrev, t) > 0;
        }

        /// <summary>
        /// Counts repeat ticks between tPrev and t. Example with delay 0.25 and rate 0.05: tPrev
        /// 0.24 and t 0.26 give count -1 and (int)(0.01/0.05) = 0, so the result is 1, the first
        /// repeat. tPrev 0.31 and t 0.33 give 1 - 1 = 0.
        /// </summary>
        private int RepeatAmount(float tPrev, float t)
        {
            float delay = IO.KeyRepeatDelay, rate = IO.KeyRepeatRate;
            if (t == 0f) return 1;
            if (tPrev < 0f || t <= delay) return 0;
            int count = tPrev < delay ? -1 : (int)((tPrev - delay) / rate);
            return (int)((t - delay) / rate) - count;
        }

        //-------------------------------------------------------------------------
        //  IDS
        //-------------------------------------------------------------------------
        public uint GetId(string label) { return Hash(label, _idStack[_idStack.Count - 1]); }
        public uint GetId(int n) { return HashInt(n, _idStack[_idStack.Count - 1]); }
        /// <summary>
        /// Must be paired with PopId; later ids chain from the top of the stack, so an unbalanced
        /// push changes the id of every widget submitted after it.
        /// </summary>
        public void PushId(string s) { _idStack.Add(GetId(s)); }
        public void PushId(int n) { _idStack.Add(GetId(n)); }
        public void PopId() { _idStack.RemoveAt(_idStack.Count - 1); }

        /// <summary>
        /// An FNV-1a-style hash over UTF-16 chars, with the parent id folded into the starting
        /// value. When "###" is present, hashing starts at it, so "Save###b" and "Load###b" get the
        /// same id. A plain "##" suffix is still hashed, so it only separates ids. A result of 0
        /// becomes 1, because 0 means "no id".
        /// </summary>
        private static uint Hash(string s, uint seed)
        {
            int start = 0;
            int hash = s.IndexOf("###", StringComparison.Ordinal);
            if (hash >= 0) start = hash;
            uint h = 2166136261u ^ seed;
            for (int i = start; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
            return h == 0 ? 1u : h;
        }
        private static uint HashInt(int n, uint seed)
        {
            uint h = 2166136261u ^ seed;
            // Hashes the integer's four bytes from least to most significant, seeded from the top
            // of the id stack the same way as string ids.
            for (int i = 0; i < 4; i++) { h ^= (uint)((n >> (i * 8)) & 0xFF); h *= 16777619u; }
            return h == 0 ? 1u : h;
        }

        // Strip text after "##".
        public static string LabelText(string label)
        {
            // Example: "Name##x" shows "Name", and "###id" shows an empty label, because the
            // search for "##" matches at index 0.
            int i = label.IndexOf("##", StringComparison.Ordinal);
            return i >= 0 ? label.Substring(0, i) : label;
        }

        //-------------------------------------------------------------------------
        //  STORAGE
        //-------------------------------------------------------------------------
        public bool GetBool(uint id, bool def) { bool v; return _boolStorage.TryGetValue(id, out v) ? v : def; }
        public void SetBool(uint id, bool v) { _boolStorage[id] = v; }
        public float GetFloat(uint id, float def) { float v; return _floatStorage.TryGetValue(id, out v) ? v : def; }
        public void SetFloat(uint id, float v) { _floatStorage[id] = v; }

        //-------------------------------------------------------------------------
        //  ACTIVE ID / ITEM REGISTRATION
        //-------------------------------------------------------------------------
        public void SetActiveId(uint id) { ActiveId = id; _activeIdJustActivated = true; _activeIdIsAlive = true; _activeIdWindow = _current; }
        /// <summary>
        /// Releasing the active id also gives up keyboard ownership, so WantTextInput drops at the
        /// next Render.
        /// </summary>
        public void ClearActiveId() { ActiveId = 0; _activeIdWindow = null; _keyboardOwner = 0; }
        /// <summary>
        /// Only the current owner can keep ActiveId alive; calls for any other id do nothing.
        /// </summary>
        public void KeepAliveId(uint id) { if (ActiveId == id) _activeIdIsAlive = true; }
        public bool IsActiveIdJustActivated { get { return _activeIdJustActivated; } }

        /// <summary>
        /// Sets the flag read by IsItemEdited and marks every enclosing group of the current
        /// window, so EndGroup reports the edit; the id argument is not used.
        /// </summary>
        public void MarkItemEdited(uint id)
        {
            _lastItemEdited = true;
            foreach (var g in _current.GroupStack) g.Edited = true;
        }
        public bool IsItemHovered()
        {
            return _lastItemHovered;
        }

        /// <summary>
        /// Uses raw hover, so disabled items still show tooltips. It refuses while another item is
        /// active, and waits until the mouse has been still for Style.HoverStationaryDelay.
        /// </summary>
        public bool IsItemHoveredForTooltip()
        {
            if (!_lastItemHoveredRaw) return false;
            if (ActiveId != 0 && ActiveId != LastItemId) return false;
            if (_mouseStationaryTimer < Style.HoverStationaryDelay) return false;
            return true;
        }

        public bool IsItemActive() { return LastItemId != 0 && ActiveId == LastItemId; }
        public bool IsItemEdited() { return _lastItemEdited; }
        public bool IsItemClicked(int button = 0) { return _lastItemHovered && MouseClicked[button]; }
        /// <summary>
        /// True on the frame an item stops being active: it was ActiveId last frame and no longer
        /// is.
        /// </summary>
        public bool IsItemDeactivated() { return LastItemId != 0 && _activeIdPrevFrame == LastItemId && ActiveId != LastItemId; }
        public bool IsAnyItemActive { get { return ActiveId != 0; } }
        /// <summary>
        /// Compares roots, so hovering any child of the current window's root, or the root itself,
        /// counts.
        /// </summary>
        public bool IsWindowHovered() { return _hoveredWindow != null && _current != null && _hoveredWindow.Root == _current.Root; }
        public bool IsAnyWindowHovered { get { return _hoveredRoot != null; } }

        /// <summary>True if the item is hovered and can be interacted with.</summary>
        internal bool ItemHoverable(RectF bb, uint id)
        {
            if (_blockInputThisFrame) return false;
            // Only the window picked by UpdateHoveredWindow can hover items, so items hidden under
            // an overlapping window or popup do not respond.
            if (_hoveredWindow != _current) return false;
            // The item rect is cut to the window's clip rect first, so parts scrolled out of view
            // or under the scrollbar column ignore the mouse.
            if (!bb.Intersect(_current.ClipRect).Contains(IO.MousePos)) return false;
            if (ActiveId != 0 && ActiveId != id) return false;
            if (_disabledDepth > 0) return false;
            if (id != 0) HoveredId = id;
            return true;
        }

        /// <summary>
        /// The same hit test as ItemHoverable, without the active-id and disabled checks and
        /// without setting HoveredId; tooltip and context-menu checks use it.
        /// </summary>
        private bool ItemHoveredRaw(RectF bb)
        {
            if (_blockInputThisFrame) return false;
            if (_hoveredWindow != _current) return false;
            return bb.Intersect(_current.ClipRect).Contains(IO.MousePos);
        }

        /// <summary>
        /// Records the item as LastItem, computes its hover state, keeps its active id alive, and
        /// feeds hover, active and deactivation state to every enclosing group. Every widget calls
        /// it right after ItemSize.
        /// </summary>
        internal bool ItemAdd(RectF bb, uint id)
        {
            LastItemId = id; LastItemRect = bb; _lastItemEdited = false;
            _lastItemHoveredRaw = ItemHoveredRaw(bb);
            _lastItemHovered = _lastItemHoveredRaw && (ActiveId == 0 || ActiveId == id) && _disabledDepth == 0;
            // Items with id 0, such as text, dummies and child frames, only add hover to groups.
            if (id != 0)
            {
                KeepAliveId(id);
                // Propagate to group accumulators
                foreach (var g in _current.GroupStack)
                {
                    if (_lastItemHovered) g.Hovered = true;
                    if (ActiveId == id) g.Active = true;
                    // Marks groups whose item was active last frame and is not active now, which
                    // EndGroup reports as Deactivated.
                    if (_activeIdPrevFrame == id && ActiveId != id) g.Deactivated = true;
                }
            }
            else if (_lastItemHovered)
            {
                foreach (var g in _current.GroupStack) g.Hovered = true;
            }
            // Visible if overlaps clip rect (used by some renderers to skip).
            return bb.Overlaps(_current.ClipRect) || (id != 0 && (id == ActiveId || id == _activeIdPrevFrame));
        }

        /// <summary>
        /// Run after a widget's behavior may have changed ActiveId. For example, a click that just
        /// activated the item sets ActivatedThisFrame on the enclosing groups, which ItemAdd could
        /// not yet know.
        /// </summary>
        internal void ItemUpdateStatus(uint id)
        {
            _lastItemHovered = _lastItemHoveredRaw && (ActiveId == 0 || ActiveId == id) && _disabledDepth == 0;
            foreach (var g in _current.GroupStack)
            {
                if (ActiveId == id && id != 0) { g.Active = true; if (_activeIdJustActivated) g.ActivatedThisFrame = true; }
                if (_lastItemHovered) g.Hovered = true;
            }
        }

        [Flags]
        public enum ButtonFlags { None = 0, PressedOnClick = 1 << 0, Repeat = 1 << 1, MouseRight = 1 << 2, AllowOverlap = 1 << 3 }

        /// <summary>
        /// Turns hover and mouse edges into press and hold state for one item. A press on the item
        /// makes it active; while active it is held as long as the button stays down, and release
        /// clears the active id.
        /// </summary>
        internal bool ButtonBehavior(RectF bb, uint id, out bool hovered, out bool held, ButtonFlags flags = ButtonFlags.None)
        {
            // MouseRight switches to button index 1; otherwise button 0 is used.
            int btn = (flags & ButtonFlags.MouseRight) != 0 ? 1 : 0;
            hovered = ItemHoverable(bb, id);
            bool pressed = false;
            if (hovered && MouseClicked[btn])
            {
                SetActiveId(id);
                // The mouse offset inside the item at the moment of the click, stored for callers
                // that drag relative to the grab point.
                ActiveIdClickOffset = IO.MousePos - bb.Min;
                if ((flags & ButtonFlags.PressedOnClick) != 0 || (flags & ButtonFlags.Repeat) != 0) pressed = true;
            }
            // With Repeat, further presses come from the repeat timer while the item is held and
            // hovered; the click frame is excluded because it already set pressed.
            if ((flags & ButtonFlags.Repeat) != 0 && ActiveId == id && !MouseClicked[btn] && hovered)
                if (IsMouseClicked(btn, true)) pressed = true;

            held = false;
            if (ActiveId == id)
            {
                if (IO.MouseDown[btn])
                {
                    held = true;
                }
                else
                {
                    // In the default mode the press fires on release and only while still hovered,
                    // so releasing outside the item cancels it.
                    if (hovered && (flags & (ButtonFlags.Repeat | ButtonFlags.PressedOnClick)) == 0) pressed = true;
                    ClearActiveId();
                }
            }
            ItemUpdateStatus(id);
            return pressed;
        }

        //-------------------------------------------------------------------------
        //  WINDOWS
        //-------------------------------------------------------------------------
        private Window GetOrCreateWindow(string name, uint id, WindowFlags flags)
        {
            // Windows persist by id across frames, keeping scroll position and measured content
            // size; flags are overwritten on every Begin.
            Window w;
            if (!_windows.TryGetValue(id, out w))
            {
                w = new Window { Id = id, Name = name, FirstFrame = FrameCount };
                _windows[id] = w;
            }
            w.Flags = flags;
            return w;
        }

        /// <summary>Begin a top-level (or auto-resize embedded) window that renders into its own draw list.</summary>
        public void BeginWindow(string name, RectF rect, WindowFlags flags = WindowFlags.None, Vec2? padding = null)
        {
            // Seeded with a constant rather than the id stack, so a given name always reaches the
            // same window, wherever it is begun.
            uint id = Hash(name, 1374496523u);
            Window w = GetOrCreateWindow(name, id, flags);
            w.Parent = null; w.Root = w;
            w.Padding = padding ?? Style.WindowPadding;
            w.MaxHeight = float.MaxValue;
            w.Hidden = false;

            if ((flags & WindowFlags.AutoResize) != 0)
            {
                // Size from previous content size; hide for one frame when first seen.
                w.Hidden = w.LastFrameActive < FrameCount - 1;
                var cs = w.ContentSize + w.Padding * 2;
                // The height becomes the content height and the width grows to fit. Example:
                // ContentSize (180, 90) with padding (8, 8) and a requested width of 150 gives
                // width 196 and height 106.
                rect = new RectF(rect.X0, rect.Y0, rect.X0 + Math.Max(rect.Width, cs.X), rect.Y0 + cs.Y);
            }

            BeginRootCommon(w, rect);
        }

        /// <summary>
        /// Shared start of root windows, popups and tooltips. The order matters: Rect is needed by
        /// the layout, the layout produces the ClipRect that the background and clip push use, and
        /// the window becomes _current only once it is fully set up.
        /// </summary>
        private void BeginRootCommon(Window w, RectF rect)
        {
            w.Rect = rect;
            w.Dl = RentList();
            w.BgDl = RentList();
            w.LastFrameActive = FrameCount;
            w.ChildrenThisFrame.Clear();
            // Order is the window's position among this frame's roots, which is also its draw
            // order.
            w.Order = _rootsThisFrame.Count;
            _rootsThisFrame.Add(w);

            SetupWindowLayout(w);
            DrawWindowBackground(w);
            // Content is clipped to ClipRect; EndWindow pops this clip before drawing the
            // scrollbar outside it.
            w.Dl.PushClipRect(w.ClipRect, false);

            _windowStack.Add(w);
            _current = w;
            // Pushes the window id, so widget ids are scoped to this window; EndWindow pops it.
            _idStack.Add(w.Id);
        }

        /// <summary>
        /// Runs at every Begin and uses the content height measured at the previous End to set the
        /// scroll range, the clip and work rectangles, and the cursor start for this frame.
        /// </summary>
        private void SetupWindowLayout(Window w)
        {
            // Children with a background use ChildBorderSize, popups and tooltips use
            // PopupBorderSize, and other roots have no border inset.
            float borderSize = (w.Flags & WindowFlags.Child) != 0
                ? ((w.Flags & WindowFlags.NoBackground) != 0 ? 0 : Style.ChildBorderSize)
                : ((w.Flags & (WindowFlags.Popup | WindowFlags.Tooltip)) != 0 ? Style.PopupBorderSize : 0);

            // Scroll max from previously measured content height
            w.ScrollMaxY = Math.Max(0, w.ContentHeight + w.Padding.Y * 2 - w.Rect.Height);
            // Example: ContentHeight 500, padding Y 8 and rect height 300 give ScrollMaxY 500 + 16
            // - 300 = 216, so a scrollbar appears unless NoScrollbar is set.
            w.HasScrollbar = (w.Flags & WindowFlags.NoScrollbar) == 0 && w.ScrollMaxY > 0;
            // A pending ScrollTargetY from the wheel, the scrollbar or SetScrollY is applied once,
            // then clamped to [0, ScrollMaxY] and rounded to a whole pixel.
            if (w.ScrollTargetY != null) { w.ScrollY = w.ScrollTargetY.Value; w.ScrollTargetY = null; }
            if (w.ScrollY > w.ScrollMaxY) w.ScrollY = w.ScrollMaxY;
            if (w.ScrollY < 0) w.ScrollY = 0;
            w.ScrollY = (float)Math.Round(w.ScrollY);

            float scrW = w.HasScrollbar ? Style.ScrollbarSize : 0;
            // InnerRect excludes the border and the scrollbar column on the right.
            w.InnerRect = new RectF(w.Rect.X0 + borderSize, w.Rect.Y0 + borderSize,
                                    w.Rect.X1 - borderSize - scrW, w.Rect.Y1 - borderSize);

            // The clip extends half the horizontal padding past the content. Example: padding X 8
            // and border 1 give a margin of floor(4) - 1 = 3 on each side, or on the left only
            // when a scrollbar is present.
            float clipMargin = Math.Max(0, (float)Math.Floor(w.Padding.X * 0.5f) - borderSize);
            w.ClipRect = new RectF(
                (float)Math.Round(w.InnerRect.X0 + clipMargin),
                (float)Math.Round(w.InnerRect.Y0),
                (float)Math.Round(w.InnerRect.X1 - (w.HasScrollbar ? 0 : clipMargin)),
                (float)Math.Round(w.InnerRect.Y1));
            // Child windows never draw outside their parent's visible area.
            if (w.Parent != null) w.ClipRect = w.ClipRect.Intersect(w.Parent.ClipRect);

            w.WorkRect = new RectF(
                w.InnerRect.X0 + w.Padding.X - borderSize,
                w.InnerRect.Y0 + w.Padding.Y - borderSize,
                w.InnerRect.X1 - w.Padding.X + borderSize,
                w.InnerRect.Y1 - w.Padding.Y + borderSize);
            if (w.HasScrollbar) w.WorkRect.X1 = w.InnerRect.X1 - w.Padding.X + (borderSize > 0 ? borderSize : 0);

            // The cursor starts ScrollY pixels above the padded top, which is what scrolls the
            // content.
            w.CursorStartPos = new Vec2(
                (float)Math.Round(w.Rect.X0 + w.Padding.X),
                (float)Math.Round(w.Rect.Y0 + w.Padding.Y - w.ScrollY));
            w.CursorPos = w.CursorStartPos;
            w.CursorPosPrevLine = w.CursorPos;
            w.CursorMaxPos = w.CursorStartPos;
            w.CurrLineHeight = w.PrevLineHeight = 0;
            w.CurrLineTextBaseOffset = w.PrevLineTextBaseOffset = 0;
            w.IsSameLine = false;
            w.Indent = 0;
            w.ItemWidthStack.Clear();
            w.TextWrapPosStack.Clear();
            w.GroupStack.Clear();

            // Auto-sized windows, popups and tooltips default to 16 font heights of item width,
            // for example 208 at font size 13; other windows use 65% of their width, for example
            // 260 for a 400-wide window.
            w.ItemWidthDefault = ((w.Flags & (WindowFlags.AutoResize | WindowFlags.Popup | WindowFlags.Tooltip)) != 0)
                ? (float)Math.Floor(FontSize * 16f)
                : (float)Math.Max(1, Math.Floor(w.Rect.Width * 0.65f));
        }

        /// <summary>
        /// Child backgrounds go into the shared Dl, so they sit in the parent's list at the point
        /// the child begins. Roots use BgDl, which Render places beneath the window's content list.
        /// FrameStyle children take frame colour and rounding.
        /// </summary>
        private void DrawWindowBackground(Window w)
        {
            if ((w.Flags & WindowFlags.NoBackground) != 0) return;
            DrawList dl = (w.Flags & WindowFlags.Child) != 0 ? w.Dl : w.BgDl;
            uint col; float rounding;
            if ((w.Flags & WindowFlags.Child) != 0)
            {
                col = GetColor((w.Flags & WindowFlags.FrameStyle) != 0 ? StyleCol.FrameBg : StyleCol.ChildBg);
                rounding = (w.Flags & WindowFlags.FrameStyle) != 0 ? Style.FrameRounding : Style.ChildRounding;
            }
            else if ((w.Flags & (WindowFlags.Popup | WindowFlags.Tooltip)) != 0)
            { col = GetColor(StyleCol.PopupBg); rounding = Style.PopupRounding; }
            else { col = GetColor(StyleCol.WindowBg); rounding = Style.WindowRounding; }

            dl.AddRectFilled(w.Rect, col, rounding);
            // Outlines are drawn only for bordered non-frame children and for popups and tooltips,
            // and only when the matching border size is positive.
            if (((w.Flags & WindowFlags.Child) != 0 && (w.Flags & WindowFlags.FrameStyle) == 0 && Style.ChildBorderSize > 0) ||
                ((w.Flags & (WindowFlags.Popup | WindowFlags.Tooltip)) != 0 && Style.PopupBorderSize > 0))
                dl.AddRect(w.Rect, GetColor(StyleCol.Border), rounding);
        }

        /// <summary>
        /// Closes the current root window. Content is measured and the wheel handled before the
        /// content clip is popped, so the scrollbar, drawn after the pop, is not cut off by it.
        /// </summary>
        public void EndWindow()
        {
            Window w = _current;
            FinishWindowContent(w);
            w.Dl.PopClipRect();
            if (w.HasScrollbar) Scrollbar(w);
            _windowStack.RemoveAt(_windowStack.Count - 1);
            _idStack.RemoveAt(_idStack.Count - 1);
            // Becomes null after the last root closes, so widget calls outside a window have no
            // target.
            _current = _windowStack.Count > 0 ? _windowStack[_windowStack.Count - 1] : null;
        }

        /// <summary>
        /// Records this frame's content extent for the next frame's scroll range and auto-size.
        /// Example: CursorMaxPos.Y 620 and CursorStartPos.Y 108 give ContentHeight 512; negative
        /// extents clamp to 0.
        /// </summary>
        private void FinishWindowContent(Window w)
        {
            float contentH = w.CursorMaxPos.Y - w.CursorStartPos.Y;
            float contentW = w.CursorMaxPos.X - w.CursorStartPos.X;
            w.ContentHeight = Math.Max(0, contentH);
            w.ContentSize = new Vec2(Math.Max(0, contentW), Math.Max(0, contentH));

            // Mouse wheel handling on hover
            if (IO.MouseWheel != 0 && !IO.KeyCtrl && _hoveredWindow == w)
            {
                // The wheel goes to the nearest window, starting at w and walking up through
                // parents, that can scroll and has no NoScrollbar flag.
                Window target = w;
                while (target != null && (target.ScrollMaxY <= 0 || (target.Flags & WindowFlags.NoScrollbar) != 0))
                    target = target.Parent;
                if (target != null)
                {
                    // One wheel notch moves the lesser of five font heights and two thirds of the
                    // inner height, floored. Example: font 13 and inner height 90 give min(65,
                    // 60.3), so 60 pixels.
                    float one = (float)Math.Floor(Math.Min(5 * FontSize, target.InnerRect.Height * 0.67f));
                    target.ScrollTargetY = Math.Max(0, Math.Min(target.ScrollMaxY, target.ScrollY - IO.MouseWheel * one));
                    // The wheel is consumed, so the parents, which end after their children, do
                    // not scroll for the same notch.
                    IO.MouseWheel = 0;
                }
            }
        }

        /// <summary>
        /// Draws and drives the vertical scrollbar in the column that InnerRect leaves on the
        /// right. The grab height is proportional to the visible fraction. Example: a track of 284,
        /// inner height 300 and content height 600 give a grab of 142, never smaller than
        /// GrabMinSize unless the track itself is.
        /// </summary>
        private void Scrollbar(Window w)
        {
            uint id = Hash("#SCROLLY", w.Id);
            RectF back = new RectF(w.InnerRect.X1, w.InnerRect.Y0, w.InnerRect.X1 + Style.ScrollbarSize, w.InnerRect.Y1);
            var dl = w.Dl;
            dl.PushClipRect(back.Expand(1f), false);
            dl.AddRectFilled(back, GetColor(StyleCol.ScrollbarBg), Style.WindowRounding);
            float pad = Style.ScrollbarPadding;
            RectF track = new RectF(back.X0 + pad, back.Y0 + pad, back.X1 - pad, back.Y1 - pad);
            float winH = w.InnerRect.Height;
            float contentH = Math.Max(winH, w.ContentHeight + w.Padding.Y * 2);
            float grabH = Math.Max(Math.Min(Style.GrabMinSize, track.Height), track.Height * winH / contentH);
            // Clamped to at least 1 so the grab position never divides by zero.
            float scrollMax = Math.Max(1, w.ScrollMaxY);

            var saved = _current;
            // SetActiveId records _current as the active window, so w is made current while the
            // scrollbar handles input.
            _current = w; // propagate hover to parent

            // Hot only when this window is hovered, input is not blocked, the mouse is over the
            // scrollbar column and no other item is active.
            bool hot = !_blockInputThisFrame && _hoveredWindow == w && back.Contains(IO.MousePos) && (ActiveId == 0 || ActiveId == id);
            if (hot && MouseClicked[0])
            {
                SetActiveId(id);
                float grabY = track.Y0 + (track.Height - grabH) * (w.ScrollY / scrollMax);
                // Clicking on the grab keeps the grab offset under the mouse; clicking on the bare
                // track centres the grab on the mouse, so it jumps there as the drag starts.
                ActiveIdClickOffset = (IO.MousePos.Y >= grabY && IO.MousePos.Y < grabY + grabH)
                    ? new Vec2(0, IO.MousePos.Y - grabY)
                    : new Vec2(0, grabH * 0.5f);
            }
            bool held = false;
            if (ActiveId == id)
            {
                KeepAliveId(id);
                if (IO.MouseDown[0])
                {
                    held = true;
                    // Maps the grab top to 0..1 over the free track. Example: a track of 284 with
                    // grab 142 leaves 142; mouse 71 px below the track top with offset 0 gives t
                    // 0.5, which gives half of ScrollMaxY.
                    float t = (IO.MousePos.Y - ActiveIdClickOffset.Y - track.Y0) / Math.Max(1, track.Height - grabH);
                    if (t < 0) t = 0; if (t > 1) t = 1;
                    // The target is applied at the window's next Begin; meanwhile the grab is
                    // drawn at the target, so it follows the mouse without lag.
                    w.ScrollTargetY = (float)Math.Round(t * w.ScrollMaxY);
                }
                else ClearActiveId();
            }
            _current = saved;

            float y = w.ScrollTargetY ?? w.ScrollY;
            float grabY2 = track.Y0 + (track.Height - grabH) * (y / scrollMax);
            uint gcol = GetColor(held ? StyleCol.ScrollbarGrabActive : hot ? StyleCol.ScrollbarGrabHovered : StyleCol.ScrollbarGrab);
            dl.AddRectFilled(new RectF(track.X0, grabY2, track.X1, grabY2 + grabH), gcol, Style.ScrollbarRounding);
            dl.PopClipRect();
        }

        //-------------------------------------------------------------------------
        //  CHILD WINDOW (content with its own scroll region, drawn into parent's list)
        //-------------------------------------------------------------------------
        public bool BeginChild(string strId, Vec2 size, bool border, WindowFlags extra = WindowFlags.None, Vec2? padding = null)
        {
            Window w = _current;
            // The child's id comes from the id stack, so the same strId under different parents or
            // id scopes refers to different child windows.
            uint id = GetId(strId);
            var avail = GetContentRegionAvail();
            // A size of zero or less is relative to the available region. Example: available 300
            // and size -50 give 250; the result is never below 4.
            if (size.X <= 0) size.X = Math.Max(4, avail.X + size.X);
            if (size.Y <= 0) size.Y = Math.Max(4, avail.Y + size.Y);
            var pos = w.CursorPos;
            RectF bb = new RectF((float)Math.Round(pos.X), (float)Math.Round(pos.Y),
                                 (float)Math.Round(pos.X + size.X), (float)Math.Round(pos.Y + size.Y));
            // The child takes up one layout item in its parent; it is added with id 0, so it is
            // not interactive itself.
            ItemSize(bb.Size);
            ItemAdd(bb, 0);

            // Without a border the child gets no background; padding then defaults to zero unless
            // FrameStyle or an explicit value says otherwise.
            WindowFlags flags = WindowFlags.Child | extra | (border ? 0 : WindowFlags.NoBackground);
            Window child = GetOrCreateWindow(strId, id, flags);
            child.Parent = w; child.Root = w.Root;
            child.Padding = border || (extra & WindowFlags.FrameStyle) != 0 ? Style.WindowPadding : Vec2.Zero;
            if ((extra & WindowFlags.FrameStyle) != 0) child.Padding = Style.FramePadding;
            if (padding != null) child.Padding = padding.Value;
            child.Rect = bb;
            // Because the list is shared, the child's drawing is interleaved with the parent's at
            // this point and limited by the clip rect pushed below; children have no BgDl.
            child.Dl = w.Dl; // shared with parent!
            child.BgDl = null;
            child.LastFrameActive = FrameCount;
            child.ChildrenThisFrame.Clear();
            child.Hidden = false;
            // Registered for this frame's draw and for the next frame's hover descent in
            // DeepestChildAt.
            w.ChildrenThisFrame.Add(child);

            SetupWindowLayout(child);
            DrawWindowBackground(child);
            child.Dl.PushClipRect(child.ClipRect, false);

            _windowStack.Add(child);
            _current = child;
            _idStack.Add(id);
            // Reports whether the child is visible in its parent; its contents still run and must
            // be closed with EndChild either way.
            return bb.Overlaps(w.ClipRect);
        }

        /// <summary>
        /// Mirrors EndWindow, but control always returns to the parent, which must therefore be on
        /// the window stack.
        /// </summary>
        public void EndChild()
        {
            Window w = _current;
            FinishWindowContent(w);
            w.Dl.PopClipRect();
            if (w.HasScrollbar) Scrollbar(w);
            _windowStack.RemoveAt(_windowStack.Count - 1);
            _idStack.RemoveAt(_idStack.Count - 1);
            _current = _windowStack[_windowStack.Count - 1];
        }

        /// <summary>
        /// Ratio 0 brings the last item's line to the top of the view, 0.5 centres it and 1 puts it
        /// at the bottom. The offset is in content coordinates, because CursorStartPos already
        /// includes the current scroll; it is applied and clamped at the next Begin.
        /// </summary>
        public void SetScrollHereY(float ratio = 0f)
        {
            Window w = _current;
            float target = w.CursorPosPrevLine.Y - Style.ItemSpacing.Y * 0.5f - w.CursorStartPos.Y;
            float size = w.InnerRect.Height - w.Padding.Y * 2;
            w.ScrollTargetY = Math.Max(0, target - size * ratio);
        }
        public float GetScrollY() { return _current.ScrollY; }
        /// <summary>
        /// Takes effect at the next Begin of the current window, where it is clamped to [0,
        /// ScrollMaxY].
        /// </summary>
        public void SetScrollY(float y) { _current.ScrollTargetY = y; }

        //-------------------------------------------------------------------------
        //  POPUPS
        //-------------------------------------------------------------------------
        public void OpenPopup(string strId)
        {
            // Uses the current id stack, so BeginPopup and IsPopupOpen must run under the same id
            // scope to find the popup.
            uint id = GetId(strId);
            for (int i = 0; i < _openPopups.Count; i++)
            {
                // Reopening a popup that is already open closes everything above it and refreshes
                // its anchor position and open frame.
                if (_openPopups[i].Id == id)
                {
                    _openPopups.RemoveRange(i + 1, _openPopups.Count - (i + 1));
                    var pr = _openPopups[i]; pr.OpenMousePos = IO.MousePos; pr.OpenFrame = FrameCount; _openPopups[i] = pr;
                    return;
                }
            }
            // A new popup replaces any popups open at or beyond the current BeginPopup depth.
            // Example: with [A, B, C] open and the call made inside A, where the depth is 1, B and
            // C close and the result is [A, new].
            int n = _beginPopupStack.Count;
            if (_openPopups.Count > n) _openPopups.RemoveRange(n, _openPopups.Count - n);
            _openPopups.Add(new PopupRef { Id = id, OpenMousePos = IO.MousePos, OpenFrame = FrameCount });
        }
        /// <summary>
        /// Looks up the id under the current id stack, like OpenPopup.
        /// </summary>
        public bool IsPopupOpen(string strId)
        {
            uint id = GetId(strId);
            foreach (var p in _openPopups) if (p.Id == id) return true;
            return false;
        }
        public bool IsAnyPopupOpen { get { return _openPopups.Count > 0; } }
        /// <summary>
        /// Closes the innermost popup currently being built, together with every popup opened above
        /// it; it does nothing outside BeginPopup.
        /// </summary>
        public void CloseCurrentPopup()
        {
            if (_beginPopupStack.Count == 0) return;
            uint id = _beginPopupStack[_beginPopupStack.Count - 1];
            for (int i = 0; i < _openPopups.Count; i++)
                if (_openPopups[i].Id == id) { _openPopups.RemoveRange(i, _openPopups.Count - i); return; }
        }
        public void CloseAllPopups() { _openPopups.Clear(); }

        public bool BeginPopup(string strId, Vec2? pos = null, float minWidth = 0, float maxHeight = float.MaxValue)
        {
            uint id = GetId(strId);
            int idx = -1;
            for (int i = 0; i < _openPopups.Count; i++)
                if (_openPopups[i].Id == id) { idx = i; break; }
            // Returns false while the popup is closed; EndPopup must be called only when this
            // returns true.
            if (idx < 0) return false;
            var pr = _openPopups[idx];

            Window popup = GetOrCreateWindow(strId, id, WindowFlags.Popup);
            popup.Parent = null; popup.Root = popup;
            popup.Padding = Style.WindowPadding;
            // Hidden in its first frame, because size and position come from the previous frame's
            // measured content.
            popup.Hidden = popup.LastFrameActive < FrameCount - 1;
            float contentH = popup.ContentSize.Y + popup.Padding.Y * 2;
            float appliedH = Math.Min(contentH, maxHeight);
            // The width covers the content and padding, plus a scrollbar column when the content
            // is taller than maxHeight, and is never below minWidth.
            float appliedW = Math.Max(minWidth, popup.ContentSize.X + popup.Padding.X * 2 + (contentH > maxHeight ? Style.ScrollbarSize : 0));

            Vec2 p = pos ?? pr.OpenMousePos;
            Vec2 disp = IO.DisplaySize;
            // Keeps a 3-pixel margin from the right edge of the display by shifting the popup
            // left.
            if (p.X + appliedW > disp.X - 3f) p.X = Math.Max(3f, disp.X - 3f - appliedW);
            if (p.Y + appliedH > disp.Y - 3f)
            {
                // When anchored by pos, as for a combo box, a popup that would overflow the bottom
                // flips above the anchor. With pos at the frame's bottom edge, it then ends at the
                // frame's top edge. Otherwise it is pushed up to fit.
                float above = pos != null ? pos.Value.Y - FrameHeight() - appliedH : -1f;
                p.Y = above >= 3f ? above : Math.Max(3f, disp.Y - 3f - appliedH);
            }
            RectF rect = new RectF((float)Math.Round(p.X), (float)Math.Round(p.Y),
                                   (float)Math.Round(p.X + appliedW), (float)Math.Round(p.Y + appliedH));

            // Binding the window to the entry lets NewFrame hover-test the popup and lets Render
            // keep it open.
            pr.Window = popup; _openPopups[idx] = pr;

            // Pushed before the window begins, so OpenPopup and CloseCurrentPopup calls inside the
            // popup see the correct nesting depth.
            _beginPopupStack.Add(id);
            BeginRootCommon(popup, rect);
            return true;
        }

        /// <summary>
        /// The window closes first and the popup level is popped after, mirroring BeginPopup.
        /// </summary>
        public void EndPopup()
        {
            EndWindow();
            _beginPopupStack.RemoveAt(_beginPopupStack.Count - 1);
        }

        public bool BeginPopupContextItem(string strId)
        {
            // Opens on the release of the right button over the last item, using raw hover so the
            // menu can open even while another item is active; disabled sections never open it.
            if (_lastItemHoveredRaw && MouseReleased[1] && _disabledDepth == 0) OpenPopup(strId);
            return BeginPopup(strId, maxHeight: float.MaxValue);
        }

        public void SetItemTooltip(string text)
        {
            // Sets a tooltip only after the hover delay, and only when no other item is active.
            if (!string.IsNullOrEmpty(text) && IsItemHoveredForTooltip()) SetTooltip(text);
        }

        /// <summary>
        /// Only the last request of a frame is kept; Render draws it and NewFrame clears it.
        /// </summary>
        public void SetTooltip(string text)
        {
            _pendingTooltip = text;
            _tooltipItem = LastItemId;
        }

        /// <summary>
        /// Draws the deferred tooltip as a separate root with a fixed id, offset 16,10 from the
        /// mouse. It flips to the left of or above the cursor when it would leave the display.
        /// </summary>
        private void DrawTooltipWindow(string text)
        {
            Window tt = GetOrCreateWindow("##Tooltip", 28673u, WindowFlags.NoInputs | WindowFlags.Tooltip);
            tt.Parent = null; tt.Root = tt;
            tt.Padding = Style.WindowPadding;
            tt.Hidden = tt.LastFrameActive < FrameCount - 1;
            Vec2 size = tt.ContentSize + tt.Padding * 2;
            Vec2 pos = IO.MousePos + new Vec2(16, 10);
            if (pos.X + size.X > IO.DisplaySize.X) pos.X = Math.Max(0, IO.MousePos.X - size.X - 4);
            if (pos.Y + size.Y > IO.DisplaySize.Y) pos.Y = Math.Max(0, IO.MousePos.Y - size.Y - 4);
            RectF r = new RectF((float)Math.Round(pos.X), (float)Math.Round(pos.Y), (float)Math.Round(pos.X + size.X), (float)Math.Round(pos.Y + size.Y));

            // Save current state.
            Window saved = _current;
            // The window stack is emptied so the tooltip begins as a parentless root, then
            // restored so user code after Render sees no change.
            var savedStack = new List<Window>(_windowStack);
            _windowStack.Clear();
            BeginRootCommon(tt, r);
            // Wraps long tooltip text at 35 font heights.
            PushTextWrapPos(FontSize * 35f);
            TextUnformatted(text);
            PopTextWrapPos();
            EndWindow();
            _windowStack.AddRange(savedStack);
            _current = saved;
        }

        //-------------------------------------------------------------------------
        //  DISABLED
        //-------------------------------------------------------------------------
        public void BeginDisabled(bool disabled = true)
        {
            // Always pushes an entry, so every BeginDisabled call, disabling or not, needs its own
            // EndDisabled.
            _disabledStack.Add(disabled);
            if (!disabled) return;
            // Only the outermost disabling level backs up and dims alpha, so nested disabled
            // sections are not dimmed twice.
            if (_disabledDepth == 0) { _disabledAlphaBackup = Style.Alpha; Style.Alpha *= Style.DisabledAlpha; }
            _disabledDepth++;
        }
        public void EndDisabled()
        {
            bool d = _disabledStack[_disabledStack.Count - 1];
            _disabledStack.RemoveAt(_disabledStack.Count - 1);
            if (!d) return;
            _disabledDepth--;
            // Alpha is restored once the last disabling level closes.
            if (_disabledDepth == 0) Style.Alpha = _disabledAlphaBackup;
        }
        public bool IsDisabled { get { return _disabledDepth > 0; } }

        //-------------------------------------------------------------------------
        //  STYLE HELPERS
        //-------------------------------------------------------------------------
        public uint GetColor(StyleCol c) { return Col.MulAlpha(Style.Colors[(int)c], Style.Alpha); }
        /// <summary>
        /// Every colour passes through Style.Alpha, which is how disabled sections dim everything
        /// drawn inside them.
        /// </summary>
        public uint GetColor(uint c) { return Col.MulAlpha(c, Style.Alpha); }

        /// <summary>The draw list currently being written (current window).</summary>
        internal DrawList WindowDrawList { get { return _current.Dl; } }
        public DrawList GetWindowDrawList() { return _current.Dl; }
        /// <summary>
        /// Rented once per frame; Render appends it after every window, so anything drawn into it
        /// covers all windows.
        /// </summary>
        public DrawList GetForegroundDrawList()
        {
            if (_foregroundList == null || _foregroundFrame != FrameCount)
            {
                _foregroundList = RentList();
                _foregroundFrame = FrameCount;
            }
            return _foregroundList;
        }

        //-------------------------------------------------------------------------
        //  TEXT INPUT
        //-------------------------------------------------------------------------
        public bool InputText(string label, ref string value, string hint = null, InputTextFlags flags = InputTextFlags.None, float width = -1)
        {
            uint id = GetId(label);
            string display = LabelText(label);
            Vec2 labelSize = CalcTextSize(display);
            // A negative width, the default, uses the next item width (from SetNextItemWidth, the
            // width stack or the window default) and consumes any one-shot width.
            float w = width >= 0 ? width : ConsumeItemWidth();
            var pos = _current.CursorPos;
            RectF frame = new RectF(pos.X, pos.Y, pos.X + w, pos.Y + FrameHeight());
            RectF total = new RectF(frame.X0, frame.Y0, frame.X1 + (labelSize.X > 0 ? Style.ItemInnerSpacing.X + labelSize.X : 0), frame.Y1);
            // Baseline FramePadding.Y keeps the label aligned with text items placed on the same
            // line.
            ItemSize(total.Size, Style.FramePadding.Y);
            // A clipped field returns false before any input or drawing, as every other widget
            // does.
            if (!ItemAdd(frame, id)) return false;

            bool hovered = ItemHoverable(frame, id);
            // A click starts editing. ReadOnly fields never start editing, and a click on a field
            // already being edited is left to InputTextCore.
            if (hovered && MouseClicked[0] && ActiveId != id && (flags & InputTextFlags.ReadOnly) == 0)
            {
                StartTextEdit(id, value ?? "", (flags & InputTextFlags.AutoSelectAll) != 0);
                // Without AutoSelectAll, the caret goes to the clicked character rather than the
                // end.
                if ((flags & InputTextFlags.AutoSelectAll) == 0) PlaceCursorFromMouse(frame, false);
            }

            bool changed = false;
            // Both checks are needed because the edit state is shared by every field; it belongs
            // to this field only when its Id matches.
            if (ActiveId == id && _edit.Id == id)
            {
                Func<char, bool> filter = (flags & InputTextFlags.CharsNumeric) != 0 ? NumericFilter : null;
                bool live = (flags & InputTextFlags.Live) != 0;
                bool committed;
                string result;
                if (InputTextCore(id, frame, out committed, out result, filter, live))
                {
                    // A committed or live result is written back only when it differs from value,
                    // so Escape, which returns the initial text, reports no change.
                    if (live || committed)
                        if (result != (value ?? "")) { value = result; changed = true; MarkItemEdited(id); }
                }
            }
            else
            {
                // Fields not being edited draw the value, or the hint in disabled colour when the
                // value is empty, clipped to the frame.
                RenderFrame(frame, GetColor(StyleCol.FrameBg));
                string s = value ?? "";
                Vec2 ipos = new Vec2(frame.X0 + Style.FramePadding.X, frame.Y0 + Style.FramePadding.Y);
                _current.Dl.PushClipRect(frame, true);
                if (s.Length == 0 && !string.IsNullOrEmpty(hint))
                    _current.Dl.AddText(Font, ipos, GetColor(StyleCol.TextDisabled), hint);
                else
                    _current.Dl.AddText(Font, ipos, GetColor(StyleCol.Text), s);
                _current.Dl.PopClipRect();
            }
            ItemUpdateStatus(id);
            if (labelSize.X > 0) RenderText(new Vec2(frame.X1 + Style.ItemInnerSpacing.X, frame.Y0 + Style.FramePadding.Y), display, GetColor(StyleCol.Text));
            return changed;
        }

        // Text edit state (single active drag)
        private sealed class TextEditState
        {
            /// <summary>
            /// Identifies which item currently owns this shared state.
            /// </summary>
            public uint Id;
            /// <summary>
            /// Working copy of the text; the caller's value changes only when the edit is
            /// committed, or on every change in live mode.
            /// </summary>
            public readonly System.Text.StringBuilder Text = new System.Text.StringBuilder();
            public string Initial = "";
            /// <summary>
            /// The selection spans Cursor to Anchor in either order; equal values mean no
            /// selection.
            /// </summary>
            public int Cursor, Anchor;
            /// <summary>
            /// Horizontal text scroll in pixels, adjusted each frame so the caret stays visible.
            /// </summary>
            public float ScrollX;
            /// <summary>
            /// Caret timer: reset to -0.3 on every edit or move, which keeps the caret solid for
            /// 0.3 s; after that it shows while Blink mod 1.2 is at most 0.8.
            /// </summary>
            public float Blink;
            public bool Dragging;
        }
        /// <summary>
        /// A single instance, so only one text edit can be in progress at a time.
        /// </summary>
        private readonly TextEditState _edit = new TextEditState();

        /// <summary>
        /// Takes ActiveId and keyboard ownership and loads the text. Example: initial "abc" with
        /// selectAll gives Cursor 3 and Anchor 0, so everything is selected; without it both are 3.
        /// </summary>
        internal void StartTextEdit(uint id, string initial, bool selectAll)
        {
            SetActiveId(id);
            _keyboardOwner = id;
            _edit.Id = id;
            _edit.Text.Length = 0; _edit.Text.Append(initial);
            _edit.Initial = initial;
            _edit.Cursor = initial.Length;
            _edit.Anchor = selectAll ? 0 : initial.Length;
            _edit.ScrollX = 0;
            _edit.Blink = -0.3f;
            // When not selecting all, dragging starts immediately, so holding the button after the
            // first click extends the selection.
            _edit.Dragging = !selectAll;
        }

        /// <summary>
        /// Moves the caret to the character boundary nearest the mouse: it advances while the
        /// midpoint of the next character is left of the mouse. Example: 7-pixel characters with
        /// the mouse at 10 stop at index 1, because 7 + 3.5 &gt; 10.
        /// </summary>
        private void PlaceCursorFromMouse(RectF frame, bool extend)
        {
            float x = IO.MousePos.X - (frame.X0 + Style.FramePadding.X) + _edit.ScrollX;
            int i = 0; float acc = 0;
            string s = _edit.Text.ToString();
            for (; i < s.Length; i++)
            {
                float adv = Font.CharAdvance(s[i]);
                if (acc + adv * 0.5f > x) break;
                acc += adv;
            }
            _edit.Cursor = i;
            if (!extend) _edit.Anchor = i;
            _edit.Blink = -0.3f;
        }

        /// <summary>Core edit loop. Returns true when the text changed in live mode or editing ended (result text out param).</summary>
        internal bool InputTextCore(uint id, RectF frame, out bool committed, out string result, Func<char, bool> filter, bool live = false)
        {
            committed = false;
            var st = _edit;
            KeepAliveId(id);
            bool deactivate = false;
            bool revert = false;
            bool textChanged = false;
            st.Blink += IO.DeltaTime;

            // Mouse
            bool ms = !_blockInputThisFrame && frame.Intersect(_current.ClipRect).Contains(IO.MousePos) && _hoveredWindow == _current;
            // A click outside the field ends editing and commits, the same as Enter.
            if (MouseClicked[0])
            {
                if (ms)
                {
                    // A double click selects everything and stops dragging.
                    if (MouseDoubleClicked[0]) { st.Anchor = 0; st.Cursor = st.Text.Length; st.Dragging = false; }
                    else if (!_activeIdJustActivated)
                    {
                        // Skipped on the activation frame, because the caller has already placed
                        // the caret or selected all; Shift extends the selection.
                        PlaceCursorFromMouse(frame, IO.KeyShift);
                        st.Dragging = true;
                    }
                }
                else deactivate = true;
            }
            else if (st.Dragging && IO.MouseDown[0]) PlaceCursorFromMouse(frame, true);
            // Releasing the button ends drag selection.
            if (!IO.MouseDown[0]) st.Dragging = false;

            if (!deactivate)
            {
                bool ctrl = IO.KeyCtrl, shift = IO.KeyShift;
                // Typed characters
                foreach (char c in IO.InputChars)
                {
                    // Control characters below space and DEL are dropped; the filter, if any,
                    // rejects further characters.
                    if (c < ' ' || c == 127) continue;
                    if (filter != null && !filter(c)) continue;
                    // A typed character replaces any selection and leaves the caret after it.
                    DeleteSelection(st); st.Text.Insert(st.Cursor, c); st.Cursor++; st.Anchor = st.Cursor; textChanged = true;
                }
                // Navigation
                if (IsKeyPressed(GuiKey.Left)) MoveCursor(st, ctrl ? WordLeft(st) : (HasSelection(st) && !shift ? Math.Min(st.Cursor, st.Anchor) : Math.Max(0, st.Cursor - 1)), shift);
                if (IsKeyPressed(GuiKey.Right)) MoveCursor(st, ctrl ? WordRight(st) : (HasSelection(st) && !shift ? Math.Max(st.Cursor, st.Anchor) : Math.Min(st.Text.Length, st.Cursor + 1)), shift);
                if (IsKeyPressed(GuiKey.Home)) MoveCursor(st, 0, shift);
                if (IsKeyPressed(GuiKey.End)) MoveCursor(st, st.Text.Length, shift);
                if (IsKeyPressed(GuiKey.Backspace))
                {
                    // With a selection, Backspace deletes just the selection; otherwise Ctrl
                    // deletes back to the word start.
                    if (HasSelection(st)) textChanged |= DeleteSelection(st);
                    else if (st.Cursor > 0)
                    {
                        int to = ctrl ? WordLeft(st) : st.Cursor - 1;
                        st.Text.Remove(to, st.Cursor - to);
                        st.Anchor = st.Cursor = to;
                        textChanged = true;
                    }
                }
                if (IsKeyPressed(GuiKey.Delete))
                {
                    if (HasSelection(st)) textChanged |= DeleteSelection(st);
                    else if (st.Cursor < st.Text.Length)
                    {
                        // Ctrl+Delete removes up to the start of the next word.
                        int to = ctrl ? WordRight(st) : st.Cursor + 1;
                        st.Text.Remove(st.Cursor, to - st.Cursor);
                        textChanged = true;
                    }
                }
                // Select all: the anchor goes to 0 and the caret to the end.
                if (ctrl && IsKeyPressed(GuiKey.A,false)) { st.Anchor = 0; st.Cursor = st.Text.Length; }
                // Copy and cut act only on a selection and take the selected substring from the
                // lower to the higher index.
                if (ctrl && (IsKeyPressed(GuiKey.C, false) || IsKeyPressed(GuiKey.X, false)))
                {
                    if (HasSelection(st))
                    {
                        int a = Math.Min(st.Cursor, st.Anchor), b = Math.Max(st.Cursor, st.Anchor);
                        IO.SetClipboard(st.Text.ToString(a, b - a));
                        if (IsKeyPressed(GuiKey.X, false)) textChanged |= DeleteSelection(st);
                    }
                }
                if (ctrl && IsKeyPressed(GuiKey.V)) // always single-line here
                {
                    string clip = IO.GetClipboard() ?? "";
                    var sb = new System.Text.StringBuilder();
                    // Pasted text has CR, LF and other control characters removed and passes
                    // through the same filter as typing.
                    foreach (char c in clip) { if (c != '\r' && c != '\n' && c >= ' ') { if (filter == null || filter(c)) sb.Append(c); } }
                    if (sb.Length > 0) { DeleteSelection(st); st.Text.Insert(st.Cursor, sb.ToString()); st.Cursor += sb.Length; st.Anchor = st.Cursor; textChanged = true; }
                }
                // Ctrl+Z restores the text the edit started with, not a single step back.
                if (ctrl && IsKeyPressed(GuiKey.Z,false)) { st.Text.Length = 0; st.Text.Append(st.Initial); st.Anchor = st.Cursor = st.Text.Length; textChanged = true; }
                // Enter or Tab ends editing and commits; Escape ends it and discards the edit.
                if (IsKeyPressed(GuiKey.Enter,false) || IsKeyPressed(GuiKey.Tab,false)) deactivate = true;
                if (IsKeyPressed(GuiKey.Escape,false)) { deactivate = true; revert = true; }
                if (textChanged) st.Blink = -0.3f;
            }

            result = st.Text.ToString();
            if (deactivate)
            {
                // On revert the result is the text the edit started from and committed stays
                // false, so InputText writes nothing back.
                if (revert) { result = st.Initial; committed = false; }
                else committed = true;
                ClearActiveId();
            }

            // Render
            var dl = _current.Dl;
            RenderFrame(frame, GetColor(StyleCol.FrameBg));
            Vec2 tpos = new Vec2(frame.X0 + Style.FramePadding.X, frame.Y0 + Style.FramePadding.Y);
            float avail = frame.Width - Style.FramePadding.X * 2;
            string s = st.Text.ToString();
            float curX = Font.CalcTextWidth(s, 0, Math.Min(st.Cursor, s.Length));
            // Keeps the caret in view. Example: avail 180 with caret at 200 and ScrollX 0 gives
            // ScrollX 20. If the caret then moves back to 10, which is left of the scroll, ScrollX
            // becomes max(0, 10 - 45) = 0.
            if (curX < st.ScrollX) st.ScrollX = Math.Max(0, curX - avail * 0.25f);
            else if (curX - st.ScrollX > avail) st.ScrollX = curX - avail;
            dl.PushClipRect(frame, true);
            Vec2 tpos2 = new Vec2(tpos.X - st.ScrollX, tpos.Y);
            // The selection highlight is drawn behind the text, and only while editing continues.
            if (!deactivate && HasSelection(st))
            {
                int a = Math.Min(st.Cursor, st.Anchor), b = Math.Max(st.Cursor, st.Anchor);
                float x0 = Font.CalcTextWidth(s, 0, a), x1 = Font.CalcTextWidth(s, 0, b);
                dl.PrimRect(tpos2.X + x0, tpos2.Y - 1, tpos2.X + x1, tpos2.Y + FontSize + 2, GetColor(StyleCol.TextSelectedBg));
            }
            // On the frame editing ends, the final result is drawn, so a revert shows the original
            // text at once.
            dl.AddText(Font, tpos2, GetColor(StyleCol.Text), deactivate ? result : s);
            if (!deactivate && (st.Blink <= 0 || (st.Blink % 1.2f) <= 0.8f))
            {
                float cx = (float)Math.Floor(tpos2.X + curX);
                dl.PrimRect(cx, tpos2.Y + 0.5f, cx + 1f, tpos2.Y + FontSize - 1.5f, GetColor(StyleCol.Text));
            }
            dl.PopClipRect();
            // Evaluates as (textChanged && live) || deactivate.
            return textChanged && live || deactivate;
        }

        private static bool HasSelection(TextEditState st) { return st.Cursor != st.Anchor; }
        private static bool DeleteSelection(TextEditState st)
        {
            if (!HasSelection(st)) return false;
            int a = Math.Min(st.Cursor, st.Anchor), b = Math.Max(st.Cursor, st.Anchor);
            // The caret and anchor both land at the start of the removed range.
            st.Text.Remove(a, b - a); st.Cursor = st.Anchor = a; return true;
        }
        private static void MoveCursor(TextEditState st, int to, bool select)
        {
            // The target is clamped to 0..length; without select, the selection collapses onto the
            // caret.
            st.Cursor = Math.Max(0, Math.Min(st.Text.Length, to));
            if (!select) st.Anchor = st.Cursor;
            st.Blink = -0.3f;
        }
        private static bool IsWordChar(char c) { return char.IsLetterOrDigit(c) || c == '_'; }
        /// <summary>
        /// Skips any non-word characters to the left, then the word itself. Example: "foo bar|"
        /// moves to "foo |bar".
        /// </summary>
        private static int WordLeft(TextEditState st)
        {
            int i = st.Cursor;
            while (i > 0 && !IsWordChar(st.Text[i - 1])) i--;
            while (i > 0 && IsWordChar(st.Text[i - 1])) i--;
            return i;
        }
        /// <summary>
        /// Skips the rest of the current word, then the separators after it. Example: "f|oo bar"
        /// moves to "foo |bar".
        /// </summary>
        private static int WordRight(TextEditState st)
        {
            int i = st.Cursor, n = st.Text.Length;
            while (i < n && IsWordChar(st.Text[i])) i++;
            while (i < n && !IsWordChar(st.Text[i])) i++;
            return i;
        }

        //-------------------------------------------------------------------------
        //  KEY BOX (click-to-capture shortcut display)
        //-------------------------------------------------------------------------
        public bool KeyBox(string label, ref string value)
        {
            uint id = GetId(label);
            string display = LabelText(label);
            Vec2 labelSize = CalcTextSize(display);
            float w = ConsumeItemWidth();
            var pos = _current.CursorPos;
            RectF frame = new RectF(pos.X, pos.Y, pos.X + w, pos.Y + FrameHeight());
            RectF total = new RectF(frame.X0, frame.Y0, frame.X1 + (labelSize.X > 0 ? Style.ItemInnerSpacing.X + labelSize.X : 0), frame.Y1);
            ItemSize(total.Size, Style.FramePadding.Y);
            if (!ItemAdd(frame, id)) return false;
            bool hovered = ItemHoverable(frame, id);
            bool changed = false;
            // A click takes ActiveId and keyboard ownership, so the host sees WantTextInput at
            // Render while the box waits for a key.
            if (hovered && MouseClicked[0] && ActiveId != id) { SetActiveId(id); _keyboardOwner = id; }
            bool active = ActiveId == id;
            if (active)
            {
                KeepAliveId(id);
                // Clicking elsewhere cancels capture, but not on the frame the box was activated.
                if (MouseClicked[0] && !hovered && !_activeIdJustActivated)
                {
                    ClearActiveId(); active = false;
                }
                else if (IO.KeyCodePressed != null)
                {
                    // The first key reported by IO decides the outcome, and capture ends on that
                    // frame whatever the key was.
                    string key = IO.KeyCodePressed;
                    if (key == "Escape")
                    {
                        // canceled
                    }
                    else if (key == "Backspace")
                    {
                        if ((value ?? "") != "") { value = ""; changed = true; }
                    }
                    else
                    {
                        // The shortcut is the key name followed by each reported modifier.
                        // Example: key "F5" with modifier "Ctrl" gives "F5 + Ctrl".
                        var sb = new System.Text.StringBuilder(key);
                        foreach (string mod in IO.ModifierKeyCodes) sb.Append(" + ").Append(mod);
                        string shortcut = sb.ToString();
                        if (shortcut != value) { value = shortcut; changed = true; }
                    }
                    ClearActiveId();
                    active = false;
                }
            }
            if (changed) MarkItemEdited(id);
            ItemUpdateStatus(id);
            RenderFrame(frame, GetColor(active ? StyleCol.FrameBgActive : StyleCol.FrameBg), false, -1);
            Vec2 tpos = new Vec2(frame.X0 + Style.FramePadding.X, frame.Y0 + Style.FramePadding.Y);
            var dl = _current.Dl;
            dl.PushClipRect(frame, true);
            if (active)
                dl.AddText(Font, tpos, GetColor(StyleCol.TextDisabled), "Press a key... (Backspace clears, Esc cancels)");
            else if (string.IsNullOrEmpty(value))
                dl.AddText(Font, tpos, GetColor(StyleCol.TextDisabled), "Click to set keyboard shortcut");
            else
                dl.AddText(Font, tpos, GetColor(StyleCol.Text), value);
            dl.PopClipRect();
            if (labelSize.X > 0) RenderText(new Vec2(frame.X1 + Style.ItemInnerSpacing.X, frame.Y0 + Style.FramePadding.Y), display, GetColor(StyleCol.Text));
            // The help tooltip appears only when the box is idle and hovered past the tooltip
            // delay.
            if (!active && hovered && IsItemHoveredForTooltip())
                SetTooltip("Click in the field and press any key to change the shortcut to that key or press backspace to remove the shortcut.");
            return changed;
        }

        //-------------------------------------------------------------------------
        //  LAYOUT
        //-------------------------------------------------------------------------
        public float FrameHeight() { return (float)Math.Round(FontSize + Style.FramePadding.Y * 2); }
        /// <summary>
        /// FrameHeight is the font size plus vertical frame padding on both sides, rounded; font 13
        /// with padding 3 gives 19. This adds one ItemSpacing.Y on top.
        /// </summary>
        public float FrameHeightWithSpacing() { return FrameHeight() + Style.ItemSpacing.Y; }
        public float TextLineHeight() { return FontSize; }
        public float TextLineHeightWithSpacing() { return FontSize + Style.ItemSpacing.Y; }

        /// <summary>
        /// Advances the layout cursor past an item of the given size and starts a new line.
        /// Example: cursor Y 100, item height 19 and spacing 4 give next Y 123 and CursorMaxPos.Y
        /// 119, because the trailing spacing is not counted as content.
        /// </summary>
        public void ItemSize(Vec2 size, float textBaselineY = -1)
        {
            Window w = _current;
            // textBaselineY is the item's text offset from its top. Example: after SameLine next
            // to a button, the line's offset is FramePadding.Y, say 3; a text item passes 0, so
            // lineOff is 3 and the line grows to fit the text drawn 3 px lower.
            float lineOff = textBaselineY >= 0 ? Math.Max(0, w.CurrLineTextBaseOffset - textBaselineY) : 0;
            // On a shared line, heights are measured from the top of the line the previous item
            // started.
            float startY = w.IsSameLine ? w.CursorPosPrevLine.Y : w.CursorPos.Y;
            float lineH = Math.Max(w.CurrLineHeight, (w.CursorPos.Y - startY) + size.Y + lineOff);
            w.CursorPosPrevLine = new Vec2(w.CursorPos.X + size.X, startY);
            // The next item starts at the left content edge plus the indent, below the tallest
            // item on this line.
            w.CursorPos = new Vec2((float)Math.Round(w.Rect.X0 + w.Padding.X + w.Indent), (float)Math.Round(startY + lineH + Style.ItemSpacing.Y));
            w.CursorMaxPos = new Vec2(Math.Max(w.CursorMaxPos.X, w.CursorPosPrevLine.X), Math.Max(w.CursorMaxPos.Y, w.CursorPos.Y - Style.ItemSpacing.Y));
            w.PrevLineHeight = lineH;
            // Saved so that a following SameLine can restore this line's height and baseline.
            w.PrevLineTextBaseOffset = Math.Max(w.CurrLineTextBaseOffset, textBaselineY);
            w.CurrLineHeight = 0; w.CurrLineTextBaseOffset = 0; w.IsSameLine = false;
        }

        /// <summary>
        /// offsetFromStartX is measured from the window's left edge, not the work area. When it is
        /// nonzero, spacing defaults to 0; otherwise the item follows the previous one after
        /// ItemSpacing.X.
        /// </summary>
        public void SameLine(float offsetFromStartX = 0, float spacing = -1)
        {
            Window w = _current;
            if (offsetFromStartX != 0)
            {
                if (spacing < 0) spacing = 0;
                w.CursorPos = new Vec2(w.Rect.X0 + offsetFromStartX + spacing, w.CursorPosPrevLine.Y);
            }
            else
            {
                if (spacing < 0) spacing = Style.ItemSpacing.X;
                w.CursorPos = new Vec2(w.CursorPosPrevLine.X + spacing, w.CursorPosPrevLine.Y);
            }
            // The line keeps the previous item's height and baseline, so items joined onto it
            // share that row.
            w.CurrLineHeight = w.PrevLineHeight;
            w.CurrLineTextBaseOffset = w.PrevLineTextBaseOffset;
            w.IsSameLine = true;
        }

        /// <summary>
        /// Closes a line opened by SameLine, or adds an empty line one font height tall when
        /// nothing is pending.
        /// </summary>
        public void NewLine()
        {
            if (_current.CurrLineHeight > 0) ItemSize(Vec2.Zero);
            else ItemSize(new Vec2(0, FontSize));
        }

        public void Spacing() { ItemSize(Vec2.Zero); }

        /// <summary>
        /// Reserves space as a non-interactive item; its rect still receives hover tests for groups
        /// and IsItemHovered.
        /// </summary>
        public void Dummy(Vec2 size)
        {
            RectF bb = RectF.FromSize(_current.CursorPos.X, _current.CursorPos.Y, size.X, size.Y);
            ItemSize(size);
            ItemAdd(bb, 0);
        }

        /// <summary>
        /// Takes effect when the next line starts in ItemSize; the current cursor is not moved.
        /// </summary>
        public void Indent(float w = 0f) { _current.Indent += w > 0 ? w : Style.IndentSpacing; }
        /// <summary>
        /// Unlike Indent, it moves the cursor at once, so TreePop returns the next item to the
        /// outer column.
        /// </summary>
        public void Unindent(float w = 0f) { _current.Indent -= w > 0 ? w : Style.IndentSpacing; _current.CursorPos.X = (float)Math.Round(_current.Rect.X0 + _current.Padding.X + _current.Indent); }

        public Vec2 GetCursorScreenPos() { return _current.CursorPos; }
        /// <summary>
        /// Extends CursorMaxPos, so positions set this way count toward the content size and the
        /// scroll range.
        /// </summary>
        public void SetCursorScreenPos(Vec2 p) { _current.CursorPos = p; _current.CursorMaxPos = new Vec2(Math.Max(_current.CursorMaxPos.X, p.X), Math.Max(_current.CursorMaxPos.Y, p.Y)); _current.IsSameLine = false; }
        public float GetCursorPosX() { return _current.CursorPos.X - _current.Rect.X0; }
        public RectF GetWindowRect() { return _current.Rect; }
        /// <summary>X distance from window origin to the right edge of work area.</summary>
        public float GetContentRegionMaxX() { return _current.WorkRect.X1 - _current.Rect.X0; }
        public float GetWindowWidth() { return _current.Rect.Width; }
        /// <summary>
        /// The Y part subtracts ScrollY from a cursor that already includes -ScrollY, so the
        /// remaining height is measured in content coordinates and does not change with scrolling.
        /// </summary>
        public Vec2 GetContentRegionAvail() { Window w = _current; return new Vec2(w.WorkRect.X1 - w.CursorPos.X, w.WorkRect.Y1 - w.ScrollY - w.CursorPos.Y); }

        //-------------------------------------------------------------------------
        //  WIDTH
        //-------------------------------------------------------------------------
        /// <summary>Resolved width for the next item (consumes stack item width, negative = relative to window right edge).</summary>
        public float CalcItemWidth()
        {
            Window w = _current;
            float width;
            if (!float.IsNaN(_nextItemWidth)) width = _nextItemWidth;
            else if (w.ItemWidthStack.Count > 0) width = w.ItemWidthStack[w.ItemWidthStack.Count - 1];
            else width = w.ItemWidthDefault;
            // A negative width is relative to the right edge of the work area. Example: 300
            // available and width -100 give 200, never below 1; the result is floored to a whole
            // pixel.
            if (width < 0) width = Math.Max(1f, GetContentRegionAvail().X + width);
            return (float)Math.Floor(width);
        }
        /// <summary>
        /// Clears the one-shot width, so SetNextItemWidth affects only the next widget that
        /// consumes it.
        /// </summary>
        private float ConsumeItemWidth() { float v = CalcItemWidth(); _nextItemWidth = float.NaN; return v; }
        public void SetNextItemWidth(float width) { _nextItemWidth = width; }
        /// <summary>
        /// A value of 0 pushes the window's default width; PopItemWidth must balance every push.
        /// </summary>
        public void PushItemWidth(float width) { _current.ItemWidthStack.Add(width == 0 ? _current.ItemWidthDefault : width); }
        public void PopItemWidth() { _current.ItemWidthStack.RemoveAt(_current.ItemWidthStack.Count - 1); }

        public void PushTextWrapPos(float wrapWidth = 0) { _current.TextWrapPosStack.Add(wrapWidth); }
        public void PopTextWrapPos() { _current.TextWrapPosStack.RemoveAt(_current.TextWrapPosStack.Count - 1); }

        /// <summary>
        /// A negative entry or an empty stack means no wrap; 0 wraps at the work area's right edge,
        /// measured from the cursor; positive values are a wrap width in pixels.
        /// </summary>
        private float CurrentWrapWidth()
        {
            Window w = _current;
            if (w.TextWrapPosStack.Count == 0) return 0;
            float v = w.TextWrapPosStack[w.TextWrapPosStack.Count - 1];
            if (v < 0) return 0;
            if (v == 0) return Math.Max(1, w.WorkRect.X1 - w.CursorPos.X);
            return v;
        }

        /// <summary>
        /// Raises the current line to frame height and shifts its text baseline down by
        /// FramePadding.Y, so text placed before framed widgets lines up with their labels.
        /// </summary>
        public void AlignTextToFramePadding()
        {
            Window w = _current;
            w.CurrLineHeight = Math.Max(w.CurrLineHeight, FontSize + Style.FramePadding.Y * 2);
            w.CurrLineTextBaseOffset = Math.Max(w.CurrLineTextBaseOffset, Style.FramePadding.Y);
        }

        public void SetNextItemOpen(bool open) { _nextItemOpen = open; }

        //-------------------------------------------------------------------------
        //  GROUP
        //-------------------------------------------------------------------------
        public void BeginGroup()
        {
            // Starts a group: layout state is saved and Indent is set to the current X, so lines
            // inside the group start at its left edge. CursorMaxPos restarts there to measure the
            // group's extent.
            Window w = _current;
            GroupData g = new GroupData
            {
                BackupCursorPos = w.CursorPos,
                BackupCursorMaxPos = w.CursorMaxPos,
                BackupIndent = w.Indent,
                BackupCurrLineHeight = w.CurrLineHeight,
                BackupCurrLineTextBaseOffset = w.CurrLineTextBaseOffset,
            };
            w.GroupStack.Add(g);
            w.Indent = w.CursorPos.X - w.Rect.X0 - w.Padding.X;
            w.CursorMaxPos = w.CursorPos;
            w.CurrLineHeight = 0;
        }

        /// <summary>
        /// Closes the innermost group. The cursor and line state are restored, and the group's
        /// bounding rect is submitted as one item, so SameLine and the IsItem* queries treat the
        /// whole group as a single widget.
        /// </summary>
        public GroupResult EndGroup()
        {
            Window w = _current;
            GroupData g = w.GroupStack[w.GroupStack.Count - 1];
            w.GroupStack.RemoveAt(w.GroupStack.Count - 1);

            // The rect runs from the group's start to the furthest point its contents reached,
            // never smaller than zero size.
            RectF rect = new RectF(g.BackupCursorPos, new Vec2(Math.Max(w.CursorMaxPos.X, g.BackupCursorPos.X), Math.Max(w.CursorMaxPos.Y, g.BackupCursorPos.Y)));
            w.CursorPos = g.BackupCursorPos;
            w.CursorMaxPos = new Vec2(Math.Max(g.BackupCursorMaxPos.X, w.CursorMaxPos.X), Math.Max(g.BackupCursorMaxPos.Y, w.CursorMaxPos.Y));
            w.Indent = g.BackupIndent;
            w.CurrLineHeight = g.BackupCurrLineHeight;
            // Keeps the deeper of the outer line's baseline and the group's last baseline, so text
            // placed after the group stays aligned.
            w.CurrLineTextBaseOffset = Math.Max(g.BackupCurrLineTextBaseOffset, w.PrevLineTextBaseOffset);
            w.IsSameLine = false;
            ItemSize(rect.Size);

            // The group counts as an id-less item; its hover and edited state come from the flags
            // gathered while it was open.
            LastItemId = 0;
            LastItemRect = rect;
            _lastItemHoveredRaw = ItemHoveredRaw(rect);
            _lastItemHovered = g.Hovered;
            _lastItemEdited = g.Edited;
            // propagate to outer groups
            foreach (var o in w.GroupStack)
            {
                // Outer groups absorb this group's flags, since they contain all of its items.
                o.Hovered |= g.Hovered; o.Active |= g.Active; o.Deactivated |= g.Deactivated;
                o.Edited |= g.Edited; o.ActivatedThisFrame |= g.ActivatedThisFrame;
            }
            return new GroupResult { Hovered = g.Hovered, Active = g.Active, Deactivated = g.Deactivated, Edited = g.Edited, Activated = g.ActivatedThisFrame, Rect = rect };
        }

        //-------------------------------------------------------------------------
        //  TEXT
        //-------------------------------------------------------------------------
        public Vec2 CalcTextSize(string text, bool hideAfterDoubleHash = false, float wrapWidth = 0)
        {
            // Empty or null text still measures one line high with zero width.
            if (string.IsNullOrEmpty(text)) return new Vec2(0, FontSize);
            int len = text.Length;
            if (hideAfterDoubleHash)
            {
                int h = text.IndexOf("##", StringComparison.Ordinal);
                if (h >= 0) len = h;
            }
            if (wrapWidth <= 0)
            {
                // count newlines
                int lines = 1; bool lastNL = false;
                // A trailing newline adds no line, and "\r" does not reset that flag, so CRLF
                // endings count the same. Example: "a\nb\n" gives 2 lines.
                for (int i = 0; i < len; i++) { if (text[i] == '\n') { lines++; lastNL = true; } else if (text[i] != '\r') lastNL = false; }
                if (lastNL) lines--;
                return new Vec2((float)Math.Ceiling(Font.CalcTextWidth(text, 0, len)), Math.Max(1, lines) * FontSize);
            }
            else
            {
                float maxW = 0; int lineCount = 0;
                int start = 0;
                // With wrapping, each newline-separated paragraph is broken at Font.WrapPosition;
                // the width is the widest line with trailing blanks removed, and the height counts
                // every wrapped line.
                while (start <= len)
                {
                    int end = text.IndexOf('\n', start, len - start);
                    if (end < 0) end = len;
                    int p = start;
                    do
                    {
                        int wrap = Font.WrapPosition(text, p, end, wrapWidth);
                        // An empty paragraph still counts as one line.
                        if (p == end) wrap = end;
                        maxW = Math.Max(maxW, Font.CalcTextWidth(text, p, TrimRight(text, p, wrap)));
                        lineCount++;
                        // Blanks at a wrap point start no new line; the next line begins after
                        // them.
                        p = Font.SkipBlanks(text, wrap, end);
                    } while (p < end);
                    if (end == len) break;
                    start = end + 1;
                }
                return new Vec2((float)Math.Ceiling(maxW), lineCount * FontSize);
            }
        }

        /// <summary>
        /// Returns the end index with trailing spaces and tabs removed, never moving before start.
        /// </summary>
        private static int TrimRight(string text, int start, int end)
        {
            while (end > start && (text[end - 1] == ' ' || text[end - 1] == '\t')) end--; return end;
        }

        //-------------------------------------------------------------------------
        //  RENDERING
        //-------------------------------------------------------------------------
        internal void RenderText(Vec2 pos, string text, uint col, int start = 0, int end = -1, float wrapWidth = 0)
        {
            // Draws into the current window's list and runs no layout; callers place the text with
            // their own ItemSize.
            _current.Dl.AddText(Font, pos, col, text, start, end, wrapWidth);
        }

        /// <summary>
        /// Draws text up to any "##" and aligns it inside bb by fraction, for example (0.5, 0.5) to
        /// centre. Text larger than bb is never shifted left or up past its edges. A clip rect is
        /// pushed only when the text overflows the clip area.
        /// </summary>
        internal void RenderTextClipped(RectF bb, string text, Vec2 align, uint col, RectF? clip = null)
        {
            int end = text.IndexOf("##", StringComparison.Ordinal);
            if (end < 0) end = text.Length;
            if (end == 0) return;
            Vec2 size = new Vec2(Font.CalcTextWidth(text, 0, end), FontSize);
            Vec2 pos = bb.Min;
            if (align.X > 0) pos.X = Math.Max(pos.X, bb.X0 + (bb.Width - size.X) * align.X);
            if (align.Y > 0) pos.Y = Math.Max(pos.Y, bb.Y0 + (bb.Height - size.Y) * align.Y);
            RectF cr = clip ?? bb;
            bool needClip = pos.X + size.X > cr.X1 || pos.Y + size.Y > cr.Y1 || pos.X < cr.X0;
            if (needClip) _current.Dl.PushClipRect(cr, true);
            _current.Dl.AddText(Font, pos, col, text, 0, end, 0);
            if (needClip) _current.Dl.PopClipRect();
        }

        /// <summary>
        /// A negative rounding uses Style.FrameRounding; no border is drawn here.
        /// </summary>
        internal void RenderFrame(RectF bb, uint col, bool border = false, float rounding = -1)
        {
            if (rounding < 0) rounding = Style.FrameRounding;
            _current.Dl.AddRectFilled(bb, col, rounding);
        }

        /// <summary>
        /// Draws a filled triangle inside a font-height box at pos. Up and Left reuse the Down and
        /// Right vertices with the radius negated; scale shrinks the triangle and its vertical
        /// centre.
        /// </summary>
        internal void RenderArrow(DrawList dl, Vec2 pos, uint col, Dir dir, float scale = 1f)
        {
            float h = FontSize, r = h * 0.40f * scale;
            Vec2 center = pos + new Vec2(h * 0.5f, h * 0.5f * scale);
            Vec2 a, b, c;
            if (dir == Dir.Up || dir == Dir.Down)
            {
                if (dir == Dir.Up) r = -r;
                a = new Vec2(0, 0.75f) * r; b = new Vec2(-0.866f, -0.75f) * r; c = new Vec2(0.866f, -0.75f) * r;
            }
            else
            {
                if (dir == Dir.Left) r = -r;
                a = new Vec2(0.75f, 0) * r; b = new Vec2(-0.75f, 0.866f) * r; c = new Vec2(-0.75f, -0.866f) * r;
            }
            dl.AddTriangleFilled(center + a, center + b, center + c, col);
        }

        /// <summary>
        /// Strokes a three-point tick inside a box of size sz at pos. Example: sz 12 gives
        /// thickness 2.4, then sz 10.8 and thirds of 3.6.
        /// </summary>
        internal void RenderCheckMark(DrawList dl, Vec2 pos, uint col, float sz)
        {
            float thickness = Math.Max(sz / 5.0f, 1.0f);
            sz -= thickness * 0.5f;
            pos += new Vec2(thickness * 0.25f, thickness * 0.25f);
            float third = sz / 3.0f;
            float bx = pos.X + third, by = pos.Y + sz - third * 0.5f;
            dl.PathLineTo(new Vec2(bx - third, by - third));
            dl.PathLineTo(new Vec2(bx, by));
            dl.PathLineTo(new Vec2(bx + third * 2, by - third * 2));
            dl.PathStroke(col, false, thickness);
        }

        internal void RenderBullet(DrawList dl, Vec2 pos, uint col)
        {
            // The circle's segment count grows with font size.
            dl.AddCircleFilled(pos, FontSize * 0.2f, col, FontSize < 22f ? 8 : FontSize < 40f ? 12 : 0);
        }

        // Public text API

        public void TextUnformatted(string text) { TextEx(text, GetColor(StyleCol.Text)); }
        public void Text(string text) { TextEx(text, GetColor(StyleCol.Text)); }
        public void TextDisabled(string text) { TextEx(text, GetColor(StyleCol.TextDisabled)); }
        public void TextColored(uint col, string text) { TextEx(text, GetColor(col)); }
        /// <summary>
        /// Wraps at the work area's right edge for just this text.
        /// </summary>
        public void TextWrapped(string text) { PushTextWrapPos(0); TextEx(text, GetColor(StyleCol.Text)); PopTextWrapPos(); }
        public void TextWrappedColored(uint col, string text) { PushTextWrapPos(0); TextEx(text, GetColor(col)); PopTextWrapPos(); }

        /// <summary>
        /// Draws at the line's text baseline offset and sizes the item with baseline 0, so ItemSize
        /// grows the line by any offset that earlier framed items introduced.
        /// </summary>
        private void TextEx(string text, uint col)
        {
            Window w = _current;
            float wrap = CurrentWrapWidth();
            Vec2 pos = new Vec2(w.CursorPos.X, w.CursorPos.Y + w.CurrLineTextBaseOffset);
            Vec2 size = CalcTextSize(text ?? "", false, wrap);
            RectF bb = RectF.FromSize(pos.X, pos.Y, size.X, size.Y);
            ItemSize(size, 0f);
            // Clipped text still advances the layout but draws nothing.
            if (!ItemAdd(bb, 0)) return;
            w.Dl.AddText(Font, pos, col, text ?? "", 0, -1, wrap);
        }

        /// <summary>
        /// Writes label, then the value at valueX from the window's left edge, wrapped at the work
        /// area's edge.
        /// </summary>
        public void LabelText(string label, string value, float valueX)
        {
            TextUnformatted(label);
            SameLine(valueX, -1f);
            TextWrapped(value);
        }

        public void Bullet()
        {
            Window w = _current;
            // The bullet matches the line's height when the line holds a framed item, but is never
            // taller than a frame or shorter than a font line.
            float lineH = Math.Max(Math.Min(w.CurrLineHeight, FontSize + Style.FramePadding.Y * 2), FontSize);
            RectF bb = RectF.FromSize(w.CursorPos.X, w.CursorPos.Y, FontSize, lineH);
            ItemSize(bb.Size);
            // SameLine runs even when the bullet is clipped, so the following item always sits
            // beside it.
            if (!ItemAdd(bb, 0)) { SameLine(0f, Style.FramePadding.X * 2); return; }
            RenderBullet(w.Dl, new Vec2(bb.X0 + Style.FramePadding.X + FontSize * 0.5f, bb.Y0 + lineH * 0.5f), GetColor(StyleCol.Text));
            SameLine(0f, Style.FramePadding.X * 2);
        }

        //-------------------------------------------------------------------------
        //  BUTTONS
        //-------------------------------------------------------------------------
        private Vec2 CalcItemSize(Vec2 size, float defaultW, float defaultH)
        {
            // Zero takes the default size; negative is relative to the available region, for
            // example -10 with 200 available gives 190, with a floor of 4.
            if (size.X == 0) size.X = defaultW;
            else if (size.X < 0) size.X = Math.Max(4, GetContentRegionAvail().X + size.X);
            if (size.Y == 0) size.Y = defaultH;
            else if (size.Y < 0) size.Y = Math.Max(4, GetContentRegionAvail().Y + size.Y);
            return size;
        }

        public bool Button(string label, Vec2 size = default(Vec2), ButtonFlags flags = ButtonFlags.None, Vec2? textAlign = null)
        {
            uint id = GetId(label);
            string text = LabelText(label);
            Vec2 textSize = CalcTextSize(text);
            var pos = _current.CursorPos;
            // The default size is the label plus frame padding, so Button("OK") fits its text.
            size = CalcItemSize(size, textSize.X + Style.FramePadding.X * 2, textSize.Y + Style.FramePadding.Y * 2);
            RectF bb = new RectF(pos, pos + size);
            ItemSize(size, Style.FramePadding.Y);
            if (!ItemAdd(bb, id)) return false;

            bool pressed = ButtonBehavior(bb, id, out var hovered, out var held, flags);
            // The active colour shows only while held and still hovered; dragging off the button
            // drops it back to the normal colour.
            uint bg = GetColor(held && hovered ? StyleCol.ButtonActive : hovered ? StyleCol.ButtonHovered : StyleCol.Button);
            RenderFrame(bb, bg);
            RenderTextClipped(
                new RectF(bb.X0 + Style.FramePadding.X, bb.Y0 + Style.FramePadding.Y, bb.X1 - Style.FramePadding.X, bb.Y1 - Style.FramePadding.Y), 
                text,  textAlign ?? new Vec2(0.5f,0.5f), GetColor(StyleCol.Text));
            return pressed;
        }

        /// <summary>
        /// While on, the button's normal colour is swapped for the active colour for just this
        /// call; a press flips the flag.
        /// </summary>
        public bool ToggleButton(string label, ref bool on, float width = 0)
        {
            if (on) PushColor(StyleCol.Button, Style.Colors[(int)StyleCol.ButtonActive]);
            bool pressed = Button(label, new Vec2(width, 0));
            if (on) PopColor();
            if (pressed) on = !on;
            return pressed;
        }

        /// <summary>
        /// Draws a button with no vertical padding by temporarily changing Style.FramePadding and
        /// restoring it afterwards.
        /// </summary>
        public bool SmallButton(string label)
        {
            Vec2 s = Style.FramePadding;
            Style.FramePadding = new Vec2(s.X, 0);
            bool r = Button(label);
            Style.FramePadding = s;
            return r;
        }

        public bool ArrowButton(string strId, Dir dir, Vec2 size = default(Vec2), ButtonFlags flags = ButtonFlags.None)
        {
            uint id = GetId(strId);
            float h = FrameHeight();
            if (size.X <= 0) size = new Vec2(h, h);
            var pos = _current.CursorPos;
            RectF bb = new RectF(pos, pos + size);
            // The frame baseline applies only when the button is at least frame height, so smaller
            // arrow buttons do not push the line's text down.
            ItemSize(size, size.Y >= FrameHeight() ? Style.FramePadding.Y : -1f);
            if (!ItemAdd(bb, id)) return false;
            bool pressed = ButtonBehavior(bb, id, out var hovered, out var held, flags);
            uint bg = GetColor(held && hovered ? StyleCol.ButtonActive : hovered ? StyleCol.ButtonHovered : StyleCol.Button);
            RenderFrame(bb, bg);
            RenderArrow(_current.Dl, new Vec2(bb.X0 + Math.Max(0, (size.X - FontSize) * 0.5f), bb.Y0 + Math.Max(0, (size.Y - FontSize) * 0.5f)), GetColor(StyleCol.Text), dir);
            return pressed;
        }

        /// <summary>
        /// Behaves as a button with no drawing; the out values are false when the item is clipped.
        /// </summary>
        public bool InvisibleButton(string strId, Vec2 size, out bool hovered, out bool held, ButtonFlags flags = ButtonFlags.None)
        {
            uint id = GetId(strId);
            size = CalcItemSize(size, 0, 0);
            var pos = _current.CursorPos;
            RectF bb = new RectF(pos, pos + size);
            ItemSize(size);
            hovered = held = false;
            if (!ItemAdd(bb, id)) return false;
            return ButtonBehavior(bb, id, out hovered, out held, flags);
        }

        /// <summary>
        /// The button opens a popup keyed by its label, with Yes and No buttons; only Yes returns
        /// true, on the frame it is pressed.
        /// </summary>
        public bool ConfirmButton(string label, float width, string message)
        {
            bool confirmed = false;
            if (Button(label, new Vec2(width, 0)))
                OpenPopup(label);
            if (BeginPopup(label, maxHeight: float.MaxValue))
            {
                TextUnformatted(message);
                // Each answer button gets half of the wider of the message and the available
                // width, minus inner spacing, and at least five font heights.
                float w = (float)Math.Floor((Math.Max(GetContentRegionAvail().X, CalcTextSize(message).X)) / 2 - Style.ItemInnerSpacing.X);
                w = Math.Max(w, FontSize * 5);
                if (Button(Icons.Ok + " Yes", new Vec2(w, 0))) { CloseCurrentPopup(); confirmed = true; }
                SameLine();
                if (Button(Icons.Cancel + " No", new Vec2(w, 0))) { CloseCurrentPopup(); }
                EndPopup();
            }
            return confirmed;
        }

        /// <summary>
        /// Saves the previous colour on a stack; PopColor restores entries newest first, so pushes
        /// and pops must nest.
        /// </summary>
        public void PushColor(StyleCol c, uint value)
        {
            _colorStack.Add(new KeyValuePair<StyleCol, uint>(c, Style.Colors[(int)c]));
            Style.Colors[(int)c] = value;
        }
        public void PopColor(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                var e = _colorStack[_colorStack.Count - 1]; _colorStack.RemoveAt(_colorStack.Count - 1);
                Style.Colors[(int)e.Key] = e.Value;
            }
        }

        //-------------------------------------------------------------------------
        //  CHECKBOX
        //-------------------------------------------------------------------------
        public bool Checkbox(string label, ref bool v)
        {
            uint id = GetId(label);
            string display = LabelText(label);
            Vec2 labelSize = CalcTextSize(display);
            float sz = FrameHeight();
            var pos = _current.CursorPos;
            float totalW = sz + (labelSize.X > 0 ? Style.ItemInnerSpacing.X + labelSize.X : 0);
            RectF total = new RectF(pos.X, pos.Y, pos.X + totalW, pos.Y + labelSize.Y + Style.FramePadding.Y * 2);
            ItemSize(total.Size, Style.FramePadding.Y);
            if (!ItemAdd(total, id)) return false;
            // The hit area covers the box and its label, so clicking the text also toggles.
            bool pressed = ButtonBehavior(total, id, out var hovered, out var held);
            if (pressed) { v = !v; MarkItemEdited(id); }
            RectF box = new RectF(pos.X, pos.Y, pos.X + sz, pos.Y + sz);
            RenderFrame(box, GetColor(held && hovered ? StyleCol.FrameBgActive : hovered ? StyleCol.FrameBgHovered : StyleCol.FrameBg));
            if (v)
            {
                // The tick is inset by a sixth of the box size, at least 1 pixel; for example, box
                // 19 gives an inset of 3 and a tick of size 13.
                float pad = Math.Max(1f, (float)Math.Floor(sz / 6f));
                RenderCheckMark(_current.Dl, new Vec2(box.X0 + pad, box.Y0 + pad), GetColor(StyleCol.CheckMark), sz - pad * 2);
            }
            if (labelSize.X > 0)
                RenderText(new Vec2(box.X1 + Style.ItemInnerSpacing.X, box.Y0 + Style.FramePadding.Y), display, GetColor(StyleCol.Text));
            return pressed;
        }

        //-------------------------------------------------------------------------
        //  SEPARATOR / PROGRESS
        //-------------------------------------------------------------------------
        public void Separator()
        {
            // The line extends into half of the window padding on both sides and stops short of
            // the scrollbar column.
            Window w = _current;
            float x1 = w.Rect.X0 + w.Padding.X * 0.5f;
            float x2 = w.Rect.X1 - w.Padding.X * 0.5f - (w.HasScrollbar ? Style.ScrollbarSize : 0f);
            float y = w.CursorPos.Y;
            RectF bb = new RectF(x1, y, x2, y + 1f);
            ItemSize(new Vec2(0, 1f));
            if (!ItemAdd(bb, 0)) return;
            w.Dl.PrimRect(bb.X0, bb.Y0, bb.X1, bb.Y1, GetColor(StyleCol.Separator));
        }

        public void ProgressBar(float fraction, float width, string overlay = null)
        {
            Vec2 pos = _current.CursorPos;
            // A width of zero or less makes the bar span the available width; the fraction is
            // clamped to 0..1 before drawing.
            Vec2 size = CalcItemSize(new Vec2(width <= 0 ? -1e-45f : width, 0), CalcItemWidth(), FrameHeight());
            if (width <= 0) size.X = GetContentRegionAvail().X;
            RectF bb = new RectF(pos, pos + size);
            ItemSize(size, Style.FramePadding.Y);
            if (!ItemAdd(bb, 0)) return;
            RenderFrame(bb, GetColor(StyleCol.FrameBg));
            fraction = Math.Max(0f, Math.Min(1f, fraction));
            if (fraction > 0)
                _current.Dl.AddRectFilled(new RectF(bb.X0, bb.Y0, bb.X0 + bb.Width * fraction, bb.Y1), GetColor(StyleCol.PlotHistogram), Style.FrameRounding);
            if (!string.IsNullOrEmpty(overlay))
                RenderTextClipped(bb, overlay, new Vec2(0.5f, 0.5f), GetColor(StyleCol.Text));
        }

        /// <summary>Horizontal draggable splitter; returns delta Y while dragging.</summary>
        public float HorizontalSplitter(string strId, float height = 5f)
        {
            // Spans the available width. While the splitter is held it returns this frame's mouse
            // Y movement, which the caller adds to the size it controls; otherwise it returns 0.
            uint id = GetId(strId);
            Vec2 pos = _current.CursorPos;
            Vec2 size = new Vec2(GetContentRegionAvail().X, height);
            RectF bb = new RectF(pos, pos + size);
            ItemSize(size);
            if (!ItemAdd(bb, id)) return 0;
            bool hovered, held;
            ButtonBehavior(bb, id, out hovered, out held);
            RenderFrame(bb, GetColor(held && hovered ? StyleCol.ButtonActive : hovered || held ? StyleCol.ButtonHovered : StyleCol.Button), false, -1);
            if (!held) return 0;
            return MouseDelta.Y;
        }

        //-------------------------------------------------------------------------
        //  SLIDERS
        //-------------------------------------------------------------------------
        public bool SliderDouble(string label, ref double v, double min, double max, int decimals, bool isInt, string format = null, float width = -1)
        {
            uint id = GetId(label);
            string display = LabelText(label);
            float w = width >= 0 ? width : ConsumeItemWidth();
            Vec2 labelSize = CalcTextSize(display);
            var pos = _current.CursorPos;
            RectF frame = new RectF(pos.X, pos.Y, pos.X + w, pos.Y + FrameHeight());
            RectF total = new RectF(frame.X0, frame.Y0, frame.X1 + (labelSize.X > 0 ? Style.ItemInnerSpacing.X + labelSize.X : 0), frame.Y1);
            ItemSize(total.Size, Style.FramePadding.Y);
            // XOR with a nonzero constant, so the text-edit id always differs from the slider's
            // own id. A value being typed is kept when the slider scrolls out of view.
            uint textId = id ^ 0x5A5A5A5Au;
            // When the slider's text edit is active, it keeps running even while the frame is
            // clipped.
            if (!ItemAdd(frame, id) && ActiveId != textId) return false;

            bool hovered = ItemHoverable(frame, id);
            // Ctrl+click switches to typing: the value is preloaded as text with everything
            // selected.
            if (hovered && MouseClicked[0] && IO.KeyCtrl)
                StartTextEdit(textId, FormatNumber(v, isInt ? 0 : decimals), true);

            if (ActiveId == textId)
            {
                // Slider is in edit mode; InputText is wrapped under textId
                bool changed = false;
                // Points LastItemId at the text-edit id, so IsItemActive and the other queries
                // follow the text field while typing.
                LastItemId = textId;
                bool committed; string result;
                if (InputTextCore(textId, frame, out committed, out result, NumericFilter))
                {
                    double nv;
                    // Only a committed, parseable entry applies; it is rounded for integer sliders
                    // and clamped to [min, max].
                    if (committed && TryParseNumber(result, out nv))
                    {
                        if (isInt) nv = Math.Round(nv);
                        nv = Math.Max(min, Math.Min(max, nv));
                        if (nv != v) { v = nv; changed = true; MarkItemEdited(textId); }
                    }
                }
                ItemUpdateStatus(textId);
                if (labelSize.X > 0) RenderText(new Vec2(frame.X1 + Style.ItemInnerSpacing.X, frame.Y0 + Style.FramePadding.Y), display, GetColor(StyleCol.Text));
                return changed;
            }

            // A plain click starts dragging; the value follows the mouse from this frame on.
            if (hovered && MouseClicked[0] && !IO.KeyCtrl) SetActiveId(id);
            bool valueTextChanged = false;
            // grab size
            float grabPad = 2f;
            float sliderW = frame.Width - grabPad * 2;
            float grabW = Style.GrabMinSize;
            double range = max - min;
            // Integer sliders size the grab to one step. Example: 0..4 on a 196-pixel track gives
            // 196 / 5 = 39.2, or GrabMinSize if that is larger.
            if (isInt && range >= 0) grabW = Math.Max((float)(sliderW / (range + 1)), Style.GrabMinSize);
            grabW = Math.Min(grabW, sliderW);
            float slideableW = sliderW - grabW;
            // x0 is the grab centre at the minimum value. Example: frame width 200 and grab 10
            // give slideableW 186; the mouse 100 px from the frame's left gives t = (100 - 7) /
            // 186 = 0.5, so 5 on a 0..10 slider.
            float x0 = frame.X0 + grabPad + grabW * 0.5f;

            if (ActiveId == id)
            {
                if (IO.MouseDown[0])
                {
                    float t = slideableW > 0 ? (IO.MousePos.X - x0) / slideableW : 0;
                    t = Math.Max(0f, Math.Min(1f, t));
                    double nv = min + range * t;
                    // Values snap to whole numbers, or to the given decimals capped at 10, so
                    // dragging cannot produce more precision than is displayed.
                    nv = isInt ? Math.Round(nv) : Math.Round(nv, Math.Max(0, Math.Min(10, decimals)));
                    nv = Math.Max(min, Math.Min(max, nv));
                    if (nv != v) { v = nv; valueTextChanged = true; MarkItemEdited(id); }
                }
                else ClearActiveId();
            }
            ItemUpdateStatus(id);

            uint bgcol = GetColor(ActiveId == id ? StyleCol.FrameBgActive : hovered ? StyleCol.FrameBgHovered : StyleCol.FrameBg);
            RenderFrame(frame, bgcol);
            // A zero range pins the grab to the left end instead of dividing by zero.
            float t2 = range != 0 ? (float)((v - min) / range) : 0;
            t2 = Math.Max(0f, Math.Min(1f, t2));
            float gx = x0 + slideableW * t2;
            RectF grab = new RectF((float)Math.Round(gx - grabW * 0.5f), frame.Y0 + grabPad, (float)Math.Round(gx + grabW * 0.5f), frame.Y1 - grabPad);
            _current.Dl.AddRectFilled(grab, GetColor(ActiveId == id ? StyleCol.SliderGrabActive : StyleCol.SliderGrab), Style.GrabRounding);

            string valStr = format ?? FormatNumber(v, isInt ? 0 : decimals);
            RenderTextClipped(frame, valStr, new Vec2(0.5f, 0.5f), GetColor(StyleCol.Text));
            if (labelSize.X > 0) RenderText(new Vec2(frame.X1 + Style.ItemInnerSpacing.X, frame.Y0 + Style.FramePadding.Y), display, GetColor(StyleCol.Text));
            return valueTextChanged;
        }

        /// <summary>
        /// A slider with step buttons on its right and the label after them, inside a group under
        /// an id scope named by the label; the group state reports the combined hover and edits.
        /// </summary>
        public bool SliderWithButtons(string label, ref double v, double min, double max, double step, int decimals, bool isInt = false, string format = null)
        {
            string display = LabelText(label);
            float frameH = FrameHeight();
            float spacingX = Style.ItemInnerSpacing.X;
            float w = ConsumeItemWidth();
            bool changed = false;
            BeginGroup();
            PushId(label);
            // The slider width leaves room for two square buttons and their spacing, and is at
            // least 1.
            float sliderW = Math.Max(1f, w - 2 * (spacingX + frameH));
            changed |= SliderDouble("##value", ref v, min, max, decimals, isInt, format, sliderW);
            SameLine(0, spacingX);
            // The step buttons fire on click and repeat while held; results are rounded and
            // clamped at min and max.
            if (ArrowStepButton("<", frameH) && v > min) { v = Math.Max(min, RoundStep(v - step, decimals, isInt)); changed = true; MarkItemEdited(LastItemId); }
            SameLine(0, spacingX);
            if (ArrowStepButton(">", frameH) && v < max) { v = Math.Min(max, RoundStep(v + step, decimals, isInt)); changed = true; MarkItemEdited(LastItemId); }
            PopId();
            if (display.Length > 0) { SameLine(0, spacingX); TextUnformatted(display); }
            EndGroup();
            return changed;
        }

        private bool ArrowStepButton(string glyph, float size)
        {
            return Button(glyph, new Vec2(size, 0), ButtonFlags.PressedOnClick | ButtonFlags.Repeat);
        }

        /// <summary>
        /// Rounds to the displayed precision, so repeated steps do not accumulate floating-point
        /// drift.
        /// </summary>
        private static double RoundStep(double v, int decimals, bool isInt)
        {
            if (!isInt) return Math.Round(v, Math.Max(0, Math.Min(10, decimals)));
            return Math.Round(v);
        }

        /// <summary>
        /// Uses the invariant culture, so the decimal point is always "."; decimals are capped at
        /// 10. Math.Round uses round-half-to-even, so FormatNumber(2.5, 0) gives "2".
        /// </summary>
        public static string FormatNumber(double v, int decimals)
        {
            if (decimals <= 0) return Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
            return v.ToString("F" + Math.Min(10, decimals), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses with the invariant culture and allows exponents, so "1e3" gives 1000; NaN and
        /// infinities are rejected.
        /// </summary>
        public static bool TryParseNumber(string s, out double v)
        {
            s = (s ?? "").Trim();
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// Accepts characters that can appear in a float literal; the result may still fail
        /// TryParseNumber.
        /// </summary>
        internal static bool NumericFilter(char c)
        {
            return (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '+' || c == 'e' || c == 'E';
        }

        //-------------------------------------------------------------------------
        //  COMBO / SELECTABLE
        //-------------------------------------------------------------------------
        public bool BeginCombo(string label, string preview, float width = -1f, int popupMaxItems = 8)
        {
            // A combo frame with the preview on the left and an arrow square on the right. A click
            // opens the list popup under the frame, and returns true while it is open, so the
            // caller must add items and call EndCombo.
            uint id = GetId(label);
            string display = LabelText(label);
            Vec2 labelSize = CalcTextSize(display);
            float w = width >= 0 ? width : ConsumeItemWidth(); float frameH = FrameHeight();
            var pos = _current.CursorPos;
            RectF frame = new RectF(pos.X, pos.Y, pos.X + w, pos.Y + FrameHeight());
            RectF total = new RectF(frame.X0, frame.Y0, frame.X1 + (labelSize.X > 0 ? Style.ItemInnerSpacing.X + labelSize.X : 0), frame.Y1);
            ItemSize(total.Size, Style.FramePadding.Y);
            if (!ItemAdd(frame, id)) return false;

            // The popup id is derived from the combo's own id, so each combo owns a distinct
            // popup.
            string popupId = "##combo" + id.ToString(CultureInfo.InvariantCulture);
            bool isOpen = IsPopupOpen(popupId);
            bool pressed = ButtonBehavior(frame, id, out var hovered, out var held);
            // A click on an open combo closes every popup, not only this one.
            if (pressed && !isOpen) { OpenPopup(popupId); isOpen = true; }
            else if (pressed) { CloseAllPopups(); isOpen = false; }

            // arrow button at the right
            float arrowX0 = Math.Max(frame.X0, frame.X1 - frameH);
            var dl = _current.Dl;
            dl.AddRectFilled(new RectF(frame.X0, frame.Y0, arrowX0, frame.Y1), GetColor(hovered ? StyleCol.FrameBgHovered : StyleCol.FrameBg), Style.FrameRounding,
                w <= frameH ? Corners.All : Corners.TopLeft | Corners.BottomLeft);
            dl.AddRectFilled(new RectF(arrowX0, frame.Y0, frame.X1, frame.Y1), GetColor(isOpen || hovered ? StyleCol.ButtonHovered : StyleCol.Button), Style.FrameRounding,
                w <= frameH ? Corners.All : Corners.TopRight | Corners.BottomRight);
            // The arrow is drawn only when the frame is wide enough to hold it.
            if (arrowX0 + frameH - Style.FramePadding.X <= frame.X1)
                RenderArrow(dl, new Vec2(arrowX0 + Style.FramePadding.Y, frame.Y0 + Style.FramePadding.Y), GetColor(StyleCol.Text), Dir.Down);
            if (!string.IsNullOrEmpty(preview))
                RenderTextClipped(new RectF(frame.X0 + Style.FramePadding.X, frame.Y0 + Style.FramePadding.Y, arrowX0, frame.Y1), preview, new Vec2(0, 0), GetColor(StyleCol.Text),
                    new RectF(frame.X0, frame.Y0, arrowX0, frame.Y1));

            if (labelSize.X > 0)
                RenderText(new Vec2(frame.X1 + Style.ItemInnerSpacing.X, frame.Y0 + Style.FramePadding.Y), display, GetColor(StyleCol.Text));

            if (!isOpen) return false;
            // popup max height
            float popupMaxHeight = (FontSize + Style.ItemSpacing.Y) * popupMaxItems - Style.ItemSpacing.Y + Style.WindowPadding.Y * 2;
            // Anchored at the frame's bottom-left, at least as wide as the frame. The height
            // allows popupMaxItems rows; for example, font 13, spacing 4, 8 items and window
            // padding 8 give 17 × 8 - 4 + 16 = 148.
            return BeginPopup(popupId, new Vec2(frame.X0, frame.Y1), frame.Width, popupMaxHeight);
        }

        /// <summary>
        /// Must be called only when BeginCombo returned true.
        /// </summary>
        public void EndCombo() { EndPopup(); }

        public bool Selectable(string label, bool selected = false, bool closePopup = true, float width = 0, bool spanAllWidth = true)
        {
            uint id = GetId(label);
            string text = LabelText(label);
            Vec2 textSize = CalcTextSize(text);
            var pos = _current.CursorPos;
            // By default the row spans the available width, so the whole row is clickable; a
            // positive width overrides this.
            float itemW = spanAllWidth ? Math.Max(textSize.X, GetContentRegionAvail().X) : textSize.X;
            if (width > 0) itemW = width;
            Vec2 size = new Vec2(itemW, textSize.Y);
            ItemSize(size);

            // The hit rect grows by half of ItemSpacing on each side, floored on the top and left.
            // Example: spacing (8, 4) adds 4 and 2 there and the remainder on the other sides, so
            // stacked rows touch without gaps.
            float spacingX = (float)Math.Floor(Style.ItemSpacing.X * 0.5f), spacingY = (float)Math.Floor(Style.ItemSpacing.Y * 0.5f);
            RectF bb = new RectF(pos.X - spacingX, pos.Y - spacingY, pos.X + itemW + (Style.ItemSpacing.X - spacingX), pos.Y + size.Y + (Style.ItemSpacing.Y - spacingY));
            if (!ItemAdd(bb, id)) return false;

            bool pressed = ButtonBehavior(bb, id, out var hovered, out var held);
            if (hovered || selected)
            {
                uint col = GetColor(held && hovered ? StyleCol.HeaderActive : hovered ? StyleCol.HeaderHovered : StyleCol.Header);
                RenderFrame(bb, col, false, 0f);
            }
            RenderTextClipped(new RectF(pos.X, pos.Y, pos.X + itemW, pos.Y + size.Y), text, Vec2.Zero, GetColor(StyleCol.Text), bb);

            // Inside a popup, choosing a row closes the innermost open popup.
            if (pressed && closePopup && _beginPopupStack.Count > 0) CloseCurrentPopup();
            return pressed;
        }

        public bool ComboWithButtons(string label, IList<string> items, ref int index, string previewIfNone = null)
        {
            string display = LabelText(label);
            float frameH = FrameHeight();
            float spacingX = Style.ItemInnerSpacing.X;
            // The combo's width leaves room for the two arrow buttons and their spacing; the combo
            // is never narrower than 1.
            float w = ConsumeItemWidth() - 2 * (spacingX + frameH);
            bool changed = false;
            BeginGroup();
            PushId(label);
            // An out-of-range index shows previewIfNone, or an empty preview.
            string preview = (index >= 0 && index < items.Count) ? items[index] : (previewIfNone ?? "");
            if (BeginCombo("##value", preview, Math.Max(1, w)))
            {
                for (int i = 0; i < items.Count; i++)
                {
                    PushId(i);
                    // PushId(i) keeps duplicate item labels distinct.
                    if (Selectable(items[i], i == index)) { index = i; changed = true; MarkItemEdited(LastItemId); }
                    PopId();
                }
                EndCombo();
            }
            // Both arrows are disabled when the list is empty.
            BeginDisabled(items.Count == 0);
            SameLine(0, spacingX);
            // The arrows wrap around. From index -1, "<" goes to the last item and ">" goes to 0.
            if (Button("<", new Vec2(frameH, 0)) && items.Count > 0) { index = index <= 0 ? items.Count - 1 : index - 1; changed = true; MarkItemEdited(LastItemId); }
            SameLine(0, spacingX);
            if (Button(">", new Vec2(frameH, 0)) && items.Count > 0) { index = index >= items.Count - 1 ? 0 : index + 1; changed = true; MarkItemEdited(LastItemId); }
            EndDisabled();
            PopId();
            if (display.Length > 0) { SameLine(0, spacingX); TextUnformatted(display); }
            EndGroup();
            return changed;
        }

        //-------------------------------------------------------------------------
        //  TREE NODE
        //-------------------------------------------------------------------------
        public bool TreeNode(string label, TreeNodeFlags flags = TreeNodeFlags.None, string rightText = null)
        {
            // The id comes from the full label, while the display text stops at "##".
            uint id = GetId(label);
            return TreeNodeBehavior(id, flags, LabelText(label), rightText);
        }
        /// <summary>
        /// A framed header that never pushes onto the tree stack, so no TreePop is needed.
        /// </summary>
        public bool CollapsingHeader(string label, TreeNodeFlags flags = TreeNodeFlags.None)
        {
            return TreeNode(label, flags | TreeNodeFlags.Framed | TreeNodeFlags.NoTreePushOnOpen);
        }
        /// <summary>
        /// Reads the same stored state that clicks toggle, under the current id scope.
        /// </summary>
        public bool TreeNodeIsOpen(string label, bool defaultOpen) { return GetBool(GetId(label), defaultOpen); }
        public void SetTreeNodeOpen(string label, bool open) { SetBool(GetId(label), open); }

        private bool TreeNodeBehavior(uint id, TreeNodeFlags flags, string text, string rightText)
        {
            Window w = _current;
            bool framed = (flags & TreeNodeFlags.Framed) != 0;
            // Unframed nodes take vertical padding from the line's baseline, so they sit level
            // with framed items placed before them with SameLine.
            Vec2 padding = framed ? Style.FramePadding : new Vec2(Style.FramePadding.X, Math.Min(w.CurrLineTextBaseOffset, Style.FramePadding.Y));
            Vec2 labelSize = CalcTextSize(text);
            float leftW = FontSize + (framed ? padding.X * 3 : padding.X * 2);
            float textOffY = Math.Max(padding.Y, w.CurrLineTextBaseOffset);
            float arrowAndLabelW = FontSize + labelSize.X + padding.X * 2;
            // The row takes the line's height, capped at frame height, but is never shorter than
            // the label plus padding.
            float lineH = Math.Max(Math.Min(w.CurrLineHeight, FontSize + Style.FramePadding.Y * 2), labelSize.Y + padding.Y * 2);
            var pos = w.CursorPos;
            RectF bbRow = new RectF(pos.X, pos.Y, w.WorkRect.X1, pos.Y + lineH);
            if (framed)
            {
                // A framed header stretches into half of the window padding on both sides.
                bbRow.X0 = w.WorkRect.X0 + w.Indent - (float)Math.Floor(w.Padding.X * 0.5f - 1f);
                bbRow.X1 += (float)Math.Floor(w.Padding.X * 0.5f);
            }
            float centerX = 0;
            if ((flags & TreeNodeFlags.CenterLabel) != 0)
            {
                float totalW = CalcItemWidth();
                // CenterLabel centres the arrow and label within the item width. Example: width
                // 200, label 60, font 13 and padding 4 give floor(63.5) - 4 = 59.
                centerX = Math.Max(0, (float)Math.Floor((totalW - labelSize.X - FontSize) * 0.5f) - padding.X);
            }
            Vec2 textPos = new Vec2(pos.X + leftW + centerX, pos.Y + textOffY);
            ItemSize(new Vec2(arrowAndLabelW + centerX, lineH), padding.Y);

            // Unframed nodes are clickable only over the arrow and label, plus a margin, unless
            // SpanAvailWidth is set.
            RectF bbLabel = bbRow;
            if (!framed && (flags & TreeNodeFlags.SpanAvailWidth) == 0)
                bbLabel.X1 = pos.X + centerX + arrowAndLabelW + (labelSize.X > 0 ? Style.ItemSpacing.X * 2 : 0);

            // Open state persists in bool storage under the node's id; DefaultOpen applies only
            // until the state is first stored.
            bool open = GetBool(id, (flags & TreeNodeFlags.DefaultOpen) != 0);
            // A pending SetNextItemOpen overrides the state and writes it to storage, then is
            // consumed.
            if (_nextItemOpen != null) { open = _nextItemOpen.Value; SetBool(id, open); _nextItemOpen = null; }

            if (!ItemAdd(bbLabel, id))
            {
                // A clipped open node still pushes, so the caller's TreePop stays balanced.
                if (open && (flags & TreeNodeFlags.NoTreePushOnOpen) == 0) TreePushRaw(id);
                return open;
            }

            bool pressed = ButtonBehavior(bbLabel, id, out bool hovered, out bool held);
            if (pressed) { open = !open; SetBool(id, open); }

            var dl = _current.Dl;
            uint textCol = GetColor(StyleCol.Text);
            bool selected = (flags & TreeNodeFlags.Selected) != 0;
            if (framed)
            {
                RenderFrame(bbRow, GetColor(held && hovered ? StyleCol.HeaderActive : hovered ? StyleCol.HeaderHovered : StyleCol.Header), false, -1);
                RenderArrow(dl, new Vec2(textPos.X - leftW + padding.X, textPos.Y), textCol, open ? Dir.Down : Dir.Right);
            }
            else
            {
                if (hovered || selected)
                    RenderFrame(bbRow, GetColor(held && hovered ? StyleCol.HeaderActive : hovered ? StyleCol.HeaderHovered : StyleCol.Header), false, 0f);
                RenderArrow(dl, new Vec2(textPos.X - leftW + padding.X, textPos.Y + FontSize * 0.15f), textCol, open ? Dir.Down : Dir.Right, 0.7f);
            }
            RenderText(textPos, text, textCol);
            if (!string.IsNullOrEmpty(rightText))
            {
                float rw = CalcTextSize(rightText).X;
                // Right-aligned secondary text is drawn only when it does not run into the label.
                float rx = bbRow.X1 - rw - (framed ? padding.X : Style.ItemSpacing.X);
                if (rx > textPos.X + labelSize.X + Style.ItemSpacing.X)
                    RenderText(new Vec2(rx, textPos.Y), rightText, GetColor(StyleCol.TextDisabled));
            }

            if (open && (flags & TreeNodeFlags.NoTreePushOnOpen) == 0) TreePushRaw(id);
            return open;
        }

        /// <summary>
        /// Indents and scopes ids under the node; every push must be matched by TreePop.
        /// </summary>
        private void TreePushRaw(uint id)
        {
            Indent();
            _idStack.Add(id);
        }
        public void TreePop()
        {
            Unindent();
            _idStack.RemoveAt(_idStack.Count - 1);
        }

        //-------------------------------------------------------------------------
        //  COLOR BUTTON
        //-------------------------------------------------------------------------
        public bool ColorButton(string strId, uint col, Vec2 size)
        {
            uint id = GetId(strId);
            // A non-positive width selects a square of frame height.
            if (size.X <= 0) { float h = FrameHeight(); size = new Vec2(h, h); }
            var pos = _current.CursorPos;
            RectF bb = new RectF(pos, pos + size);
            ItemSize(size, size.Y >= FrameHeight() ? Style.FramePadding.Y : 0f);
            if (!ItemAdd(bb, id)) return false;
            bool pressed = ButtonBehavior(bb, id, out var hovered, out var held);
            // checkered bg if translucent
            if (Col.A(col) < 255)
            {
                var dl=_current.Dl;
                // Translucent colours get a two-tone checkerboard of half-height cells, for
                // example 9 px for a 19 px button, so their transparency is visible.
                float cell = (float)Math.Floor(size.Y * 0.5f);
                for (float yy = bb.Y0; yy < bb.Y1; yy += cell)
                    for (float xx = bb.X0; xx < bb.X1; xx += cell)
                    {
                        // Cells alternate by the parity of their column plus row index; edge cells
                        // are cut to the button rect.
                        bool light = ((int)((xx - bb.X0) / cell) + (int)((yy - bb.Y0) / cell)) % 2 == 1;
                        dl.PrimRect(xx, yy, Math.Min(xx + cell, bb.X1), Math.Min(yy + cell, bb.Y1), GetColor(light ? Col.Rgba(204, 204, 204) : Col.Rgba(128, 128, 128)));
                    }
            }
            
            _current.Dl.AddRectFilled(bb, GetColor(col), Style.FrameRounding);
            if (hovered) _current.Dl.AddRect(bb, GetColor(StyleCol.Border), Style.FrameRounding);
            return pressed;
        }

        //-------------------------------------------------------------------------
        //  STATE
        //-------------------------------------------------------------------------
        private float _mouseStationaryTimer;
        /// <summary>
        /// The hover timer accumulates while the same id stays hovered across frames, and resets
        /// when hover moves or ends.
        /// </summary>
        private uint _hoveredIdPrevFrame;
        private float _hoveredIdTimer;

        /// <summary>
        /// ActiveId as it was at the start of this frame, used for deactivation checks and to keep
        /// a just-released item visible in ItemAdd.
        /// </summary>
        private uint _activeIdPrevFrame;
        /// <summary>
        /// Set by SetActiveId and KeepAliveId; if it is still false at Render, the active id is
        /// dropped.
        /// </summary>
        private bool _activeIdIsAlive;
        /// <summary>
        /// True only during the frame SetActiveId was called, which lets widgets skip work the
        /// activating click already did.
        /// </summary>
        private bool _activeIdJustActivated;
        private Window _activeIdWindow;
        /// <summary>
        /// Written when an item becomes active: the mouse position relative to the item's top-left
        /// corner, or to the grab for the scrollbar.
        /// </summary>
        public Vec2 ActiveIdClickOffset;

        // Item state accumulated between items (used by IsItemHovered etc.).
        private bool _lastItemHovered, _lastItemHoveredRaw, _lastItemEdited;

        /// <summary>
        /// Previous colour values, newest last, restored by PopColor.
        /// </summary>
        private List<KeyValuePair<StyleCol, uint>> _colorStack = new List<KeyValuePair<StyleCol, uint>>();

        // Pending deferred tooltip request
        private string _pendingTooltip;
        /// <summary>
        /// Id of the item that requested the pending tooltip, taken from LastItemId at the time of
        /// the request.
        /// </summary>
        private uint _tooltipItem;
    }
}
