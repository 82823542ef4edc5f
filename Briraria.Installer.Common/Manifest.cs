/*
 * Reads and writes package manifests as JSON. The From* helpers work out where the manifest file
 * lives (a file, a folder, or the folder of an assembly) and return null when it does not exist.
 * The Strict variants throw instead. Load builds the object from the required Id and Version,
 * fills the other opted-in properties, and remembers the source file so that SaveToFile() can
 * write back to it. Only [JsonProperty] members are serialized.
 */
using Briraria.Installer.Common.Helpers;
using Newtonsoft.Json;

namespace Briraria.Installer.Common;

[JsonObject(MemberSerialization.OptIn)]
public class Manifest
{
	/// <summary>
	/// The opened stream is closed by the StreamReader's using block inside Load.
	/// </summary>
	public static Manifest? FromFile(string filename) => File.Exists(filename) ? Load(File.OpenRead(filename)) : null;

	public static Manifest FromFileStrict(string filename) =>
		FromFile(filename) ?? throw new InvalidOperationException($"Manifest file '{filename}' not found.");

	public static Manifest? FromFolder(string folder)
	{
		var manifestFilename = new FileInfo(Path.Combine(folder, Constants.ManifestFileName)).FullName;
		return FromFile(manifestFilename);
	}

	public static Manifest FromFolderStrict(string folder) =>
		FromFolder(folder) ?? throw new InvalidOperationException($"No manifest found in folder '{folder}'.");

	public static Manifest? FromTypeAssembly<T>() =>
		FromAssembly(typeof(T).Assembly);

	public static Manifest? FromAssembly(System.Reflection.Assembly asm)
	{
		var fi = new FileInfo(asm.Location);
		if(fi.Directory == null)
			return null;

		var manifestFilename = Path.Combine(fi.Directory.FullName, Constants.ManifestFileName);
		return Manifest.FromFile(manifestFilename);
	}

	public static Manifest Load(Stream s)
	{
		// The file name is captured before reading. A stream that is not a FileStream leaves
		// ManifestFile null, and SaveToFile() without arguments then throws.
		var       filename = (s as FileStream)?.Name ?? string.Empty;
		using var sr       = new StreamReader(s, System.Text.Encoding.UTF8);
		var       text     = sr.ReadToEnd();

		var manifestJson = Newtonsoft.Json.Linq.JObject.Parse(text);

		// A missing or empty "Id" makes the constructor throw ArgumentNullException. When ToSemVer
		// yields null for "Version", the version becomes 0.0.0.
		var result = new Manifest(
			manifestJson.Value<string>("Id")!,
			manifestJson.Value<string>("Version").ToSemVer() ?? new NuGet.Versioning.SemanticVersion(0, 0, 0)
		);
		var serializer = JsonSerializer.Create();
		// Populate then fills the settable opted-in members from the same JSON.
		serializer.Populate(manifestJson.CreateReader(), result);
		if (!string.IsNullOrEmpty(filename)) result.ManifestFile = new FileInfo(filename);
		return result;
	}

	#region Serializable members

	[JsonProperty]
	public string Id { get; }

	[JsonProperty]
	public NuGet.Versioning.SemanticVersion Version { get; set; }

	[JsonProperty]
	public string? Title { get; set; }

	[JsonProperty]
	public string? IconFilePath { get; set; }

	[JsonProperty]
	public string? Description { get; set; }

	#endregion

	/// <summary>
	/// Not marked [JsonProperty], so under opt-in serialization it is never written to or read from
	/// the manifest JSON.
	/// </summary>
	public FileInfo? ManifestFile { get; private set; }

	public DirectoryInfo? ManifestFolder => ManifestFile?.Directory;

	[JsonProperty]
	public string[]? InstallScripts { get; set; }

	[JsonProperty]
	public string[]? UninstallScripts { get; set; }

	[JsonProperty]
	public Helpers.MenuLink[]? Links { get; set; }

	[JsonProperty]
	public ServiceConfiguration? Service { get; set; }

	[JsonProperty]
	public Helpers.FileAssociation[]? Associations { get; set; }

	[JsonProperty]
	public bool? RequiresMachineScope { get; set; }

	public Manifest(string id, NuGet.Versioning.SemanticVersion version)
	{
		if (string.IsNullOrEmpty(id))
		{
			throw new ArgumentNullException(nameof(id));
		}
		
		ArgumentNullException.ThrowIfNull(version, nameof(version));
		Id      = id;
		Version = version;
	}

	public FileInfo SaveAsTemp()
	{
		// Each call gets its own folder through a new Guid, so repeated saves never overwrite one
		// another.
		var tempFilename = Path.Combine(Path.GetTempPath(), $"Briraria.Installer.SelfUpdate-{Guid.NewGuid():N}", "manifest.json");
		return SaveToFile(tempFilename);
	}

	public FileInfo SaveToFolder(string folder)
	{
		var filename = Path.Combine(folder, Constants.ManifestFileName);
		return SaveToFile(filename);
	}

	public FileInfo SaveToFile()
	{
		// Only works on a manifest that was loaded from a file.
		ArgumentNullException.ThrowIfNull(ManifestFile, nameof(ManifestFile));
		return SaveToFile(ManifestFile.FullName);
	}

	public FileInfo SaveToFile(string filename)
	{
		var file = new FileInfo(filename);
		file.Directory?.Create();
		// Overwrites any existing file. The Directory.Create call above makes a missing folder,
		// such as the temp folder used by SaveAsTemp, exist first.
		File.WriteAllText(file.FullName, Newtonsoft.Json.JsonConvert.SerializeObject(this));
		return file;
	}

	/// <summary>
	/// ProductVersion always replaces Version when it is present. Description and Title are filled
	/// only when they are empty, so values already in the manifest win.
	/// </summary>
	public void UpdateFromExecutable(string filename)
	{
		var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(filename);

		if (!string.IsNullOrEmpty(fvi.ProductVersion))
		{
			this.Version = fvi.ProductVersion.ToSemVerNotNull();
		}

		if (string.IsNullOrEmpty(Description) && !string.IsNullOrEmpty(fvi.FileDescription))
			this.Description = fvi.FileDescription;

		if (string.IsNullOrEmpty(Title) && !string.IsNullOrEmpty(fvi.ProductName))
			this.Title = fvi.ProductName;
	}
}
