// Stand-in for BepInEx 5 (BepInEx.Logging): a named log source writing lines such as
// "[Info   : Enemy Compatibility Fixes] text" to Console.Out.
// Hook for hosts and tests: the static event ManualLogSource.LineWritten is raised with every full line.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public static event Action<string> LineWritten;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);



        private void Write(string level, object data)
        {
            var line = $"[{level,-7}: {SourceName}] {data}";
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                LineWritten?.Invoke(line);
            }
        }
    }
}
