// Stand-in for BepInEx's logging (not the real BepInEx): a named log source writing through the
// engine stand-in's one log sink, UnityEngine.Debug.Write.
using UnityEngine;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Debug.Write(LogType.Log, SourceName, data?.ToString());
        public void LogError(object data) => Debug.Write(LogType.Error, SourceName, data?.ToString());
    }
}
