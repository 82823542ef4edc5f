/*
 * Writes each log call as one tab-separated line appended to a file, which is opened and closed on
 * every call. All levels are enabled and scopes are not supported.
 */
using Microsoft.Extensions.Logging;
using System.Text;

namespace Briraria.Installer.Common.Logging;

public class FileLogger : ILogger
{
	private readonly string _filename;
	private readonly string _name;

	public FileLogger(string filename, string name)
	{
		_filename = filename;
		_name = name;
	}

	private string GetShortLogLevel(LogLevel logLevel)
	{
		// Known levels map to four-letter codes, and any other value, such as None, falls back to
		// its upper-cased name.
		return logLevel switch
		{
			LogLevel.Trace => "TRCE",
			LogLevel.Debug => "DBUG",
			LogLevel.Information => "INFO",
			LogLevel.Warning => "WARN",
			LogLevel.Error => "FAIL",
			LogLevel.Critical => "CRIT",
			_ => logLevel.ToString().ToUpper(),
		};
	}

	public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
	{
		var msg = formatter(state, exception);

		//[time] [logLevel]\t[name]\t[eventId] [msg]
		var sb = new StringBuilder();
		// An empty message skips the header. The exception text ends with its own newline before
		// AppendAllLines adds another, and with neither a message nor an exception, a blank line
		// is appended.
		if (!string.IsNullOrEmpty(msg))
		{
			var now = DateTime.Now;
			sb.Append(now.ToString("o"));
			sb.Append('\t');
			sb.Append(GetShortLogLevel(logLevel));
			sb.Append("\t[");
			sb.Append(_name);
			sb.Append(']');
			sb.Append("\t[");
			sb.Append(eventId);
			sb.Append("]\t");
			sb.Append(msg);
		}

		if (exception is not null)
		{
			sb.AppendLine(exception.ToString());
		}

		File.AppendAllLines(_filename, new[] { sb.ToString() });
	}

	public bool IsEnabled(LogLevel logLevel) => true;

	public IDisposable? BeginScope<TState>(TState state) => null;
}
