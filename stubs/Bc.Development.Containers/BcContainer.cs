// Stand-in for the Bc.Development.Containers package, which no package registry serves. Business Central containers and
// Docker are not on this machine: each sub-folder of the folder named by BCCONTAINERS_ROOT is one container, whose drive C:
// is that sub-folder, and a command "in the container" runs on this machine.
using System.Diagnostics;

namespace Bc.Development.Containers;

public class BcContainerIdentity
{
    public BcContainerIdentity(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

public class BcContainer
{
    private BcContainer(string name)
    {
        Identity = new BcContainerIdentity(name);
    }

    public BcContainerIdentity Identity { get; }

    public static Task<IEnumerable<BcContainer>> Enumerate()
    {
        var root = Environment.GetEnvironmentVariable("BCCONTAINERS_ROOT");
        var containers = string.IsNullOrEmpty(root) || !Directory.Exists(root)
            ? Enumerable.Empty<BcContainer>()
            : new DirectoryInfo(root).GetDirectories().Select(d => new BcContainer(d.Name)).ToList();
        return Task.FromResult(containers);
    }

    public Task<DirectoryInfo> GetSharedFolder()
    {
        return new DirectoryInfo(@"c:\run\my").ToHostFolder(Identity.Name);
    }

    public async Task<int> RunCommand(string command, Stream stdout, Stream stderr)
    {
        var startInfo = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", "/c " + command)
            : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", command } };
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Cannot run " + command);
        await Task.WhenAll(
            process.StandardOutput.BaseStream.CopyToAsync(stdout),
            process.StandardError.BaseStream.CopyToAsync(stderr),
            process.WaitForExitAsync());
        return process.ExitCode;
    }
}

public static class BcContainerFolderExtensions
{
    private static string GetContainerRoot(string containerName)
    {
        var root = Environment.GetEnvironmentVariable("BCCONTAINERS_ROOT") ??
                   throw new InvalidOperationException("BCCONTAINERS_ROOT is not set.");
        return Path.Combine(root, containerName);
    }

    /// <summary>Maps a folder as the container sees it (c:\run\my\...) to the host folder that holds it.</summary>
    public static Task<DirectoryInfo> ToHostFolder(this DirectoryInfo containerFolder, string containerName)
    {
        var path = containerFolder.ToString().Replace('\\', '/');
        if (path.Length >= 2 && path[1] == ':')
            path = path[2..];
        return Task.FromResult(new DirectoryInfo(Path.Combine(GetContainerRoot(containerName), path.TrimStart('/'))));
    }

    /// <summary>Maps a host folder inside the container's drive C: to the path the container sees.</summary>
    public static Task<DirectoryInfo> ToContainerFolder(this DirectoryInfo hostFolder, string containerName)
    {
        var relative = Path.GetRelativePath(GetContainerRoot(containerName), hostFolder.FullName);
        return Task.FromResult(new DirectoryInfo(@"c:\" + relative.Replace('/', '\\')));
    }
}
