/*
 * Reads and writes the application settings as JSON through PribeNex.Einstellungsdatei and keeps
 * the last loaded or saved Settings object in memory. LoadSettings returns that cached object
 * until ResetCache clears it, and SaveSettings replaces it after a write. EnsureDefaultSettings
 * writes a default set only when no file exists at the path. Errors are logged and returned as
 * null or false.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace DalraVio.Services;

using DalraVio.Helpers;
using DalraVio.Models;

/// <summary>
/// Service for managing application settings
/// </summary>
public class SettingsService
{
    private readonly FileHelper _fileHelper;
    private readonly ILogger<SettingsService> _logger;
    private readonly string _settingsPath;
    /// <summary>
    /// This holds the same instance that is handed to callers, so later LoadSettings calls return
    /// that object, including any changes a caller made to it.
    /// </summary>
    private Settings? _cachedSettings;

    /// <summary>
    /// Property names match regardless of case when reading, so "locktimeoutminutes" fills
    /// LockTimeoutMinutes.
    /// </summary>
    private static readonly JsonSerializerOptions LeseOptionen = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private static readonly JsonSerializerOptions SchreibOptionen = new()
    {
        WriteIndented = true
    };

    public SettingsService(FileHelper fileHelper, ILogger<SettingsService> logger, string settingsPath)
    {
        _fileHelper = fileHelper;
        _logger = logger;
        _settingsPath = settingsPath;
    }

    /// <summary>
    /// Lädt die Einstellungen über PribeNex (Einstellungsdatei).
    /// </summary>
    public Settings? LoadSettings()
    {
        try
        {
            if (_cachedSettings != null)
                return _cachedSettings;

            // A null result is treated as a missing settings file, so the method returns null and
            // caches nothing.
            var content = PribeNex.Einstellungsdatei.Lies(_settingsPath);
            if (content == null)
            {
                _logger.LogWarning("Settings file not found: {Path}", _settingsPath);
                return null;
            }

            var settings = JsonSerializer.Deserialize<Settings>(content, LeseOptionen);
            // A null deserialization result, for example from the JSON text null, is not cached,
            // so the next call reads the file again.
            if (settings != null)
            {
                _cachedSettings = settings;
                _logger.LogInformation("Settings loaded successfully");
            }

            return settings;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load settings");
            return null;
        }
    }

    /// <summary>
    /// Speichert die Einstellungen über PribeNex (Einstellungsdatei).
    /// </summary>
    public bool SaveSettings(Settings settings)
    {
        try
        {
            var json = JsonSerializer.Serialize(settings, SchreibOptionen);
            PribeNex.Einstellungsdatei.Schreibe(_settingsPath, json, PribeNex.Einstellungsdatei.Utf8OhneMarke);

            // The cache is replaced only after the write returns. If serialization or the write
            // throws, the previously cached settings stay in place.
            _cachedSettings = settings;
            _logger.LogInformation("Settings saved successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save settings");
            return false;
        }
    }

    /// <summary>
    /// Resets the settings cache
    /// </summary>
    public void ResetCache()
    {
        _cachedSettings = null;
        _logger.LogDebug("Settings cache reset");
    }

    /// <summary>
    /// Validates settings
    /// </summary>
    public bool ValidateSettings(Settings settings)
    {
        try
        {
            // Both values must be positive, so 0 or -5 for either one fails. The lock timeout is
            // checked first, so only its error is logged when both are bad.
            if (settings.LockTimeoutMinutes <= 0)
            {
                _logger.LogError("LockTimeoutMinutes must be greater than 0");
                return false;
            }

            if (settings.RefreshIntervalSeconds <= 0)
            {
                _logger.LogError("RefreshIntervalSeconds must be greater than 0");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating settings");
            return false;
        }
    }

    /// <summary>
    /// Creates default settings if file doesn't exist
    /// </summary>
    public bool EnsureDefaultSettings()
    {
        try
        {
            // Only checks that the file exists, not what it contains. The defaults use 480
            // minutes, the same value as LockService's default timeout, and saving them through
            // SaveSettings also caches them.
            if (File.Exists(_settingsPath))
                return true;

            var defaultSettings = new Settings
            {
                NetworkVault = "",
                LocalVault = "",
                LockTimeoutMinutes = 480,
                RefreshIntervalSeconds = 30
            };

            return SaveSettings(defaultSettings);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to ensure default settings");
            return false;
        }
    }
}
