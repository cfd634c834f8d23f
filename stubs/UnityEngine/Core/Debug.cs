// Stand-in for Unity's Debug and log types (not the real engine): log lines go to standard error and to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            string condition = exception.GetType().Name + ": " + exception.Message;
            Emit(LogType.Exception, condition, exception.StackTrace ?? "");
        }

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message is Object o && !(o is null) && o.m_Destroyed ? "null" : message.ToString();
            // Log and Warning messages reach Application.logMessageReceived with an empty stack
            // trace in this stub, whereas Unity captures a script stack trace for them by default.
            Emit(type, text, type == LogType.Log || type == LogType.Warning ? "" : Environment.StackTrace);
        }

        static readonly object s_Lock = new object();

        static void Emit(LogType type, string condition, string stackTrace)
        {
            lock (s_Lock)
            {
                string prefix = type == LogType.Log ? "" : type + ": ";
                Console.Error.WriteLine(prefix + condition);
                if (type == LogType.Exception && stackTrace.Length > 0) Console.Error.WriteLine(stackTrace);
            }
            Application.RaiseLog(condition, stackTrace, type);
        }
    }
}
