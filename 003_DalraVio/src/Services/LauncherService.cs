/*
 * Opens a local workspace folder either with a configured program or in Explorer. OpenWorkspace
 * checks the folder, tries the program with arguments built from a template, and falls back to
 * Explorer per the flag. Process start and lookup go through ProcessHelper.
 */
using System;
using System.IO;
using DalraVio.Helpers;
using Microsoft.Extensions.Logging;

namespace DalraVio.Services;

public class LauncherService
{
    private readonly ProcessHelper _processHelper;
    private readonly ILogger<LauncherService> _logger;

    public LauncherService(
        ProcessHelper processHelper,
        ILogger<LauncherService> logger)
    {
        _processHelper = processHelper;
        _logger = logger;
    }

    public bool OpenWorkspace(
        string localFolderPath,
        string? launchCommand = null,
        string? launchArguments = null,
        bool openInExplorerFallback = true)
    {
        // Without the folder nothing is launched, not even Explorer.
        if (!Directory.Exists(localFolderPath))
        {
            _logger.LogError("Local workspace folder not found: {Path}", localFolderPath);
            return false;
        }

        // Determine what to launch
        bool hasLaunchApp = !string.IsNullOrWhiteSpace(launchCommand) && File.Exists(launchCommand);

        // The command is used only when it names an existing file; a bare name found only on PATH
        // fails File.Exists and goes straight to Explorer.
        if (hasLaunchApp)
        {
            string args = BuildArguments(launchArguments, localFolderPath);
            if (_processHelper.StartApplication(launchCommand!, args))
            {
                return true;
            }
            else
            {
                _logger.LogWarning("Configured application failed to start, falling back to Explorer.");
            }
        }

        // With no usable command Explorer always opens. After a failed start,
        // openInExplorerFallback = false makes the method return false.
        if (openInExplorerFallback || !hasLaunchApp)
        {
            return _processHelper.OpenInExplorer(localFolderPath);
        }

        return false;
    }

    private static string BuildArguments(string? argumentTemplate, string folderPath)
    {
        string quotedPath = $"\"{folderPath}\"";
        
        if (string.IsNullOrWhiteSpace(argumentTemplate))
        {
            return quotedPath;
        }

        // Every {path}, matched in any letter case, is replaced by the unquoted folder path, so a
        // template such as "-n \"{path}\"" must supply its own quotes.
        if (argumentTemplate.IndexOf("{path}", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // A MatchEvaluator is used so that characters such as $ in the folder path are
            // inserted literally rather than read as replacement syntax.
            return System.Text.RegularExpressions.Regex.Replace(argumentTemplate, @"\{path\}", _ => folderPath, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // Without a placeholder, the quoted path is appended, so "-n" with folder C:\ws becomes -n
        // "C:\ws".
        return $"{argumentTemplate} {quotedPath}".Trim();
    }

    public bool IsProcessRunning(string processName)
    {
        try
        {
            // A lookup failure is logged and reported as not running.
            return _processHelper.IsProcessRunning(processName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error checking if process is running: {ProcessName}", processName);
            return false;
        }
    }
}
