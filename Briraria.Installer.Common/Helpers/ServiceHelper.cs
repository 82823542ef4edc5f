/*
 * Manages Windows services. Lookups and start/stop use ServiceController, while create and delete
 * run sc.exe. Start and stop poll until the requested status is reached. InstallService first
 * uninstalls any service with the same name, and that step throws unless the service is stopped,
 * so a running service must be stopped before reinstalling.
 */
using Hsp.Extensions.Io;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Briraria.Installer.Common.Helpers
{
	[SupportedOSPlatform("windows")]
	public class ServiceHelper
	{
		private readonly ILogger _logger;

		public ServiceHelper(ILogger logger)
		{
			_logger = logger;
		}

		/// <summary>
		/// Checks only running services, reading each one's ProcessId through a WMI Win32_Service
		/// query. A failed query counts as no match, and null is returned when nothing matches.
		/// </summary>
		public static ServiceController? GetServiceByProcessId(int processId)
		{
			return ServiceController.GetServices()
				.Where(s => s.Status == ServiceControllerStatus.Running)
				.FirstOrDefault(sc =>
				{
					try
					{
						var query = new ManagementObject("Win32_service.Name='" + sc.ServiceName + "'");
						var pid = (uint)query.GetPropertyValue("ProcessId");
						return pid == processId;
					}
					catch
					{
						return false;
					}
				});
		}

		/// <summary>
		/// Matches service names case-insensitively. Returns null when no service has that name.
		/// </summary>
		public static ServiceController? GetServiceByName(string serviceName)
		{
			return ServiceController.GetServices()
				.FirstOrDefault(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Arguments are joined with single spaces and get no quoting, so each argument must
		/// already carry its own quotes. Returns -1 when the process reports no exit code.
		/// </summary>
		private static async Task<int> RunSc(params string[] args)
		{
			var runner = new CommandLineRunner();
			var proc = runner.Execute("sc.exe", string.Join(" ", args));
			await proc.Wait(default);
			return proc.ExitCode ?? -1;
		}

		public async Task<int> InstallService(ServiceConfiguration service, string targetFolder)
		{
			await UninstallService(service);
			//if the name is not set, no service will be registered.
			if (string.IsNullOrEmpty(service.ServiceName))
			{
				return 0;
			}
			var bin = Path.Combine(targetFolder, Extensions.ThrowIfNullOrEmpty(service.Executable, "Service executable is required."));
			if (!string.IsNullOrEmpty(service.Arguments))
			{
				// The quotes are backslash-escaped because the whole value is quoted again for
				// binPath= below. For example, C:\app\svc.exe with argument run becomes
				// \"C:\app\svc.exe\" \"run\".
				bin = $"\\\"{bin}\\\" \\\"{service.Arguments}\\\"";
			}
			_logger.LogInformation("Registering service '{serviceName}' for '{binPath}'", service.ServiceName, bin);

			var displayName = service.DisplayName;
			// Without a display name, the ProductName from the executable's version resource is
			// used.
			if (string.IsNullOrEmpty(displayName))
			{
				if (string.IsNullOrEmpty(service.Executable))
				{
					throw new Exception("Executable is required to install service.");
				}
				var fvi = FileVersionInfo.GetVersionInfo(Path.Combine(targetFolder, service.Executable));
				displayName = fvi.ProductName;
			}
			_logger.LogInformation("Installing service '{serviceName}'", service.ServiceName);
			// Returns the sc.exe exit code. "start= auto" registers the service for automatic
			// start.
			return await RunSc("create", service.ServiceName, "binPath= \"" + bin + "\"", "DisplayName= \"" + displayName + "\"", "start= auto");
		}

		public async Task StartService(string serviceName)
		{
			_logger.LogInformation("Starting service '{serviceName}'", serviceName);
			using var sc = GetServiceByName(serviceName);
			if (sc == null)
			{
				throw new Exception($"Service '{serviceName}' not found.");
			}
			// Start only requests the change, so the status is then polled until the service is
			// running.
			sc.Start();

			await WaitForStatus(serviceName, ServiceControllerStatus.Running);
		}

		public async Task<int> UninstallService(ServiceConfiguration service)
		{
			//if the name is not set, no service will be registered.
			if (string.IsNullOrEmpty(service.ServiceName))
			{
				return 0;
			}
			var sc = GetServiceByName(service.ServiceName);
			if (sc == null)
			{
				return 0;
			}
			// A service that is not stopped is never stopped here; the method throws instead.
			if (sc.Status != ServiceControllerStatus.Stopped)
			{
				throw new InvalidOperationException($"The service '{sc.ServiceName}' must be stopped.");
			}
			_logger.LogInformation("Uninstalling service '{service}'", service.ServiceName);
			return await RunSc("delete", service.ServiceName);
		}

		public async Task StopService(string serviceName)
		{
			_logger.LogInformation("Stopping service '{serviceName}'", serviceName);
			using var sc = GetServiceByName(serviceName);
			if (sc == null)
			{
				throw new Exception($"Service '{serviceName}' not found.");
			}
			sc.Stop();

			await WaitForStatus(serviceName, ServiceControllerStatus.Stopped);
		}

		/// <summary>
		/// Polls every 500 ms and calls Refresh to update the cached status. It logs at most about
		/// every 2 s and throws TimeoutException once 30 s have elapsed after a delay. Any
		/// exception is logged and rethrown.
		/// </summary>
		public async Task WaitForStatus(string serviceName, ServiceControllerStatus reqStatus)
		{
			var waitTimeout = TimeSpan.FromSeconds(30);
			using var sc = new ServiceController(serviceName);
			var sw = Stopwatch.StartNew();
			var logsw = Stopwatch.StartNew();
			var logFrequency = TimeSpan.FromSeconds(2);
			try
			{
				while (sc.Status != reqStatus)
				{
					if (logsw.Elapsed > logFrequency)
					{
						_logger.LogInformation("Waiting for service '{service}' to enter status '{status}' (current status: {currStatus})", serviceName, reqStatus, sc.Status);
						logsw.Restart();
					}
					await Task.Delay(TimeSpan.FromMilliseconds(500));
					if (sw.Elapsed > waitTimeout)
					{
						throw new System.TimeoutException($"The given timeout '{waitTimeout.TotalMilliseconds}'ms has elapsed while waiting for service '{serviceName}' to reach status '{reqStatus}'.");
					}
					sc.Refresh();
				}
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Error while waiting for service '{service}' to enter status '{status}'", serviceName, reqStatus);
				throw;
			}
		}
	}
}
