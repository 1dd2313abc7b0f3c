/*
 * Holds one lock record: who holds it, on which computer, when it started, its last heartbeat and
 * a version number, each serialized under a fixed JSON name. The times are kept as plain strings.
 */
using System.Text.Json.Serialization;

namespace DalraVio.Models;

public class LockInfo
{
    [JsonPropertyName("User")]
    public string User { get; set; } = string.Empty;

    [JsonPropertyName("Computer")]
    public string Computer { get; set; } = string.Empty;

    [JsonPropertyName("StartTime")]
    public string StartTime { get; set; } = string.Empty;

    [JsonPropertyName("LastHeartbeat")]
    public string LastHeartbeat { get; set; } = string.Empty;

    [JsonPropertyName("Version")]
    public int Version { get; set; }
}
