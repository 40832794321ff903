/*
 * Forwards LiteEntitySystem's log, warning and error messages to the matching Unity Debug calls.
 */
using UnityEngine;
using LiteEntitySystem;

namespace Code.Shared
{
    public class UnityLogger : LiteEntitySystem.ILogger
    {
        public void Log(string log) => UnityEngine.Debug.Log(log);
        public void LogError(string log) => UnityEngine.Debug.LogError(log);
        public void LogWarning(string log) => UnityEngine.Debug.LogWarning(log);

    }
}
