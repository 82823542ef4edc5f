using Briraria.Installer.Common.Abstraction;
using Hsp.Extensions.Io;
using Microsoft.Extensions.Logging;
using NuGet.Versioning;
using System.Diagnostics;

namespace Briraria.Installer.Common
{
	public sealed class UpdateContext : IDisposable
	{
		private readonly ILogger _logger;
		private readonly CancellationTokenSource _cts = new();

		/// <summary>
		/// Installer session the context is for.
		/// </summary>
		public InstallerSession Session { get; }

		/// <summary>
		/// Package the context is for.
		/// </summary>
		public IPackage Package { get; }

		/// <summary>
		/// Time between update checks.
		/// <para>If set to null, no loop update is active.</para>
		/// </summary>
		public TimeSpan? Frequency { get; set; }

		/// <summary>
		/// Event handler which is raised when an update is available.
		/// <para>Suppresses the Installer from downloading a new version automatically.</para>
		/// </summary>
		[Obsolete("Use 'UpdateAvailableCallback' instead.")]
		public event EventHandler<UpdateEventArgs<SemanticVersion>>? UpdateAvailable;

		/// <summary>
		/// Function which is called when an update is available.
		/// <para>Suppresses the Installer from downloading a new version automatically.</para>
		/// </summary>
		public Func<UpdateContext, InstallerSession, SemanticVersion, Task>? UpdateAvailableCallback { get; set; }

		/// <summary>
		/// Event handler which is raised when a new version is available which must be applied when restarting/exiting the application.
		/// </summary>
		[Obsolete("Use 'UpdateReadyCallback' instead.")]
		public event EventHandler<UpdateEventArgs<DeploymentFolder>>? UpdateReady;

		/// <summary>
		/// Function which is called when a new version is available which must be applied when restarting/exiting the application.
		/// </summary>
		public Func<UpdateContext, InstallerSession, DeploymentFolder, Task>? UpdateReadyCallback { get; set; }

		public UpdateContext(InstallerSession session, IPackage package)
		{
			Session = session;
			Package = package;
			_logger = LogHelper.CreateLogger<UpdateContext>(package, session.CurrentScope);
		}

		/// <summary>
		/// Invokes a new thread which checks for new updates a in regular interval.
		/// </summary>
		public void BeginInvoke()
		{
			_logger.LogInformation("Initiating update check loop.");
			Task.Run(async () =>
			{
				try
				{
					await CheckLoop();
				}
				catch (Exception e)
				{
					_logger.LogError(e, "Update check loop failed: {message}", e.Message);
				}
				_logger.LogInformation("Update loop completed.");
			}, _cts.Token);
		}

		/// <summary>
		/// Method which checks for new updates in a regular interval.
		/// </summary>
		private async Task CheckLoop()
		{
			var sw = Stopwatch.StartNew();
			var doUpdate = true;
			while (!_cts.IsCancellationRequested)
			{
				if (doUpdate)
				{
					sw.Stop();
					var version = await GetAvailableUpdate();
					if (version != null)
					{
						_logger.LogInformation("Found update version {version}", version);
						UpdateAvailable?.Invoke(this, new UpdateEventArgs<SemanticVersion>(this, Session, version));
						if (UpdateAvailableCallback != null)
						{
							await UpdateAvailableCallback(this, Session, version);
						}
						return;
					}

					sw.Restart();
				}

				if (Frequency == null)
				{
					return;
				}

				await Task.Delay(TimeSpan.FromSeconds(10), _cts.Token);
				doUpdate = sw.Elapsed > Frequency;
			}
		}

		/// <summary>
		/// Begins the update process.
		/// <para>This first downloads the given version into a deployment directory
		/// and then invokes the callback if present.</para>
		/// </summary>
		public Task BeginUpdate(SemanticVersion version, string restartApplication, string? restartApplicationArguments = null)
		{
			var startInfo = new ProcessStartInfo(restartApplication)
			{
				Arguments = restartApplicationArguments
			};

			return BeginUpdate(version, startInfo);
		}

		/// <summary>
		/// Begins the update process.
		/// <para>This first downloads the given version into a deployment directory
		/// and then invokes the callback if present.</para>
		/// </summary>
		/// <param name="withRestart"><c>true</c> to restart the calling executable after deployment.</param>
		public Task BeginUpdate(SemanticVersion version, bool withRestart = false)
		{
			var startInfo = withRestart ? new ProcessStartInfo() : null;
			return BeginUpdate(version, startInfo);
		}

		private async Task BeginUpdate(SemanticVersion version, ProcessStartInfo? restartInfo)
		{
			_logger.LogInformation("Initiating update from update context of version {version}", version);
			var installer = new PackageInstaller(Session);
			var result = await installer.PrepareDeploymentFolder(Package.Id, version, new DeploymentOptions()
			{
				ForSelfUpdate = true,
				ShowProgress = true,
				WithRestart = restartInfo != null,
				RestartApplication = restartInfo?.FileName,
				RestartApplicationArguments = restartInfo?.Arguments,
			});

			UpdateReady?.Invoke(this, new UpdateEventArgs<DeploymentFolder>(this, Session, result));
			if (UpdateReadyCallback != null)
			{
				await UpdateReadyCallback(this, Session, result);
			}
		}

		/// <summary>
		/// Currently available package version.
		/// </summary>
		private async Task<SemanticVersion?> GetAvailableUpdate()
		{
			var installer = new PackageInstaller(Session);
			return (await installer.ListVersions(Package))
				.Where(a => a > Package.Version)
				.Max();
		}

		public void Dispose()
		{
			_cts.Dispose();
		}
	}

	[Obsolete("No longer availble")]
	public class UpdateEventArgs<T>
	{
		public UpdateContext Context { get; }

		public InstallerSession Session { get; }

		public T Value { get; }

		internal UpdateEventArgs(UpdateContext context, InstallerSession session, T value)
		{
			Context = context;
			Session = session;
			Value = value;
		}
	}
}
