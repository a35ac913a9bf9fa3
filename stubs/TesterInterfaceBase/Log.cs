// Stand-in for the host program's logging and error reporting (TesterInterfaceBase.Log, Err):
// everything is written to standard error.
using System;
using System.Collections.Generic;

namespace TesterInterfaceBase
{
    public enum ErrSeverity { Warning, Error }

    public enum ErrorID { NetworkFileQueueReadError }

    public static class Log
    {
        [ThreadStatic] private static Stack<string> s_contexts;

        public static void StartContext(string context)
        {
            (s_contexts ?? (s_contexts = new Stack<string>())).Push(context);
        }

        public static void EndContext()
        {
            if (s_contexts != null && s_contexts.Count > 0) s_contexts.Pop();
        }

        public static void AddContextDetail(string detail, string description)
        {
            Write(description + ": " + detail);
        }

        public static void ErrMsg(string message)
        {
            Write("error: " + message);
        }

        public static void ErrMsg(string message, string context)
        {
            Write("error: " + message + " (" + context + ")");
        }

        public static void ExceptionMsg(Exception e, string context)
        {
            Write("exception in " + context + ": " + e.Message);
        }

        internal static void Write(string text)
        {
            string context = (s_contexts != null && s_contexts.Count > 0) ? "[" + s_contexts.Peek() + "] " : "";
            Console.Error.WriteLine(context + text);
        }
    }

    public static class Err
    {
        public static void DisplayInternalErrorLater(string message)
        {
            Log.Write("internal error: " + message);
        }

        public static void DisplayInternalErrorLater(ErrSeverity severity, string message)
        {
            Log.Write(severity + ": internal error: " + message);
        }

        public static void DisplayLater(ErrorID id, ErrSeverity severity, string item, string message)
        {
            Log.Write(severity + " " + id + ": " + item + ": " + message);
        }
    }
}
