// Stand-in for the path and folder extensions of the Hsp.Extensions.Io package, which no package registry serves.
namespace Hsp.Extensions.Io;

public static class IoExtensions
{
    /// <summary>A relative path made absolute against <paramref name="folder"/>; an absolute path stays as it is.</summary>
    public static string ResolvePathFrom(this string path, string folder)
    {
        return Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(folder, path));
    }

    /// <summary>The value wrapped in <paramref name="s"/> on both sides, unless it already is.</summary>
    public static string Enclose(this string value, string s)
    {
        return value.StartsWith(s) && value.EndsWith(s) && value.Length >= 2 * s.Length ? value : s + value + s;
    }

    /// <summary>Copies the folder with all its files and sub-folders to <paramref name="target"/>.</summary>
    public static void CopyTo(this DirectoryInfo source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in source.GetFiles())
            file.CopyTo(Path.Combine(target, file.Name), true);
        foreach (var dir in source.GetDirectories())
            dir.CopyTo(Path.Combine(target, dir.Name));
    }
}
