/*
 * Runs one deployment handler against a deployment folder and logs the start and any failure
 * through an optional logger. Failures are logged and then rethrown, so callers still receive the
 * exception.
 */
using System;
using System.Threading.Tasks;
using Briraria.Installer.Common.Abstraction;
using Microsoft.Extensions.Logging;

namespace Briraria.Installer.Common;

public class DeployerRunner
{
    private readonly DeploymentFolder _df;

    public ILogger? Logger { get; set; }
    public IDeploymentHandler Handler { get; set; }

    public DeployerRunner(DeploymentFolder df, IDeploymentHandler handler)
    {
        _df = df;
        Handler = handler;
    }

    public async Task Run()
    {
        Logger?.LogInformation("Running deployment handler '{handlerType}' from folder {folder}.", Handler.GetType(), _df.Folder.FullName);
        try
        {
            await Handler.Run(_df, Logger);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to run deployment handler '{handlerType}'.", Handler.GetType());
            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }
}
