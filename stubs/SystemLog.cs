// Stand-in for the product's system log (ValreNex.SystemLog): writes each entry as a line on standard error.
using System;

namespace ValreNex.SystemLog
{
	/// <summary>
	/// Priority of a log entry.
	/// </summary>
	public enum LogPriority
	{
		None,
		Debug,
		Info,
		Warning,
		Fatal
	}

	/// <summary>
	/// Category of a log entry.
	/// </summary>
	public enum LogCategory
	{
		Connection,
		Processing
	}

	/// <summary>
	/// Writes log entries.
	/// </summary>
	public static class LogWriter
	{
		public static void Write(LogPriority priority, string sourceName, string sourceType, string targetName, LogCategory category, string message, Exception exception)
		{
			Console.Error.WriteLine("[" + priority + "] " + category + " " + sourceName + " (" + sourceType + ") " + targetName + ": " + message
				+ (exception == null ? string.Empty : " (" + exception.GetType().Name + ": " + exception.Message + ")"));
		}
	}
}
