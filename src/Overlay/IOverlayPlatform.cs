/*
 * Declares what the overlay needs from its host. IOverlayPlatform reports versions, the game and
 * the status of input blocking and color space, and opens paths; IOverlaySettings exposes the
 * overlay's preferences, from hotkey to panel geometry, as read-write properties.
 */
using BepInEx;
using BepInEx.Configuration;
using ReConfig.Config;
using ReConfig.Overlay;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ReConfig.Overlay {
    public enum LogLevel { Debug, Info, Message, Warning, Error, Fatal }
    /// <summary>
    /// One log entry: its level, where it came from and its text.
    /// </summary>
    public struct LogLine { public LogLevel Level; public string Source, Text; }
    /// <summary>
    /// Auto is the first member, so it is the default value of each of these two enums.
    /// </summary>
    public enum OverlayColorSpace { Auto, Gamma, Linear }
    public enum OverlayInputBlocking { Auto, CursorOnly, Off }

    public interface IOverlayPlatform
    {
        void OpenPath(string path);
        string ModVersion { get; }
        string GameDescription { get; }
        string BepInExVersion { get; }
        bool InputBlockingWorks { get; }
        string InputBlockingStatus { get; }
        string ColorSpaceStatus { get; }
    }


    public interface IOverlaySettings
    {
        string OverlayKey { get; set; }
        bool ShowSplash { get; set; }
        bool ShowDescriptions { get; set; }
        bool ShowAdvanced { get; set; }
        float FontScale { get; set; }
        float Alpha { get; set; }
        float FrameRounding { get; set; }
        string AccentColor { get; set; }
        float PanelWidth { get; set; }
        bool PanelDocked { get; set; }
        float PanelX { get; set; }
        float PanelY { get; set; }
        float PanelHeight { get; set; }
        float EditorHeight { get; set; }
        OverlayColorSpace ColorSpace { get; set; }
        OverlayInputBlocking InputBlocking { get; set; }
    }
}
