/*
 * Describes one project: its network and local vault folders, description, version and launch
 * settings, each serialized under a fixed JSON property name.
 */
using System.Text.Json.Serialization;

namespace DalraVio.Models;

public class ProjectInfo
{
    /// <summary>
    /// Each new instance gets a fresh GUID string. A stored Id read from JSON replaces it, so the
    /// generated value survives only for newly created projects or JSON without an Id.
    /// </summary>
    [JsonPropertyName("Id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    [JsonPropertyName("Name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("NetworkVault")]
    public string NetworkVault { get; set; } = string.Empty;

    [JsonPropertyName("LocalVault")]
    public string LocalVault { get; set; } = string.Empty;

    /// <summary>
    /// Both timestamps are taken in UTC when the object is constructed and formatted with the
    /// round-trip "O" pattern. Values read from JSON overwrite them.
    /// </summary>
    [JsonPropertyName("CreatedAt")]
    public string CreatedAt { get; set; } = DateTime.UtcNow.ToString("O");

    [JsonPropertyName("LastModified")]
    public string LastModified { get; set; } = DateTime.UtcNow.ToString("O");

    [JsonPropertyName("Description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("Version")]
    public int Version { get; set; } = 0;

    [JsonPropertyName("LaunchCommand")]
    public string? LaunchCommand { get; set; }

    [JsonPropertyName("LaunchAppName")]
    public string? LaunchAppName { get; set; }

    [JsonPropertyName("LaunchArguments")]
    public string? LaunchArguments { get; set; }

    [JsonPropertyName("OpenInExplorerFallback")]
    public bool OpenInExplorerFallback { get; set; } = true;
}
