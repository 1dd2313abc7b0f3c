/*
 * Copies a project vault between a network folder and a local cache, and inspects the cache for
 * unsaved work. Bulk copies in both directions go through ProcessHelper.RunRobocopy and are judged
 * by its IsSuccessful flag, while UploadSpecificFiles copies file by file with File.Copy.
 * FindeLokaleAenderungen and ZaehleArbeitsdateien share the Verwaltungsdateien set to ignore
 * management files. The relative paths FindeLokaleAenderungen returns are the form
 * SichereLokaleDateien takes for its backups. The sync and upload methods catch errors, log them
 * and return false, but the other three let I/O exceptions reach the caller.
 */
using DalraVio.Helpers;
using Microsoft.Extensions.Logging;

namespace DalraVio.Services;

public class SyncService
{
    /// <summary>
    /// Dateien, die ausschliesslich in den lokalen Projektcache gehoeren und daher niemals im
    /// Vault als "Aenderung" gelten duerfen (Sperre, Version, Protokoll, lokaler Versionsstand).
    /// </summary>
    private static readonly HashSet<string> Verwaltungsdateien = new(StringComparer.OrdinalIgnoreCase)
    {
        "Lock.json",
        "Version.txt",
        "History.log",
        ".sync_version"
    };

    /// <summary>
    /// Supplies RunRobocopy, whose result carries ExitCode, StandardOutput, StandardError and the
    /// IsSuccessful verdict that every bulk copy below relies on.
    /// </summary>
    private readonly ProcessHelper _processHelper;
    private readonly ILogger<SyncService> _logger;

    public SyncService(ProcessHelper processHelper, ILogger<SyncService> logger)
    {
        _processHelper = processHelper;
        _logger = logger;
    }

