/*
 * Runs a deployment from a deployment folder, reporting through the given logger.
 */
using Microsoft.Extensions.Logging;

namespace Briraria.Installer.Common.Abstraction;

public interface IDeploymentHandler
{
    Task Run(DeploymentFolder df, ILogger logger);
}
