// Stand-in for BepInEx's ManualLogSource: lines to the console and to BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object _gate = new object();
        private static StreamWriter _file;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        public void LogDebug(object data) => Log("Debug", data);

        public void LogMessage(object data) => Log("Message", data);

        /// <summary>
        /// This stub writes straight to the console and the file. BepInEx's ManualLogSource only
        /// raises LogEvent, and its registered listeners do the writing.
        /// </summary>
        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (_gate)
            {
                Console.WriteLine(line);
                // The log starts empty in each run, as BepInEx's does.
                if (_file == null)
                {
                    string dir = Path.Combine(Environment.CurrentDirectory, "BepInEx");
                    Directory.CreateDirectory(dir);
                    _file = new StreamWriter(new FileStream(Path.Combine(dir, "LogOutput.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                }
                _file.WriteLine(line);
            }
        }
    }
}
