// Stand-in for BepInEx.Logging's ManualLogSource: prints "[Level  : Source] text" to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line any log source writes, as printed. The host may listen to read the log.</summary>
        public static event Action<string> LineLogged;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ": " + SourceName + "] " + data;
            // BepInEx sends log lines through its log listeners instead.
            Console.Out.WriteLine(line);
            LineLogged?.Invoke(line);
        }
    }
}
