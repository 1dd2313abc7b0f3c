/*
 * Startup for a WinForms desktop app. Main installs the startup error handling and hands off to
 * Starte. Starte moves data from the former WorkspaceManager name, then applies language, shared
 * dialog texts, font size and colour scheme, and checks the licence before any window exists.
 * ConfigureServices reads settings through a temporary provider, setting a damaged settings.json
 * aside. It then loads the VaultStore and picks the current vault's paths, and only after that
 * registers the services that need the network vault path. Starte builds the final container, runs
 * MainForm and disposes the container when the message loop ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DalraVio.Helpers;
using DalraVio.Forms;
using DalraVio.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DalraVio;

static class Program
{
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Startfehler.Einrichten();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Any exception that escapes Starte lands here with kind Start, including the settings
        // failure thrown from ConfigureServices and any exception from the steps before the
        // container is built.
        try { Starte(args); }
        catch (Exception ex) { Startfehler.Melde(ex, Startfehler.Art.Start); }
    }

    /// <summary>
    /// NoInlining keeps Starte a separate JIT unit. A failure to load an assembly it references,
    /// such as the DI library, then surfaces as an exception at the call inside Main's try instead
    /// of while Main itself is being compiled.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Starte(string[] args)
    {
        // Namensumzug: Daten liegen jetzt unter %AppData%\DalraVio -
        // Altbestand aus %AppData%\WorkspaceManager rüberziehen.
        string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // This runs before any settings, licence or vault file is touched, so every later step
        // already sees data under the DalraVio folder.
        PribeNex.Namensumzug.Ordner(Path.Combine(appdata, "WorkspaceManager"),
            Path.Combine(appdata, "DalraVio"));
        // Autostart-Eintrag vom alten auf den neuen Namen umziehen.
        AutostartManager.ZieheVomAltenNamenUm();
        // Sprache vor dem ersten Fenster setzen.
        Loc.SetCulture(LadeSprachEinstellung());
        // Texte der gemeinsamen Meldungen (PribeNex) lokalisieren
        PribeNex.Meldung.Texte = new PribeNex.Meldungstexte
        {
            Ok = Loc.T("Common_OK"),
            Ja = Loc.T("Common_Yes"),
            Nein = Loc.T("Common_No"),
            Abbrechen = Loc.T("Common_Cancel"),
            Schliessen = Loc.T("Common_Close")
        };
        // Schriftgröße aus den Einstellungen für alle Fenster, dazu der Tastenfilter der Lesehilfe
        PribeNex.Lesehilfe.Setze(LadeSchriftgroesse());
        // The filter is registered application-wide before any form exists, so it sees key
        // messages for every window.
        Application.AddMessageFilter(new PribeNex.LesehilfeTasten());
        // Farbschema aus den Einstellungen aktivieren
        PribeNex.Farbschema.Aktivieren(LadeDunkel());
        
        // Lizenzprüfung, bevor ein Fenster entsteht
        if (!PruefeLizenz())
        {
            // Returning skips the container and the message loop; Main then ends and the process
            // exits without showing a window.
            return;
        }
        
        // The match is case-insensitive on whole arguments, so "--MINIMIZED" counts but
        // "--minimized=1" does not.
        bool startInTray = args.Any(a => string.Equals(a, AutostartManager.TrayArgument, StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));

        // Dependency Injection Container erstellen
        var services = new ServiceCollection();
        // ConfigureServices may show warning dialogs and may throw; that happens before the try
        // below, so such a failure goes to Main's handler.
        ConfigureServices(services);

        // Service Provider aufbauen
        var serviceProvider = services.BuildServiceProvider();

        try
        {
            // Hauptformular aus DI-Container holen
            var mainForm = serviceProvider.GetRequiredService<MainForm>();
            // StartInTray is set before Application.Run shows the form.
            mainForm.StartInTray = startInTray;
            Application.Run(mainForm);
        }
        catch (Exception ex)
        {
            // Protokolliere returns text that, when not null, is added to the message as a second
            // paragraph; with null the message carries only the error text.
            String protokoll = Startfehler.Protokolliere(ex, Startfehler.Art.Start);
            PribeNex.Meldung.Zeige(Loc.T("Program_Msg_CriticalStartError", ex.Message)
                + (protokoll == null ? "" : "\n\n" + Loc.T("Startfehler_Protokoll", protokoll)),
                Loc.T("Common_Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Disposing the provider also disposes the singletons it created, including the forms,
            // once the message loop has ended or failed.
            serviceProvider?.Dispose();
        }
    }

    /// <summary>
    /// Prüft die Lizenz mit dem gemeinsamen Baustein aus PribeNex. Ja = die App läuft.
    /// </summary>
    private static bool PruefeLizenz()
    {
        // The two localized texts are joined by a blank line and built once, because three fields
        // below reuse the same string.
        string untragbar = Loc.T("Program_Msg_LicenseInvalid") + "\n\n" + Loc.T("Program_Msg_ContactVendor");
        PribeNex.Lizenztexte texte = new PribeNex.Lizenztexte
        {
            TitelRegistrierung = Loc.T("Program_Title_LicenseRegistration"),
            TitelHinweis = Loc.T("Program_Title_ConnectionError"),
            TitelTestversion = Loc.T("Program_Title_TestVersion"),
            TitelFehler = Loc.T("Program_Title_LicenseError"),
            EmailFrage = Loc.T("Program_Label_EnterEmail"),
            TitelKopf = Loc.T("Program_Title_RegisterHeader"),
            UnterzeileKopf = Loc.T("Program_Label_RegisterSubline"),
            HinweisEingabe = Loc.T("Program_Tip_Email"),
            HinweisRegistrieren = Loc.T("Program_Tip_Register"),
            HinweisAbbrechen = Loc.T("Program_Tip_Cancel"),
            HinweisDatenschutz = Loc.T("Program_Tip_Privacy"),
            Datenschutzhinweis = Loc.T("Program_Label_PrivacyNotice"),
            Registrieren = Loc.T("Program_Btn_Register"),
            Abbrechen = Loc.T("Common_Cancel"),
            EmailUngueltig = Loc.T("Program_Label_EnterEmail"),
            KonfigurationFehlt = Loc.T("Program_Msg_LicenseCheckError", "lizenzconfig.bin"),
            RegistrierungZeitueberschreitung = Loc.T("Program_Msg_RegistrationTimeout"),
            RegistrierungFehlgeschlagen = Loc.T("Program_Msg_RegistrationFailed"),
            PruefungZeitueberschreitung = Loc.T("Program_Msg_LicenseCheckTimeout"),
            PruefungZeitueberschreitungStartet = Loc.T("Program_Msg_LicenseCheckTimeout"),
            TestversionAktiv = Loc.T("Program_Msg_TestVersionActive"),
            GueltigBis = Loc.T("Program_Msg_ValidUntil"),
            // Die drei Ablehnungsfälle zeigen dieselbe Meldung
            Abgelaufen = untragbar,
            ProduktUnbekannt = untragbar,
            NichtGefunden = untragbar,
            PruefungFehler = Loc.T("Program_Msg_LicenseCheckError")
        };
        bool gestartet;
        // Only the returned bool decides whether Starte continues. AlteNamen passes the former
        // product name, matching the folder migration in Starte.
        return PribeNex.Lizenzstart.Pruefe(new PribeNex.Lizenzstartoptionen { Texte = texte, AlteNamen = new[] { "WorkspaceManager" } }, out gestartet);
    }

    /// <summary>
    /// Liest die Schriftgröße aus den Einstellungen. Fehlt sie, gilt die Grundgröße.
    /// </summary>
    private static int LadeSchriftgroesse()
    {
        try
        {
            // The file is read directly here because the SettingsService does not exist yet at
            // this point in startup.
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "settings.json");
            if (File.Exists(configPath))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(configPath));
                // Only a JSON integer counts. A string such as "120" or a value like 110.5 fails
                // TryGetInt32 and falls through to the default.
                if (doc.RootElement.TryGetProperty("Schriftgroesse", out var groesse) && groesse.TryGetInt32(out int wert))
                {
                    return wert;
                }
            }
        }
        catch { }
        // A missing file, unreadable JSON, or a missing or non-integer property all end here with
        // 100.
        return 100;
    }

    /// <summary>
    /// Liest aus den Einstellungen, ob das dunkle Farbschema aktiv ist.
    /// </summary>
    private static bool LadeDunkel()
    {
        try
        {
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "settings.json");
            if (File.Exists(configPath))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(configPath));
                // Only the literal JSON true enables the dark scheme; "true" as a string, 1, or a
                // missing property give false.
                return doc.RootElement.TryGetProperty("Dunkel", out var dunkel) && dunkel.ValueKind == System.Text.Json.JsonValueKind.True;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Liest die Sprachwahl aus den Einstellungen, unabhängig von der Sprache des
    /// Windows-Benutzers; fehlt sie, gilt Deutsch.
    /// </summary>
    private static string LadeSprachEinstellung()
    {
        try
        {
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "settings.json");
            if (File.Exists(configPath))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(configPath));
                if (doc.RootElement.TryGetProperty("Language", out var sprache)
                    && sprache.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    string wert = sprache.GetString();
                    // A blank or whitespace-only string is treated like a missing entry. A
                    // non-string value skips this branch and reaches the "de" below.
                    return string.IsNullOrWhiteSpace(wert) ? "de" : wert;
                }
            }
        }
        catch { }
        return "de";
    }

    /// <summary>
    /// Konfiguriert den Dependency Injection Container
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        // Basis-Verzeichnis ermitteln
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // This is the same file that the Lade* methods read; SettingsService receives this exact
        // path.
        string configPath = Path.Combine(baseDirectory, "Config", "settings.json");
        string logsDirectory = Path.Combine(baseDirectory, "Logs");

        // Config-Verzeichnis erstellen, falls nicht vorhanden
        string? configDir = Path.GetDirectoryName(configPath);
        // The Config folder is created up front so that EnsureDefaultSettings below has a
        // directory to write into.
        if (!string.IsNullOrEmpty(configDir) && !Directory.Exists(configDir))
        {
            Directory.CreateDirectory(configDir);
        }

        // Logging konfigurieren (Console)
        services.AddLogging(builder =>
        {
            builder.AddConsole();
            builder.SetMinimumLevel(LogLevel.Information);
        });

        // Helpers registrieren (Singleton für State-Management)
        services.AddSingleton<FileHelper>();
        services.AddSingleton<ProcessHelper>();

        // Services registrieren (Singleton für zentrale Services)
        services.AddSingleton<SettingsService>(sp =>
        {
            var fileHelper = sp.GetRequiredService<FileHelper>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SettingsService>>();
            return new SettingsService(fileHelper, logger, configPath);
        });

        services.AddSingleton<LoggingService>(sp =>
        {
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LoggingService>>();
            return new LoggingService(logger, logsDirectory);
        });

        // Settings einmalig laden für Services, die Pfade benötigen
        var tempProvider = services.BuildServiceProvider();
        // This temporary provider is built from the registrations made so far. Its singletons are
        // separate instances from those of the final provider that Starte builds.
        var settingsService = tempProvider.GetRequiredService<SettingsService>();
        
        // Erstelle Default-Settings falls nicht vorhanden
        settingsService.EnsureDefaultSettings();
        
        // A null result is treated as a failed load. The block below handles the case where the
        // file exists but could not be read as settings.
        var settings = settingsService.LoadSettings();

        // Defekte settings.json → auf die Seite ziehen statt still mit Defaults weiterzumachen.
        Exception? ursache = null;
        if (settings == null && File.Exists(configPath))
        {
            // The suffix is the local time in yyyyMMdd-HHmmss format, so a broken file kept next
            // to settings.json is not overwritten by a later one from a different second.
            string beiseite = configPath + ".defekt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            try 
            { 
                // The move must come first; otherwise EnsureDefaultSettings would find the
                // existing broken file and LoadSettings would fail again.
                File.Move(configPath, beiseite); 
                settingsService.EnsureDefaultSettings();
                settings = settingsService.LoadSettings();
                
                // The user is told where the broken file went only after the move and reload have
                // both run; if either throws, the exception is kept in ursache.
                PribeNex.Meldung.Zeige(Loc.T("Program_Msg_SettingsDamaged", beiseite), Loc.T("Common_Error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex) { ursache = ex; }
        }
        
        if (settings == null)
        {
            // Thrown inside Starte, so Main's handler reports and logs it with the cause from
            // above; no form exists yet.
            throw new InvalidOperationException("Failed to load settings from " + configPath + ". Please configure the settings file.", ursache);
        }

        // VaultStore initialisieren und laden
        var vaultsPath = Environment.GetEnvironmentVariable("WSM_VAULTSTORE");
        // The WSM_VAULTSTORE environment variable, when non-blank, selects the store location;
        // otherwise the default-path constructor is used.
        VaultStore vaultStore = string.IsNullOrWhiteSpace(vaultsPath)
            ? new VaultStore(tempProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<VaultStore>>())
            : new VaultStore(tempProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<VaultStore>>(), vaultsPath);

        // Der Speicher liegt jetzt für alle Konten gemeinsam; den bisherigen des Kontos übernehmen.
        if (string.IsNullOrWhiteSpace(vaultsPath))
            PribeNex.Namensumzug.Datei(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DalraVio", "vaults.dat"), vaultStore.StorePath);
        // Load runs after the per-account file has been moved to StorePath, so migrated vaults are
        // read in this first load.
        vaultStore.Load();
        // A non-null BeiseitegelegteDatei means Load moved a file aside; its name is shown so the
        // user can find it.
        if (vaultStore.BeiseitegelegteDatei != null)
        {
            PribeNex.Meldung.Zeige(Loc.T("Program_Msg_VaultStoreDamaged", vaultStore.BeiseitegelegteDatei),
                Loc.T("Common_Error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // The already-loaded instance is registered, so the final provider hands out this same
        // object instead of constructing a new one.
        services.AddSingleton<VaultStore>(vaultStore);

        // Import bestehende Projekte aus Settings falls vorhanden
        if (settings.Projects.Count > 0)
        {
            // Projects kept in the settings are passed to the store together with the current
            // project id, and only when at least one exists.
            vaultStore.ImportIfMissing(settings.Projects, settings.CurrentProjectId);
        }

        // The vault whose Id equals CurrentVaultId is chosen; if none matches, the first vault is
        // used, and an empty store gives null. Example: vaults A and B with CurrentVaultId = B
        // gives B, and an unknown id gives A.
        var currentVault = vaultStore.GetVaults().Count > 0 
            ? vaultStore.GetVaults().FirstOrDefault(v => v.Id == vaultStore.CurrentVaultId) ?? vaultStore.GetVaults()[0]
            : null;

        // The settings values are used when there is no vault, and also when the chosen vault's
        // own path is null.
        string networkVaultPath = currentVault?.NetworkVault ?? settings.NetworkVault;
        string localVaultPath = currentVault?.LocalVault ?? settings.LocalVault;

        // Ensure directories exist
        var fileHelper = tempProvider.GetRequiredService<FileHelper>();
        // A failure to create the log folder or the local vault folder only prints a warning and
        // startup continues.
        try
        {
            fileHelper.EnsureDirectoryExists(logsDirectory);
            if (!string.IsNullOrWhiteSpace(localVaultPath))
            {
                fileHelper.EnsureDirectoryExists(localVaultPath);
            }
        }
        catch (Exception ex)
        {
            // Log warning but don't fail - directories might be on network paths that aren't available
            Console.WriteLine($"Warning: Could not ensure directories: {ex.Message}");
        }

        // Temporären Service Provider freigeben
        tempProvider.Dispose();

        // Neu registrieren mit korrekten Pfaden
        services.AddSingleton<LockService>(sp =>
        {
            var fh = sp.GetRequiredService<FileHelper>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LockService>>();
            // The factories below capture networkVaultPath as computed above; a later change
            // reaches HistoryService only through its UpdateNetworkPath.
            return new LockService(fh, logger, networkVaultPath);
        });

        services.AddSingleton<VersionService>(sp =>
        {
            var fh = sp.GetRequiredService<FileHelper>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<VersionService>>();
            return new VersionService(fh, logger, networkVaultPath);
        });

        services.AddSingleton<HistoryService>(sp =>
        {
            var fh = sp.GetRequiredService<FileHelper>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<HistoryService>>();
            return new HistoryService(fh, logger, networkVaultPath);
        });

        // These are registered by type, so the container fills their constructor parameters from
        // the registrations above.
        services.AddSingleton<SyncService>();
        services.AddSingleton<LauncherService>();
        services.AddSingleton<ProjectService>();

        // Forms registrieren (Singleton)
        services.AddSingleton<MainForm>();
        services.AddSingleton<SettingsForm>();
    }
}
