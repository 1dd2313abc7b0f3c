/*
 * Reads and writes a single integer version kept in Version.txt at the root of the network vault,
 * using FileHelper's single-line read and write. GetCurrentVersion creates the file with 0 if it
 * is absent, and returns -1 for content it cannot parse or on errors. IncrementVersion builds on
 * it by reading, adding one and writing back. UpdateNetworkPath points all later calls at another
 * vault.
 */
using DalraVio.Helpers;
using Microsoft.Extensions.Logging;

namespace DalraVio.Services;

public class VersionService
{
    private readonly FileHelper _fileHelper;
    private readonly ILogger<VersionService> _logger;
    private string _versionFilePath;

    public VersionService(FileHelper fileHelper, ILogger<VersionService> logger, string networkVaultPath)
    {
        _fileHelper = fileHelper;
        _logger = logger;
        _versionFilePath = Path.Combine(networkVaultPath, "Version.txt");
    }

    public void UpdateNetworkPath(string networkVaultPath)
    {
        _versionFilePath = Path.Combine(networkVaultPath, "Version.txt");
    }

    public int GetCurrentVersion()
    {
        try
        {
            if (!File.Exists(_versionFilePath))
            {
                _logger.LogInformation("Version file not found, initializing to 0");
                // Reading has a side effect: a missing file is created with 0, and 0 is returned
                // even if that write fails.
                SetVersion(0);
                return 0;
            }

            var versionText = _fileHelper.ReadSingleLine(_versionFilePath);
            if (int.TryParse(versionText, out int version))
            {
                _logger.LogDebug("Current version: {Version}", version);
                return version;
            }

            _logger.LogError("Invalid version format in file: {VersionText}", versionText);
            // -1 marks failure, and callers cannot tell it apart from a file that actually
            // contains -1.
            return -1;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read current version");
            return -1;
        }
    }

    public bool SetVersion(int version)
    {
        try
        {
            _fileHelper.WriteSingleLine(_versionFilePath, version.ToString());
            _logger.LogInformation("Version set to {Version}", version);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set version");
            return false;
        }
    }

    public int IncrementVersion()
    {
        try
        {
            // Reading and writing are separate steps: with 4 stored, the read gives 4 and 5 is
            // written. A -1 from the read stops the increment before anything is written.
            int currentVersion = GetCurrentVersion();
            if (currentVersion < 0)
            {
                return -1;
            }

            int newVersion = currentVersion + 1;
            if (SetVersion(newVersion))
            {
                _logger.LogInformation("Version incremented to {Version}", newVersion);
                return newVersion;
            }

            return -1;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to increment version");
            return -1;
        }
    }
}