    /// <summary>
    /// Mirrors the network vault into the local cache and creates the cache folder if it is
    /// missing. A missing network folder, an unsuccessful robocopy result, an exception or an empty
    /// cache after the copy all return false.
    /// </summary>
    public bool SyncNetworkToLocal(string networkVaultPath, string localVaultPath)
    {
        try
        {
            if (!Directory.Exists(networkVaultPath))
            {
                _logger.LogError("Network vault path not found: {Path}", networkVaultPath);
                return false;
            }

            if (!Directory.Exists(localVaultPath))
            {
                Directory.CreateDirectory(localVaultPath);
                _logger.LogInformation("Created local vault directory: {Path}", localVaultPath);
            }

            _logger.LogInformation("Starting sync from network to local:");
            _logger.LogInformation("  Source: {From}", networkVaultPath);
            _logger.LogInformation("  Destination: {To}", localVaultPath);

            var result = _processHelper.RunRobocopy(networkVaultPath, localVaultPath);

            _logger.LogInformation("Robocopy exit code: {ExitCode}", result.ExitCode);
            _logger.LogInformation("Robocopy output: {Output}", result.StandardOutput);

            if (!result.IsSuccessful)
            {
                _logger.LogError("Network to local sync failed. Exit code: {Code}, Error: {Error}", 
                    result.ExitCode, result.StandardError);
                return false;
            }

            // Verify sync worked
            var localFiles = Directory.GetFiles(localVaultPath, "*.*", SearchOption.AllDirectories);
            _logger.LogInformation("Network to local sync completed. Total files in local vault: {Count}", localFiles.Length);
            
            // An empty cache counts as failure even when robocopy reported success, so an empty
            // network vault also returns false. This count includes management files such as
            // Lock.json.
            if (localFiles.Length == 0)
            {
                _logger.LogWarning("Sync completed but no files found in local vault. Check paths and permissions.");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception during network to local sync");
            return false;
        }
    }

    /// <summary>
    /// Findet die Dateien, die lokal neuer sind als ihr Gegenstück im Netzwerk (mit zwei Sekunden
    /// Toleranz) oder dort noch fehlen. Verwaltungsdateien werden nicht berücksichtigt; fehlt der
    /// lokale Cache oder das Netzwerkverzeichnis, wird nichts verglichen.
    /// </summary>
    public List<string> FindeLokaleAenderungen(string networkVaultPath, string localVaultPath)
    {
        var aenderungen = new List<string>();

        if (!Directory.Exists(localVaultPath) || !Directory.Exists(networkVaultPath))
        {
            // Ohne lokalen Cache oder ohne Netzwerk gibt es nichts zu prüfen.
            return aenderungen;
        }

        foreach (var datei in Directory.EnumerateFiles(localVaultPath, "*", SearchOption.AllDirectories))
        {
            // Matching uses the file name only and ignores case, so a Lock.json or version.txt
            // inside any subfolder is skipped as well.
            if (Verwaltungsdateien.Contains(Path.GetFileName(datei)))
            {
                continue;
            }

            // Cuts the cache prefix off the full path and drops leading separators. For cache
            // C:\Cache\P and file C:\Cache\P\a\b.txt this gives a\b.txt, which is then resolved
            // against the network vault.
            var relativ = datei.Substring(localVaultPath.Length).TrimStart('\\', '/');
            var gegenstueck = Path.Combine(networkVaultPath, relativ);

            if (File.Exists(gegenstueck))
            {
                // The local file must be more than two seconds newer. Local 10:00:03 against
                // network 10:00:00 counts as changed, but 10:00:02 does not.
                var geaendert = File.GetLastWriteTimeUtc(datei) > File.GetLastWriteTimeUtc(gegenstueck).AddSeconds(2);
                if (!geaendert)
                {
                    continue; // im Netzwerk steht eine mindestens ebenso neue Fassung
                }
            }

            // Reached both for newer files and for files with no network counterpart, so a file
            // that exists only locally is always reported.
            aenderungen.Add(relativ);
        }

        return aenderungen;
    }

    /// <summary>Anzahl der Arbeitsdateien im lokalen Projektcache (Verwaltungsdateien ausgenommen).</summary>
    public static int ZaehleArbeitsdateien(string localVaultPath)
    {
        // A missing cache counts as zero work files rather than as an error.
        if (!Directory.Exists(localVaultPath))
        {
            return 0;
        }

        return Directory.EnumerateFiles(localVaultPath, "*", SearchOption.AllDirectories)
            .Count(datei => !Verwaltungsdateien.Contains(Path.GetFileName(datei)));
    }

    /// <summary>
    /// Kopiert lokale Änderungen vor dem Überschreiben in einen Sicherungsordner, damit niemals
    /// Arbeit unbemerkt verloren geht. Gibt den angelegten Ordner zurück.
    /// </summary>
    public string SichereLokaleDateien(
        string localVaultPath,
        IEnumerable<string> relativePfade,
        string? sicherungsordner = null)
    {
        // TrimEnd removes a trailing separator first; without it, GetFileName of
        // C:\Cache\ProjektA\ would yield no folder name.
        var ordnerName = Path.GetFileName(localVaultPath.TrimEnd('\\', '/'));
        // The backup folder is the project folder name plus local time to the second, placed under
        // the given folder or under Documents\WorkspaceManager-Sicherungen. Two calls within the
        // same second share one folder and overwrite earlier copies.
        var ziel = Path.Combine(
            sicherungsordner ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "WorkspaceManager-Sicherungen"),
            $"{ordnerName}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}");

        // Subfolders of each file are recreated under the backup folder. Nothing is caught, so a
        // failed copy ends the loop with a partial backup. An empty list creates no folder, but
        // the path is still logged and returned.
        foreach (var relativ in relativePfade)
        {
            var quelle = Path.Combine(localVaultPath, relativ);
            var kopie = Path.Combine(ziel, relativ);
            Directory.CreateDirectory(Path.GetDirectoryName(kopie)!);
            File.Copy(quelle, kopie, overwrite: true);
        }

        _logger.LogInformation("Local changes backed up to {Path}", ziel);
        return ziel;
    }

    /// <summary>
    /// Unlike UploadLocalToNetwork, it neither creates a missing network folder nor passes an
    /// exclude pattern to robocopy.
    /// </summary>
    public bool SyncLocalToNetwork(string localVaultPath, string networkVaultPath)
    {
        try
        {
            if (!Directory.Exists(localVaultPath))
            {
                _logger.LogError("Local vault path not found: {Path}", localVaultPath);
                return false;
            }

            _logger.LogInformation("Syncing local to network: {From} -> {To}", localVaultPath, networkVaultPath);
            var result = _processHelper.RunRobocopy(localVaultPath, networkVaultPath);

            if (!result.IsSuccessful)
            {
                _logger.LogError("Local to network sync failed. Error: {Error}", result.StandardError);
                return false;
            }

            _logger.LogInformation("Local to network sync completed successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception during local to network sync");
            return false;
        }
    }

