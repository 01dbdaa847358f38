// Stand-in for UnityEngine.Debug: writes to the console and raises Application.logMessageReceived.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Only exceptions get a stack trace here, while Unity by default traces plain logs too.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine("[Unity " + type + "] " + text);
            Application.Raise(text, message is Exception e ? e.StackTrace ?? "" : "", type);
        }
    }

    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4
    }
}
