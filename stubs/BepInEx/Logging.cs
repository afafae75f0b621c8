// Stand-in for the BepInEx loader (not BepInEx's code), written from the plug-in's calls: log sources,
// the listeners every event goes to, and a listener for the host that writes the console and
// LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63,
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs e);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        internal static void Dispatch(ManualLogSource source, LogEventArgs e)
        {
            // A copy, so a listener may add or remove listeners while it is called.
            foreach (var listener in new List<ILogListener>(Listeners))
                listener.LogEvent(source, e);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            Logger.Dispatch(this, new LogEventArgs(data, level, this));
        }

        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    /// <summary>
    /// Writes each event as "[Level  :    Source] text" to the console and to the log file, which
    /// starts anew with each launch and is flushed line by line so it can be read while the game runs.
    /// </summary>
    public sealed class ConsoleAndFileLogListener : ILogListener
    {
        private readonly StreamWriter _writer;

        public ConsoleAndFileLogListener(string logPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath)));
            var stream = new FileStream(logPath, FileMode.Create, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete);
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            string line = string.Format("[{0,-7}:{1,10}] {2}", e.Level, e.Source?.SourceName, e.Data);
            lock (_writer)
            {
                Console.WriteLine(line);
                _writer.WriteLine(line);
            }
        }

        public void Dispose()
        {
            lock (_writer) _writer.Dispose();
        }
    }
}
