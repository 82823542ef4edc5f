/*
 * Holds the contents of deploy.json handed to the deployer: the process to wait for, a package to
 * uninstall, the target scope, progress display, the source feed and what to restart afterwards.
 * Only members marked with JsonProperty are serialized. The file is written as UTF-8 JSON and read
 * back by populating an existing instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text;

namespace Briraria.Installer.Common;

[JsonObject(MemberSerialization.OptIn)]
public class DeploymentManifest
{
    [JsonProperty]
    public int WaitForProcessId { get; set; }

    [JsonProperty]
    public InstalledPackage? PackageToUninstall { get; set; }

    [JsonProperty]
    public string? ScopeId { get; set; }
    
    [JsonProperty]
    public bool ShowProgress { get; set; }
    
    [JsonProperty]
    public string? ApplicationName { get; set; }
    
    [JsonProperty]
    public string? SourceFeedName { get; set; }
    
    [JsonProperty]
    public string? RestartApplication { get; set; }

    [JsonProperty]
    public string? RestartApplicationArguments { get; set; }
    
    public void WriteToFile(string path)
    {
        var obj = JsonConvert.SerializeObject(this);
        File.WriteAllText(path, obj, Encoding.UTF8);
    }

    public void ReadFromFile(string path)
    {
        // Populate only overwrites properties present in the file; the others keep their current
        // values on this instance.
        using var reader = JObject.Parse(File.ReadAllText(path, Encoding.UTF8)).CreateReader();
        JsonSerializer.Create().Populate(reader, this);
    }
}
