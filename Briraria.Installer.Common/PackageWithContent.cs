using Hsp.Extensions.Io;
using NuGet.Versioning;

namespace Briraria.Installer.Common;

public class PackageWithContent : Package
{
    public PackageWithContent(string id, SemanticVersion version, byte[] contents)
        : base(id, version)
    {
        this.Contents = contents;
    }

    /// <summary>
    /// Creates a new instance of PackageWithContent by zipping its contents relative to the manifest file.
    /// </summary>
    /// <exception cref="ManifestException"><paramref name="folder"/> contains no manifest or it is invalid.<br/>version is not a valid SemanticVersion.</exception>
    public static PackageWithContent Create(string folder)
    {
        var manifest = Manifest.FromFolderStrict(folder);

        using var zip = new Ionic.Zip.ZipFile();
        zip.AddDirectory(folder);
        using var ms = new MemoryStream();
        zip.Save(ms);
        var zippedData = ms.ToArray();

        var p = new PackageWithContent(manifest.Id, manifest.Version, zippedData);
        p.CopyFromManifest(manifest);
        p.IconData = !String.IsNullOrEmpty(manifest.IconFilePath) ? File.ReadAllBytes(manifest.IconFilePath.ResolvePathFrom(folder)) : null;
        return p;
    }

    /// <summary>
    ///     Contents of the package.
    ///     Must be a Zipfile.
    /// </summary>
    public byte[] Contents { get; }

    public override string ToString()
    {
        return $"{this.Id} v{this.Version} ({this.Contents.Length} bytes)";
    }
}
