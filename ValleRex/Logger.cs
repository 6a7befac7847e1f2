using System.Diagnostics;
using System;
namespace ValleRex
{
	/// <summary>
	/// Writes to the console and to ValleRex.log through one TraceSource. Every method does nothing
	/// while Source is null, that is before Init or when Init failed before creating it; Error
	/// still passes its text to the web socket then.
	/// </summary>
	internal static class Logger
	{
		public static void Init()
		{
			try
			{
				// The switch starts at Error and is raised to Verbose only as the last step, so
				// all levels pass once both listeners are attached.
				Logger.Source = new TraceSource("ValleRex")
				{
					Switch = new SourceSwitch("sourceSwitch", "Error")
				};
				// Removing the Default listener leaves output to the two listeners added below.
				Logger.Source.Listeners.Remove("Default");
				TextWriterTraceListener fileListener = new TextWriterTraceListener(System.IO.Path.Combine(Program.BasePath, "ValleRex.log"))
				{
					Filter = new EventTypeFilter(SourceLevels.Verbose),
					Name = "log_file"
				};
				ConsoleTraceListener consoleListener = new ConsoleTraceListener(false)
				{
					Filter = new EventTypeFilter(SourceLevels.All),
					Name = "log_console"
				};
				Logger.Source.Listeners.Add(consoleListener);
				Logger.Source.Listeners.Add(fileListener);
				// When this is set, TraceSource flushes its listeners after each event, so the
				// file stays current even if Close never runs.
				Trace.AutoFlush = true;
				Logger.Source.Switch.Level = SourceLevels.Verbose;
			}
			catch (Exception e)
			{
				// Error handles a null Source, and the failure is still sent over the web socket.
				Logger.Error("Logger Error", e, true);
			}
		}

		public static void Close()
		{
			TraceSource source = Logger.Source;
			if (source == null)
			{
				return;
			}
			source.Close();
		}

		public static void Debug(string message)
		{
			TraceSource source = Logger.Source;
			if (source == null)
			{
				return;
			}
			// Each event takes the next id, which is shared across all levels and starts at 1.
			source.TraceEvent(TraceEventType.Verbose, Logger.CurrentID++, message);
		}

		public static void Info(string message)
		{
			TraceSource source = Logger.Source;
			if (source == null)
			{
				return;
			}
			source.TraceEvent(TraceEventType.Information, Logger.CurrentID++, message);
		}

		public static void Warn(string message)
		{
			TraceSource source = Logger.Source;
			if (source == null)
			{
				return;
			}
			source.TraceEvent(TraceEventType.Warning, Logger.CurrentID++, message);
		}

		/// <summary>
		/// The exception message and stack trace go on their own lines after message. ws decides
		/// whether the text also goes to DrasarioWebSocket.Send, which happens even without a Source.
		/// </summary>
		public static void Error(string message, Exception ex = null, bool ws = true)
		{
			string text = string.Format("{0}{1}", message, (ex == null) ? "" : string.Format("\n{0}\n{1}", ex.Message, ex.StackTrace));
			TraceSource source = Logger.Source;
			if (source != null)
			{
				source.TraceEvent(TraceEventType.Error, Logger.CurrentID++, text);
			}
			if (ws)
			{
				DrasarioWebSocket.Send("error", text);
			}
		}

		public static TraceSource Source;

		public static int CurrentID = 1;
	}
}
