using System;
using System.Collections.Generic;
using ReConfig.UI.Fonts;
using UnityEngine;

namespace ReConfig.UI
{
    /// <summary>
    /// Window body / child container. Dear-ImGui-style window geometry: cursor position,
    /// line heights, indent, item-width and wrap stacks, and scrolling state.
    /// </summary>
    internal sealed class Window
    {
        /// <summary>
        /// Id and Name identify the window; Parent and Root link it into its hierarchy.
        /// </summary>
        public uint Id;
        public string Name;
        public WindowFlags Flags;
        public Window Parent, Root;
        public RectF Rect;          // outer, screen px (no scale)
        public RectF InnerRect;     // outer minus borders
        public RectF ClipRect;      // intersection w/ parent clip; what items may draw into
        public RectF WorkRect;      // content area minus padding + scrollbar width, scroll-offset
        public Vec2 Padding;
        public DrawList Dl;
        public DrawList BgDl;

        // ---- ImGui-style cursor (window-local coords) ----
        public Vec2 CursorPos, CursorPosPrevLine, CursorStartPos, CursorMaxPos;
        public float CurrLineHeight, PrevLineHeight;
        public float CurrLineTextBaseOffset, PrevLineTextBaseOffset;
        public bool IsSameLine;
        public float Indent, ItemWidthDefault;
        /// <summary>
        /// These stacks are per window, so pushes in one window leave the others untouched.
        /// </summary>
        public readonly List<float> ItemWidthStack = new List<float>();
        public readonly List<float> TextWrapPosStack = new List<float>();

        // ---- scrolling ----
        public float ScrollY, ScrollMaxY;
        public float ContentHeight;
        public Vec2 ContentSize;
        public bool HasScrollbar;
        /// <summary>
        /// null when no scroll target is set.
        /// </summary>
        public float? ScrollTargetY;

        // ---- bookkeeping ----
        public bool Hidden;
        public int Order;
        public readonly List<GroupData> GroupStack = new List<GroupData>();
        /// <summary>
        /// float.MaxValue means no height cap until one is set.
        /// </summary>
        public float MaxHeight = float.MaxValue;
        /// <summary>
        /// -1 means no frame has been recorded yet.
        /// </summary>
        public int LastFrameActive = -1;
        public int FirstFrame = -1;
        public readonly List<Window> ChildrenThisFrame = new List<Window>();
    }

    /// <summary>
    /// Saved cursor, indent and line state for one group, plus its interaction flags.
    /// </summary>
    internal sealed class GroupData
    {
        public Vec2 BackupCursorPos, BackupCursorMaxPos;
        public float BackupIndent, BackupCurrLineHeight, BackupCurrLineTextBaseOffset;
        public bool Hovered, Active, Deactivated, Edited;
        public bool ActivatedThisFrame;
    }
}
