/*
 * Keeps a process-wide, thread-safe rolling window of the newest 100 timestamped log lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace MibeFen.Services
{
    public static class LogBuffer
    {
        private static readonly ConcurrentQueue<string> _logs = new();
        private const int MaxLogs = 100;

        public static void AddLog(string message)
        {
            string timestampedMessage = $"[{DateTime.Now:HH:mm:ss}] {message}";
            _logs.Enqueue(timestampedMessage);
            
            // After each enqueue, the oldest entries are removed from the front until no more than
            // 100 remain.
            while (_logs.Count > MaxLogs)
            {
                _logs.TryDequeue(out _);
            }
        }

        public static List<string> GetLogs()
        {
            // Returns a snapshot list, so callers can iterate it while other threads keep adding.
            return _logs.ToList();
        }
    }
}
