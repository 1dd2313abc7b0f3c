using Microsoft.Win32;

namespace DalraVio.Helpers;

/// <summary>
/// Startet DalraVio automatisch mit Windows – nur für den angemeldeten Benutzer,
/// ohne Administratorrechte (HKCU-Autostart). Der Autostart übergibt den Tray-Parameter.
/// </summary>
public static class AutostartManager
{
    /// <summary>Registrierungswert unter dem Namen der Anwendung.</summary>
    private const string RunValueName = "DalraVio";

    /// <summary>
    /// Autostart-Eintrag der alten Anwendung „WorkspaceManager“ unter anderem Namen; er wird
    /// auf den neuen Namen umgezogen.
    /// </summary>
    private const string AlterRunValueName = "WorkspaceManager";

    /// <summary>
    /// This is the per-user Run key under HKCU, writable without admin rights.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Startparameter des Autostarts.</summary>
    public const string TrayArgument = "--tray";

    public static string GetExecutablePath()
    {
        try
        {
            var path = System.Windows.Forms.Application.ExecutablePath;
            // Returns an empty string, never null, when the path is unknown; SetEnabled checks for
            // that.
            return string.IsNullOrWhiteSpace(path) ? string.Empty : path;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Zieht einen Autostart der alten Anwendung auf sich selbst um (Wert mit altem Namen entfernen,
    /// Tray-Autostart im neuen Namen eintragen). Keine Wirkung, wenn kein alter Eintrag steht.
    /// </summary>
    public static void ZieheVomAltenNamenUm()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key?.GetValue(AlterRunValueName) == null)
            {
                return; // kein alter Eintrag
            }

            // The old entry is removed before the new one is written; if SetEnabled then fails, no
            // autostart is left.
            key.DeleteValue(AlterRunValueName, throwOnMissingValue: false);
        }
        catch
        {
            // Any registry error skips the migration completely, including the new entry.
            return; // Registrierung nicht lesbar/schreibbar – der alte Eintrag bleibt bis auf Weiteres
        }

        // Der alte Autostart war aktiv – er wird unter dem neuen Namen eingetragen.
        SetEnabled(true, out _);
    }

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            // Only a non-blank string value counts as enabled, whatever command it holds.
            return key?.GetValue(RunValueName) is string value && !string.IsNullOrWhiteSpace(value);
        }
        catch
        {
            return false;
        }
    }

    /// <param name="enabled">Autostart einschalten oder ausschalten.</param>
    /// <param name="error">Fehlermeldung bei Misserfolg, sonst null.</param>
    public static bool SetEnabled(bool enabled, out string? error)
    {
        error = null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                            ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (key is null)
            {
                error = "Autostart-Registrierungsschlüssel konnte nicht geöffnet werden.";
                return false;
            }

            if (enabled)
            {
                var exe = GetExecutablePath();
                if (string.IsNullOrWhiteSpace(exe))
                {
                    error = "Pfad zur ausführbaren Datei konnte nicht ermittelt werden.";
                    return false;
                }

                // The executable path is quoted so that paths with spaces survive; the current
                // process path overwrites any older value.
                key.SetValue(RunValueName, "\"" + exe + "\" " + TrayArgument, RegistryValueKind.String);
            }
            else if (key.GetValue(RunValueName) is not null)
            {
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
