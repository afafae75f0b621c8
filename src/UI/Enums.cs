/*
 * Declares the small enums the UI layer passes around: corner masks, directions, the keys it
 * handles, flag sets for text input, tree nodes and windows, and the style color slots.
 */
using System;
using ReConfig.Platform;
using ReConfig.UI.Fonts;

namespace ReConfig.UI
{
    /// <summary>
    /// Top is TopLeft|TopRight (1+2=3), Bottom is 4+8=12, and All is every bit (15).
    /// </summary>
    [Flags] public enum Corners { None = 0, TopLeft = 1, TopRight = 2, BottomLeft = 4, BottomRight = 8, Top = 3, Bottom = 12, All = 15 }
    public enum Dir { Left, Right, Up, Down }
    public enum GuiKey { None, Tab, Left, Right, Up, Down, Home, End, PageUp, PageDown, Insert,
                         Delete, Backspace, Enter, Escape, A, C, V, X, Z, Y, F }

    /// <summary>
    /// Each flag in these three enums is a distinct power of two, so they combine with |.
    /// </summary>
    [Flags] public enum InputTextFlags { None = 0, Live = 1, AutoSelectAll = 2, CharsNumeric = 4, ReadOnly = 8 }
    [Flags] public enum TreeNodeFlags { None = 0, Framed = 1, DefaultOpen = 2, NoTreePushOnOpen = 4,
                                        SpanAvailWidth = 8, Selected = 16, CenterLabel = 32 }
    [Flags] public enum WindowFlags { None = 0, AutoResize = 1, NoBackground = 2, NoInputs = 4,
                                      Popup = 8, Tooltip = 16, NoScrollbar = 32, Child = 64, FrameStyle = 128 }

    public enum StyleCol
    {
        Text, TextDisabled, WindowBg, ChildBg, PopupBg, Border,
        FrameBg, FrameBgHovered, FrameBgActive, TitleBg, TitleBgActive, TitleBgCollapsed,
        ScrollbarBg, ScrollbarGrab, ScrollbarGrabHovered, ScrollbarGrabActive,
        CheckMark, SliderGrab, SliderGrabActive, Button, ButtonHovered, ButtonActive,
        Header, HeaderHovered, HeaderActive, Separator, SeparatorHovered, SeparatorActive,
        Tab, TabHovered, TabSelected, TabSelectedOverline, TabDimmed, TabDimmedSelected,
        TabActive, MenuBarBg, ResizeGrip, ResizeGripHovered, ResizeGripActive, TabHoveredOverline,
        TabDimmedOverline, NavCursor, Spark,
        /// <summary>
        /// Count, last and implicitly numbered, equals the number of colors listed before it.
        /// </summary>
        PlotHistogram, TextSelectedBg, Count
    }
}
