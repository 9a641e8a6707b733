// Stand-in for UnityEngine's Debug and LogType (the engine is not here): each Log* call writes one line to the
// console (warnings, errors and exceptions marked) and raises Application.logMessageReceived with its LogType.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public partial class Debug
    {
        [ThreadStatic] static bool s_InHandler;

        public static void Log(object message) { Write(LogType.Log, message, ""); }
        public static void LogWarning(object message) { Write(LogType.Warning, message, ""); }
        public static void LogError(object message) { Write(LogType.Error, message, Trace()); }
        public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args), Trace()); }
        /// <summary>
        /// The context object is ignored in this stub, whereas Unity uses it to link the logged
        /// message to that object in the editor.
        /// </summary>
        public static void LogException(Exception exception, Object context) { LogException(exception); }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("[Exception] " + exception);
            Raise(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        static string Trace() { return new System.Diagnostics.StackTrace(2, true).ToString(); }

        static void Write(LogType type, object message, string stackTrace)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
            Raise(text, stackTrace, type);
        }

        static void Raise(string condition, string stackTrace, LogType type)
        {
            if (s_InHandler) return;
            s_InHandler = true;
            try { Application.RaiseLogMessage(condition, stackTrace, type); }
            catch (Exception e) { Console.WriteLine("[Exception] in a log handler: " + e); }
            finally { s_InHandler = false; }
        }
    }
}
