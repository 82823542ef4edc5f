/*
 * Creates a FileLogger for each category, all appending to the same file. There is nothing to
 * dispose.
 */
using Microsoft.Extensions.Logging;

namespace Briraria.Installer.Common.Logging;

public sealed class FileLoggerProvider : ILoggerProvider
{
	private readonly string _filename;

	public FileLoggerProvider(string filename)
	{
		_filename = filename;
	}

	public void Dispose()
	{
	}

	public ILogger CreateLogger(string categoryName) => new FileLogger(_filename, categoryName);
}
