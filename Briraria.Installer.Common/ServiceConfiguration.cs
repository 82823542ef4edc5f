/*
 * Describes a service setup in JSON; opt-in serialization means only properties marked
 * JsonProperty are read or written.
 */
using Newtonsoft.Json;

namespace Briraria.Installer.Common;

[JsonObject(MemberSerialization.OptIn)]
public class ServiceConfiguration
{
    [JsonProperty]
    public string? ServiceName { get; set; }

    [JsonProperty]
    public string? DisplayName { get; set; }

    [JsonProperty]
    public string? Executable { get; set; }

    [JsonProperty]
    public string? Arguments { get; set; }

    /// <summary>
    /// Defaults to true when the JSON omits it.
    /// </summary>
    [JsonProperty]
    public bool StartService { get; set; } = true;
}
