// stand-in for the host platform: Kingdee.BOS.Log
using System;
using Kingdee.BOS.Host;

namespace Kingdee.BOS.Log
{
    /// <summary>The host log: each entry is recorded as a line of what the host shows.</summary>
    public static class Logger
    {
        public static void Error(string category, string message, Exception exception)
        {
            Write("Error", category, message, exception);
        }

        internal static void Write(string level, string category, string message, Exception exception)
        {
            HostOutput.Write(string.Format("log({0}): [{1}] {2}", level, category, message) + (exception == null ? string.Empty : ": " + exception.Message));
        }
    }

    /// <summary>The host log, with the session that writes the entry.</summary>
    public static class LoggerWithContext
    {
        public static void Error(Context context, string category, string message, Exception exception)
        {
            Logger.Write("Error", category, message, exception);
        }

        public static void Info(Context context, string category, string message)
        {
            Logger.Write("Info", category, message, null);
        }
    }
}
