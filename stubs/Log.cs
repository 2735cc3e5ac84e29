// stand-in for the host platform: Kingdee.BOS.Log
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Log
{
	/// <summary>One entry written to the host log.</summary>
	public class LogEntry
	{
		public LogEntry(string level, Context context, string category, string message, Exception exception)
		{
			Time = DateTime.Now;
			Level = level;
			UserId = context == null ? (long?)null : context.UserId;
			Category = category;
			Message = message;
			Exception = exception;
		}

		public DateTime Time { get; private set; }

		/// <summary>"Info" or "Error".</summary>
		public string Level { get; private set; }

		/// <summary>The user of the session that wrote the entry, when written with a context.</summary>
		public long? UserId { get; private set; }

		public string Category { get; private set; }

		public string Message { get; private set; }

		public Exception Exception { get; private set; }

		public override string ToString()
		{
			string text = string.Format("{0} [{1}] {2}", Level, Category, Message);
			return Exception == null ? text : text + ": " + Exception.Message;
		}
	}

	/// <summary>The host log. The stand-in keeps the entries in memory, in the order written.</summary>
	public static class Logger
	{
		private static readonly List<LogEntry> _entries = new List<LogEntry>();

		/// <summary>Raised after each entry is written.</summary>
		public static event Action<LogEntry> Written;

		/// <summary>A copy of the entries written so far.</summary>
		public static List<LogEntry> Entries
		{
			get
			{
				lock (_entries)
				{
					return new List<LogEntry>(_entries);
				}
			}
		}

		public static void Clear()
		{
			lock (_entries)
			{
				_entries.Clear();
			}
		}

		public static void Error(string category, string message, Exception exception)
		{
			Write(new LogEntry("Error", null, category, message, exception));
		}

		public static void Info(string category, string message)
		{
			Write(new LogEntry("Info", null, category, message, null));
		}

		internal static void Write(LogEntry entry)
		{
			lock (_entries)
			{
				_entries.Add(entry);
			}
			Action<LogEntry> written = Written;
			if (written != null) written(entry);
		}
	}

	/// <summary>The host log, with the session that writes the entry.</summary>
	public static class LoggerWithContext
	{
		public static void Error(Context context, string category, string message, Exception exception)
		{
			Logger.Write(new LogEntry("Error", context, category, message, exception));
		}

		public static void Info(Context context, string category, string message)
		{
			Logger.Write(new LogEntry("Info", context, category, message, null));
		}
	}
}
