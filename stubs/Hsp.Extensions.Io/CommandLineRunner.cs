// Stand-in for the CommandLineRunner of the Hsp.Extensions.Io package, which no package registry serves:
// starts a program in a working folder. Off Windows, a file ending in .exe is a managed program and is started through dotnet.
using System.Diagnostics;

namespace Hsp.Extensions.Io;

public class CommandLineRunner
{
    public string? WorkingDir { get; set; }

    public CommandLineProcess Execute(string file, string arguments)
    {
        var startInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
        if (!OperatingSystem.IsWindows() && file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            startInfo = new ProcessStartInfo("dotnet", "\"" + file + "\" " + arguments) { UseShellExecute = false };
        if (!string.IsNullOrEmpty(WorkingDir))
            startInfo.WorkingDirectory = WorkingDir;

        return new CommandLineProcess(Process.Start(startInfo) ?? throw new InvalidOperationException("Cannot start " + file));
    }
}

public class CommandLineProcess
{
    private readonly Process _process;

    public CommandLineProcess(Process process)
    {
        _process = process;
    }

    public int? ExitCode => _process.HasExited ? _process.ExitCode : null;

    public async Task Wait(CancellationToken cancellationToken = default)
    {
        await _process.WaitForExitAsync(cancellationToken);
    }
}
