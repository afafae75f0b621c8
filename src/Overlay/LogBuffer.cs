using System.Collections.Generic;

namespace ReConfig.Overlay
{
    /// <summary>
    /// The newest log lines, for the Log tab. LogCapture adds to it from whatever thread BepInEx
    /// logs on, so every member takes the lock.
    /// </summary>
    public sealed class LogBuffer
    {
        private readonly int _capacity;
        private readonly Queue<LogLine> _lines = new Queue<LogLine>();
        private readonly object _lock = new object();
        private int _version;

        public LogBuffer(int capacity)
        {
            _capacity = capacity;
        }

        /// <summary>Moves on with every change, so the Log tab copies the lines only then.</summary>
        public int Version
        {
            get { lock (_lock) return _version; }
        }

        /// <summary>The oldest line makes room once the buffer holds its capacity.</summary>
        public void Add(LogLevel level, string source, string text)
        {
            lock (_lock)
            {
                if (_lines.Count >= _capacity) _lines.Dequeue();
                _lines.Enqueue(new LogLine { Level = level, Source = source, Text = text });
                _version++;
            }
        }

        public List<LogLine> Snapshot()
        {
            lock (_lock) return new List<LogLine>(_lines);
        }

        public void Clear()
        {
            lock (_lock)
            {
                _lines.Clear();
                _version++;
            }
        }
    }
}
