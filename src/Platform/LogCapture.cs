/*
 * Copies BepInEx log output into a LogBuffer. LoadExisting reads the last 1500 lines of
 * LogOutput.log, splitting each line into level, source and text. LogEvent maps each live event's
 * level to the overlay's LogLevel. Both methods ignore all errors.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using ReConfig.Overlay;
using LogLevel = ReConfig.Overlay.LogLevel;

namespace ReConfig.Platform
{
    internal sealed class LogCapture : ILogListener
    {
        private readonly LogBuffer _buffer;
        public LogCapture(LogBuffer buffer) { _buffer = buffer; }

        /// <summary>
        /// Example: "[Warning:  MyMod] low memory" gives level "Warning", source "MyMod" after
        /// trimming, and text "low memory".
        /// </summary>
        private static readonly Regex LineFormat =
            new Regex(@"^\[(\w+)\s*:\s*([^\]]*)\]\s?(.*)$");

        // Anything logged before this listener was registered would otherwise be missing,
        // which is exactly when a mod that won't load has logged something worth seeing.
        public void LoadExisting()
        {
            try
            {
                string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (!File.Exists(path)) return;
                string text;
                // The sharing flags let the read succeed while another writer still holds the log
                // open.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs))
                    text = sr.ReadToEnd();
                var lines = text.Replace("\r\n", "\n").Split('\n');
                int start = Math.Max(0, lines.Length - 1500);
                // A continuation line has no level of its own, so it keeps the last one.
                var level = LogLevel.Info;
                string src = "";
                for (int i = start; i < lines.Length; i++)
                {
                    var l = lines[i];
                    // Blank lines are dropped, including the one after a final newline.
                    if (l.Length == 0) continue;
                    var m = LineFormat.Match(l);
                    if (m.Success)
                    {
                        level = Parse(m.Groups[1].Value);
                        src = m.Groups[2].Value.Trim();
                        _buffer.Add(level, src, m.Groups[3].Value);
                    }
                    else _buffer.Add(level, src, l);
                }
            }
            catch { }
        }

        /// <summary>
        /// Case-sensitive match; any other word, "Info" included, maps to Info.
        /// </summary>
        private static LogLevel Parse(string s)
        {
            switch (s)
            {
                case "Fatal": return LogLevel.Fatal;
                case "Error": return LogLevel.Error;
                case "Warning": return LogLevel.Warning;
                case "Message": return LogLevel.Message;
                case "Debug": return LogLevel.Debug;
                default: return LogLevel.Info;
            }
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            try
            {
                var l = e.Level;
                LogLevel lvl;
                // The BepInEx level is a flags value, so the most severe bit set wins; for
                // example, Error|Warning becomes Error.
                if ((l & BepInEx.Logging.LogLevel.Fatal) != 0) lvl = LogLevel.Fatal;
                else if ((l & BepInEx.Logging.LogLevel.Error) != 0) lvl = LogLevel.Error;
                else if ((l & BepInEx.Logging.LogLevel.Warning) != 0) lvl = LogLevel.Warning;
                else if ((l & BepInEx.Logging.LogLevel.Message) != 0) lvl = LogLevel.Message;
                else if ((l & BepInEx.Logging.LogLevel.Debug) != 0) lvl = LogLevel.Debug;
                else lvl = LogLevel.Info;
                // A null source or null data is stored as an empty string.
                _buffer.Add(lvl, e.Source?.SourceName ?? "", e.Data?.ToString() ?? "");
            }
            catch { }
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        public void Dispose() { }
    }
}
