/*
 * Caller-side settings for a deployment: self-update, a process id to wait for, progress display
 * and an optional restart command with arguments. The type only carries these values and has no
 * behaviour.
 */
using Briraria.Installer.Common.Abstraction;

namespace Briraria.Installer.Common;

public class DeploymentOptions
{
    public bool ForSelfUpdate { get; set; }
    public int WaitForProcessId { get; set; }
    public bool ShowProgress { get; set; }
    public bool WithRestart { get; set; }
    public string? RestartApplication { get; set; }
    public string? RestartApplicationArguments { get; set; }
}
