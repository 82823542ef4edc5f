// Stand-in for the TempFolder of the Hsp.Extensions.Io package, which no package registry serves:
// a new folder under the temp path that is deleted on Dispose.
namespace Hsp.Extensions.Io;

public sealed class TempFolder : IDisposable
{
    public DirectoryInfo Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));

    public void Dispose()
    {
        if (Directory.Exists(Folder.FullName))
            Folder.Delete(true);
    }
}