    /// <summary>
    /// Creates the network folder first, with its own catch so that the failure is logged together
    /// with the path. excludePattern is handed to RunRobocopy unchanged and is null by default.
    /// </summary>
    public bool UploadLocalToNetwork(string localVaultPath, string networkVaultPath, string? excludePattern = null)
    {
        try
        {
            if (!Directory.Exists(localVaultPath))
            {
                _logger.LogError("Local vault path not found: {Path}", localVaultPath);
                return false;
            }

            // Ensure network path exists
            if (!Directory.Exists(networkVaultPath))
            {
                try
                {
                    Directory.CreateDirectory(networkVaultPath);
                    _logger.LogInformation("Created network vault directory: {Path}", networkVaultPath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to create network vault directory: {Path}", networkVaultPath);
                    return false;
                }
            }

            _logger.LogInformation("Uploading local vault to network:");
            _logger.LogInformation("  Source: {From}", localVaultPath);
            _logger.LogInformation("  Destination: {To}", networkVaultPath);

            var result = _processHelper.RunRobocopy(localVaultPath, networkVaultPath, excludePattern);

            _logger.LogInformation("Robocopy exit code: {ExitCode}", result.ExitCode);
            _logger.LogInformation("Robocopy output: {Output}", result.StandardOutput);

            if (!result.IsSuccessful)
            {
                _logger.LogError("Upload failed. Exit code: {Code}, Error: {Error}", 
                    result.ExitCode, result.StandardError);
                return false;
            }

            _logger.LogInformation("Upload completed successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception during project upload");
            return false;
        }
    }

    /// <summary>
    /// Copies matching files one at a time with File.Copy, overwriting existing targets. Management
    /// files are not excluded, so the default pattern also uploads Lock.json and the others.
    /// </summary>
    public bool UploadSpecificFiles(string localVaultPath, string networkVaultPath, string filePattern = "*.*")
    {
        try
        {
            if (!Directory.Exists(localVaultPath))
            {
                _logger.LogError("Local vault path not found: {Path}", localVaultPath);
                return false;
            }

            // Ensure network path exists
            if (!Directory.Exists(networkVaultPath))
            {
                try
                {
                    Directory.CreateDirectory(networkVaultPath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to create network vault directory");
                    return false;
                }
            }

            _logger.LogInformation("Uploading specific files ({Pattern}) from local to network:", filePattern);
            _logger.LogInformation("  Source: {From}", localVaultPath);
            _logger.LogInformation("  Destination: {To}", networkVaultPath);

            // The pattern is applied in every subfolder. If nothing matches, the method reports
            // failure without copying anything.
            var files = Directory.GetFiles(localVaultPath, filePattern, SearchOption.AllDirectories);
            if (files.Length == 0)
            {
                _logger.LogWarning("No files matching pattern '{Pattern}' found in {Path}", 
                    filePattern, localVaultPath);
                return false;
            }

            _logger.LogInformation("Found {Count} files to upload", files.Length);
            
            int successCount = 0;
            foreach (var file in files)
            {
                try
                {
                    // Uses the same prefix-cutting as FindeLokaleAenderungen, so subfolder
                    // structure is kept on the network side.
                    var relativePath = file.Substring(localVaultPath.Length).TrimStart('\\', '/');
                    var destFile = Path.Combine(networkVaultPath, relativePath);
                    var destDir = Path.GetDirectoryName(destFile);

                    if (destDir != null && !Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }

                    File.Copy(file, destFile, overwrite: true);
                    successCount++;
                }
                catch (Exception ex)
                {
                    // A failed file is logged and skipped so that the remaining files still
                    // upload.
                    _logger.LogWarning(ex, "Failed to upload file: {File}", file);
                }
            }

            _logger.LogInformation("Uploaded {Success} out of {Total} files", successCount, files.Length);
            // Partial success counts: copying 3 of 5 files returns true. Only when no file was
            // copied is the result false.
            return successCount > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception during selective file upload");
            return false;
        }
    }
}
