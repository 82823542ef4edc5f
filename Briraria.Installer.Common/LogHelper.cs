using Briraria.Installer.Common.Abstraction;
using Briraria.Installer.Common.Logging;
using Microsoft.Extensions.Logging;
using System.Text;

namespace Briraria.Installer.Common;

public static class LogHelper
{
	/// <summary>
	/// Creates instance of <see cref="ILogger{TCategoryName}"/> which writes into file under provided scope
	/// </summary>
	/// <param name="package"><see cref="IPackage"/> to use for log file name</param>
	/// <param name="scope"><see cref="InstallerScope"/> where log should be stored</param>
	/// <param name="suffix">Additional suffix for log file name</param>
	public static ILogger<T> CreateLogger<T>(this IPackage package, InstallerScope scope, string? suffix = null)
	{
		return CreateLogger<T>(package.Id, scope, suffix);
	}

	/// <summary>
	/// Creates instance of <see cref="ILogger{TCategoryName}"/> which writes into file under provided scope
	/// </summary>
	/// <param name="manifest"><see cref="Manifest"/> to use for log file name</param>
	/// <param name="scope"><see cref="InstallerScope"/> where log should be stored</param>
	/// <param name="suffix">Additional suffix for log file name</param>
	public static ILogger<T> CreateLogger<T>(this Manifest manifest, InstallerScope scope, string? suffix = null)
	{
		if(string.IsNullOrEmpty(manifest.Id))
			throw new ArgumentNullException(nameof(manifest.Id));

		return CreateLogger<T>(manifest.Id, scope, suffix);
	}

	/// <summary>
	/// Creates instance of <see cref="ILogger{TCategoryName}"/> which writes into file under provided scope
	/// </summary>
	/// <param name="packageId">Package ID</param>
	/// <param name="scope"><see cref="InstallerScope"/> where log should be stored</param>
	/// <param name="suffix">Additional suffix for log file name</param>
	public static ILogger<T> CreateLogger<T>(string? packageId, InstallerScope scope, string? suffix = null)
	{
		ArgumentNullException.ThrowIfNull(scope, nameof(scope));

		var filenameBuilder = new StringBuilder(packageId ?? "");
		if(!string.IsNullOrEmpty(suffix))
			filenameBuilder.Append($"-{suffix}");
		filenameBuilder.Append(".log");

		var filename = Path.Combine(scope.LogFolder, filenameBuilder.ToString());
		var fi = new FileInfo(filename);
		fi.Directory?.Create();

		var fsLoggerFactory = new LoggerFactory(new[] { new FileLoggerProvider(filename) });
		return fsLoggerFactory.CreateLogger<T>();
	}
}
