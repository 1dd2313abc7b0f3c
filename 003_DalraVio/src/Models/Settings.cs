/*
 * Holds the application's persisted settings under fixed JSON names: default vault paths, the
 * selected project, autostart flag, window bounds, theme, timing values, language, font size and
 * the project list.
 */
using System.Text.Json.Serialization;

namespace DalraVio.Models;

public class Settings
{
    [JsonPropertyName("NetworkVault")]
    public string NetworkVault { get; set; } = string.Empty;

    [JsonPropertyName("LocalVault")]
    public string LocalVault { get; set; } = string.Empty;

    [JsonPropertyName("CurrentProjectId")]
    public string? CurrentProjectId { get; set; }

    [JsonPropertyName("StartWithWindows")]
    public bool StartWithWindows { get; set; }

    [JsonPropertyName("WindowLeft")]
    public int WindowLeft { get; set; }

    [JsonPropertyName("WindowTop")]
    public int WindowTop { get; set; }

    [JsonPropertyName("WindowWidth")]
    public int WindowWidth { get; set; }

    [JsonPropertyName("WindowHeight")]
    public int WindowHeight { get; set; }

    [JsonPropertyName("Dunkel")]
    public bool Dunkel { get; set; }

    [JsonPropertyName("DefaultLaunchCommand")]
    public string DefaultLaunchCommand { get; set; } = string.Empty;

    /// <summary>
    /// The default is 480 minutes, which is eight hours. Nothing here checks the range of this
    /// value.
    /// </summary>
    [JsonPropertyName("LockTimeoutMinutes")]
    public int LockTimeoutMinutes { get; set; } = 480;

    /// <summary>
    /// The default is 30 seconds. Zero or negative values pass through unchanged.
    /// </summary>
    [JsonPropertyName("RefreshIntervalSeconds")]
    public int RefreshIntervalSeconds { get; set; } = 30;

    [JsonPropertyName("Language")]
    public string Language { get; set; } = "de";

    /// <summary>
    /// Starts as an empty list so callers can add to it directly. A JSON null for Projects still
    /// sets it to null.
    /// </summary>
    [JsonPropertyName("Projects")]
    public List<ProjectInfo> Projects { get; set; } = new();

    /// <summary>
    /// Prozentuale Schriftgröße der Anwendung (100 = Standard).
    /// </summary>
    [JsonPropertyName("Schriftgroesse")]
    public int Schriftgroesse { get; set; } = 100;
}
