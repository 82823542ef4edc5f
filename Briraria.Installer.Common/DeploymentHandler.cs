/*
 * Provides two ways to run the deployer. The default handler launches the deployer executable on
 * the host and passes the deployment folder. The container handler copies the deployment folder
 * into the container's shared folder under a new GUID name, rewrites deploy.json there to the
 * machine-wide scope, and maps the copy to its path inside the container. It then runs the
 * deployer there and afterwards deletes the copy, retrying if needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bc.Development.Containers;
using Briraria.Installer.Common.Abstraction;
using Hsp.Extensions.Io;
using Microsoft.Extensions.Logging;
using System.IO;

#pragma warning disable CA1416

namespace Briraria.Installer.Common;

public class ContainerDeploymentHandler : IDeploymentHandler
{
    private readonly BcContainer _container;

    public ContainerDeploymentHandler(BcContainer container)
    {
        _container = container;
    }

    public async Task Run(DeploymentFolder df, ILogger logger)
    {
        var sharedFolder = await _container.GetSharedFolder();
        var newFolder = new DirectoryInfo(Path.Combine(sharedFolder.FullName, Guid.NewGuid().ToString()));

        try
        {
            // The copy is edited rather than df, so the scope in the host's deploy.json stays
            // unchanged.
            df.Folder.CopyTo(newFolder.FullName);

            var deployFile = Path.Combine(newFolder.FullName, Constants.DeploymentManifestFileName);
            var deploymentManifest = new DeploymentManifest();
            deploymentManifest.ReadFromFile(deployFile);
            // Deployments into a container always target the machine-wide scope.
            deploymentManifest.ScopeId = Constants.MachineScopeId;
            deploymentManifest.WriteToFile(deployFile);

            // df is rebound so that Folder and DeployerExecutable give paths as seen inside the
            // container, which is where the command runs.
            df = new DeploymentFolder((await newFolder.ToContainerFolder(_container.Identity.Name)).FullName);
            
            var stdout = new MemoryStream();
            var stderr = new MemoryStream();
            
            // Output is captured into stdout and stderr, but only the exit code decides whether
            // the run succeeded.
            var exitCode = await _container.RunCommand($"{df.DeployerExecutable.FullName} {df.Folder.FullName}", stdout, stderr);

            if (exitCode != 0)
                throw new Exception($"Deployer failed with exit code {exitCode}");
        }
        finally
        {
            // Cleanup runs whether the deployer succeeded or threw.
            await CleanupTemporaryFolder(newFolder, logger);
        }
    }

    private static async Task CleanupTemporaryFolder(DirectoryInfo folder, ILogger logger)
    {
        var retryContext = new RetryContext<DirectoryInfo>(folder, 3);
        // The delete runs through RetryContext; if it never succeeds, the result is false and only
        // a warning is logged, nothing is thrown.
        var res = await retryContext.Run(async (ctx, attempt) =>
        {
            ctx.Context.Refresh();
            // A folder that is already gone counts as successfully removed.
            if (!folder.Exists)
                return await Task.FromResult(true);

            folder.Delete(true);
            return await Task.FromResult(true);
        });
        if (!res)
        {
            logger?.LogWarning("Unable to delete folder {folder}", folder.FullName);
        }
    }

    private static async Task<List<string>> DumpStream(Stream stream, Action<string> callback)
    {
        // The stream is rewound first because it was just written, and leaveOpen keeps it usable
        // after the reader is disposed.
        stream.Position = 0;
        using var sr = new StreamReader(stream, leaveOpen: true);
        var lines = (await sr.ReadToEndAsync()).Split(Environment.NewLine).ToList();
        foreach (var line in lines)
        {
            callback(line);
        }

        return lines;
    }
}

public class DefaultDeploymentHandler : IDeploymentHandler
{
    public async Task Run(DeploymentFolder df, ILogger logger)
    {
        // The deployment folder serves as both the working directory and the single argument to
        // the deployer.
        var commandLineRunner = new CommandLineRunner();
        commandLineRunner.WorkingDir = df.Folder.FullName;
        var exec = df.DeployerExecutable.FullName;
        await commandLineRunner.Execute(exec, df.Folder.FullName).Wait();
    }
}
