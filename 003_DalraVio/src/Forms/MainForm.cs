/*
 * Runs the tray-resident main window of a shared-vault workflow: users pick a vault, check it out
 * to a local folder under a lock, and check their work back in. The constructor builds the
 * controls, points the lock, version and history services at the current vault's network folder,
 * and starts a timer. Each tick refreshes this user's own lock heartbeat and redraws the status.
 * Check-out takes the lock, backs up changed local files, copies the network vault down and
 * launches the workspace. Check-in uploads, raises the version, records history and frees the
 * lock. Whenever the current vault changes, FolgeAktuellemTresor must run so that all three
 * services follow it.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DalraVio.Helpers;
using DalraVio.Models;
using DalraVio.Services;
using PribeNex;

namespace DalraVio.Forms;

/// <summary>
/// Hauptfenster: Tresore wählen, anlegen, bearbeiten und löschen, den aktuellen Tresor
/// auschecken (öffnen) und einchecken, verwaiste Sperren aufheben. Lebt im Infobereich.
/// </summary>
public class MainForm : Form
{
    /// <summary>Verwaltungsdateien, die beim Einchecken nicht ins Netzwerk gehen.</summary>
    internal const string Verwaltungsdateien = "Lock.json Version.txt History.log .sync_version";

    /// <summary>
    /// Services are injected once and kept for the form's lifetime. Lock, version and history are
    /// only re-pointed, through UpdateNetworkPath, when the current vault changes.
    /// </summary>
    private readonly SettingsService _settingsService;
    private readonly ProjectService _projects;
    private readonly LockService _lock;
    private readonly VersionService _version;
    private readonly HistoryService _history;
    private readonly SyncService _sync;
    private readonly LauncherService _launcher;
    private readonly LoggingService _logging;
    private readonly FileHelper _fileHelper;
    private readonly SettingsForm _settingsForm;
    /// <summary>
    /// Bound to this form. Its IsAnimating flag is checked before every slide in or out, so a
    /// second request during a running animation is dropped.
    /// </summary>
    private readonly WindowSlideAnimator _animator;

    /// <summary>
    /// Items are ProjectInfo objects; DisplayMember makes the list show their Name property.
    /// </summary>
    internal readonly ComboBox TresorListe = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, DisplayMember = "Name" };
    /// <summary>
    /// A maximum height of 0 means no height limit, so long status text wraps at 520 pixels and the
    /// label grows downward.
    /// </summary>
    internal readonly Label Status = new() { AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(3, 8, 3, 8) };
    internal readonly ListBox Verlauf = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    internal readonly ListBox Protokoll = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
    internal readonly NotifyIcon Tray = new();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so Taktschlag can update controls
    /// directly.
    /// </summary>
    internal readonly System.Windows.Forms.Timer Takt = new();
    private readonly ToolTip _tipps = new();
    /// <summary>
    /// True only while FuelleTresore rebuilds the list, so the SelectedIndexChanged events it
    /// causes do not switch projects.
    /// </summary>
    private bool _fuellen;
    /// <summary>
    /// Set only by Beenden. It lets OnFormClosing pass a user close through instead of turning it
    /// into a hide.
    /// </summary>
    private bool _beenden;

    /// <summary>Startet das Fenster verborgen, nur mit dem Symbol im Infobereich (--tray).</summary>
    public bool StartInTray { get; set; }

    /// <summary>
    /// All dependencies arrive through the constructor; the window animator is the only helper
    /// built here.
    /// </summary>
    public MainForm(SettingsService settingsService, ProjectService projectService, LockService lockService,
        VersionService versionService, HistoryService historyService, SyncService syncService,
        LauncherService launcherService, LoggingService loggingService, FileHelper fileHelper, SettingsForm settingsForm)
    {
        _settingsService = settingsService;
        _projects = projectService;
        _lock = lockService;
        _version = versionService;
        _history = historyService;
        _sync = syncService;
        _launcher = launcherService;
        _logging = loggingService;
        _fileHelper = fileHelper;
        _settingsForm = settingsForm;
        _animator = new WindowSlideAnimator(this);

        Programmsymbol.Setzen(this);
        LesehilfeFenster.Anmelden(this);
        Text = Loc.T("Main_Title");
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(560, 540);
        MinimizeBox = false;
        MaximizeBox = false;

        var neu = Knopf("Main_Btn_New", "add", Knopfart.Neben, (s, e) => TresorBearbeiten(null));
        // Edit does nothing when there is no current vault; New passes null so the dialog creates
        // a vault.
        var bearbeiten = Knopf("Main_Btn_Edit", "edit", Knopfart.Neben, (s, e) => { if (_projects.GetCurrentProject() is { } p) TresorBearbeiten(p); });
        var loeschen = Knopf("Main_Btn_Delete", "delete", Knopfart.Gefahr, (s, e) => TresorLoeschen());
        var oeffnen = Knopf("Main_Btn_Open", "folder_open", Knopfart.Haupt, (s, e) => Auschecken());
        var einchecken = Knopf("Main_Btn_CheckIn", "arrow_upload", Knopfart.Haupt, (s, e) => Einchecken());
        var entsperren = Knopf("Main_Btn_Unlock", "lock_open", Knopfart.Neben, (s, e) => Entsperren());
        var einstellungen = Knopf("Main_Btn_Settings", "settings", Knopfart.Neben, (s, e) => EinstellungenOeffnen());
        // Every selection change goes through TresorWechseln, which ignores changes made by
        // FuelleTresore.
        TresorListe.SelectedIndexChanged += (s, e) => TresorWechseln();

        // The single column puts each added control in its own row, in order. The history list
        // gets 40 percent and the log 60 percent of the height left after the auto-sized rows.
        var raster = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(8) };
        raster.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raster.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raster.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raster.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raster.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        raster.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raster.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        raster.Controls.Add(Zeile(new Label { Text = Loc.T("Main_Label_Vault"), AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, TresorListe, neu, bearbeiten, loeschen));
        raster.Controls.Add(Status);
        raster.Controls.Add(Zeile(oeffnen, einchecken, entsperren, einstellungen));
        raster.Controls.Add(new Label { Text = Loc.T("Main_Label_History"), AutoSize = true });
        raster.Controls.Add(Verlauf);
        raster.Controls.Add(new Label { Text = Loc.T("Main_Label_Log"), AutoSize = true });
        raster.Controls.Add(Protokoll);
        Controls.Add(raster);

        _tipps.SetToolTip(TresorListe, Loc.T("Main_Tip_Vault"));
        _tipps.SetToolTip(Status, Loc.T("Main_Tip_Status"));
        Tooltipstil.FuerFenster(this, _tipps);

        // Symbol im Infobereich: öffnet das Fenster und beendet das Programm.
        Tray.Icon = Programmsymbol.Symbol ?? SystemIcons.Application;
        Tray.Text = Loc.T("Main_Title");
        // The tray menu is the only way to really exit; closing the window only hides it.
        Tray.ContextMenuStrip = new ContextMenuStrip();
        Tray.ContextMenuStrip.Items.Add(Loc.T("Main_Tray_Show"), null, (s, e) => Zeigen());
        Tray.ContextMenuStrip.Items.Add(Loc.T("Main_Tray_Exit"), null, (s, e) => Beenden());
        Farbschema.Anwenden(Tray.ContextMenuStrip);
        // This is a static event, so Dispose removes the handler again; otherwise the event would
        // keep referencing this form.
        Farbschema.Geaendert += MenueFaerben;
        Tray.DoubleClick += (s, e) => Zeigen();
        Tray.Visible = true;

        // Old logs are cleared before ZeigeProtokoll reads the recent entries.
        // FolgeAktuellemTresor also performs the first status refresh.
        _logging.ClearOldLogs();
        FuelleTresore();
        FolgeAktuellemTresor();
        ZeigeProtokoll();

        // Seconds become milliseconds, with at least one second: a setting of 0 or -5 gives 1000
        // ms, and 30 gives 30000 ms.
        Takt.Interval = Math.Max(1, Einstellungen.RefreshIntervalSeconds) * 1000;
        Takt.Tick += (s, e) => Taktschlag();
        Takt.Start();
    }

    /// <summary>
    /// Reloads the settings on every read, falling back to defaults when LoadSettings returns null,
    /// so edits take effect without a restart.
    /// </summary>
    private Settings Einstellungen => _settingsService.LoadSettings() ?? new Settings();

    /// <summary>
    /// Builds a styled button. The tooltip key comes from the label key, so "Main_Btn_New" becomes
    /// "Main_Tip_New". The width is measured after styling, so the symbol is included.
    /// </summary>
    private Button Knopf(string schluessel, string symbol, Knopfart art, EventHandler klick)
    {
        var knopf = new Button { Text = Loc.T(schluessel) };
        Knopfstil.Anwenden(knopf, symbol, art, null);
        knopf.Width = Knopfstil.NoetigeBreite(knopf);
        knopf.Click += klick;
        _tipps.SetToolTip(knopf, Loc.T(schluessel.Replace("_Btn_", "_Tip_")));
        return knopf;
    }

    /// <summary>
    /// Lays the controls out in one row that never wraps and sizes itself to its content.
    /// </summary>
    private static FlowLayoutPanel Zeile(params Control[] elemente)
    {
        var zeile = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        zeile.Controls.AddRange(elemente);
        return zeile;
    }

    // --- Infobereich und Fenster -------------------------------------------------------------

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Docked position is set before the window first appears, so there is no visible jump.
        Location = WindowSlideAnimator.GetDockedLocation(this);
        // Start im Infobereich: das Fenster lädt (erst danach laufen unter Mono die Takte),
        // wird aber unsichtbar gleich wieder verborgen; nur das Symbol bleibt.
        if (StartInTray)
        {
            // Zero opacity keeps the loaded window invisible. BeginInvoke delays Hide until
            // loading has finished, and opacity is then restored so a later SlideIn shows the
            // window normally.
            Opacity = 0;
            BeginInvoke(new Action(() => { Hide(); Opacity = 1; }));
        }
    }

    /// <summary>Öffnet das Fenster aus dem Infobereich.</summary>
    internal void Zeigen()
    {
        // A show request while the animator is still moving is ignored.
        if (!_animator.IsAnimating) _animator.SlideIn();
    }

    /// <summary>Beendet das Programm (Infobereich).</summary>
    internal void Beenden()
    {
        // The flag must be set before Close, otherwise OnFormClosing would cancel the close and
        // only slide the window away.
        _beenden = true;
        Tray.Visible = false;
        Close();
    }

    /// <summary>
    /// Only UserClosing is intercepted; closes for any other reason go through unchanged.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Schließen verbirgt das Fenster nur; beendet wird über das Symbol im Infobereich.
        if (e.CloseReason == CloseReason.UserClosing && !_beenden)
        {
            e.Cancel = true;
            if (!_animator.IsAnimating) _animator.SlideOut();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the timer, tray icon, animator and tooltips, and detaches the static colour
        // event.
        if (disposing)
        {
            Farbschema.Geaendert -= MenueFaerben;
            Takt.Dispose();
            Tray.Dispose();
            _animator.Dispose();
            _tipps.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Färbt das Menü im Infobereich nach einem Wechsel hell/dunkel neu.</summary>
    private void MenueFaerben(object? sender, EventArgs e) => Farbschema.Anwenden(Tray.ContextMenuStrip);

    // --- Tresore --------------------------------------------------------------------------------

    private void FuelleTresore()
    {
        // Sets the guard before clearing, because Clear and the new selection both raise
        // SelectedIndexChanged. When there is no current project, the SelectedItem assignment is
        // null.
        _fuellen = true;
        TresorListe.Items.Clear();
        var aktuell = _projects.GetCurrentProject();
        foreach (var p in _projects.GetAllProjects())
            TresorListe.Items.Add(p);
        TresorListe.SelectedItem = aktuell;
        _fuellen = false;
    }

    private void TresorWechseln()
    {
        // Ignores events raised during a refill and empty selections.
        if (_fuellen || TresorListe.SelectedItem is not ProjectInfo p) return;
        // Logs and re-points the services only when SwitchProject reports success.
        if (_projects.SwitchProject(p.Id))
        {
            Protokolliere(Loc.T("Main_Log_VaultSwitched", p.Name));
            FolgeAktuellemTresor();
        }
    }

    /// <summary>Sperre, Version und Verlauf folgen dem aktuellen Tresor.</summary>
    private void FolgeAktuellemTresor()
    {
        // With no current vault, the network path from the global settings is used.
        string netz = _projects.GetCurrentProject()?.NetworkVault ?? Einstellungen.NetworkVault;
        _lock.UpdateNetworkPath(netz);
        _version.UpdateNetworkPath(netz);
        _history.UpdateNetworkPath(netz);
        AktualisiereStatus();
    }

    /// <summary>Legt einen Tresor an (alt null) oder bearbeitet ihn im kleinen Dialog.</summary>
    internal void TresorBearbeiten(ProjectInfo? alt)
    {
        var s = Einstellungen;
        // Only the very first vault is prefilled with the global network and local paths; later
        // new vaults start blank.
        bool erster = _projects.GetAllProjects().Count == 0;
        // An edit works on a copy made by a JSON round trip, so cancelling or failing to save
        // leaves the listed object unchanged.
        var p = alt == null
            ? new ProjectInfo { NetworkVault = erster ? s.NetworkVault : "", LocalVault = erster ? s.LocalVault : "" }
            : System.Text.Json.JsonSerializer.Deserialize<ProjectInfo>(System.Text.Json.JsonSerializer.Serialize(alt))!;
        using var dialog = new TresorDialog(p, alt == null);
        // The loop shows the dialog again after a validation or save failure so the input can be
        // corrected. Cancel ends the loop without saving.
        while (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // Mono setzt das Ergebnis beim nächsten ShowDialog nicht zurück.
            dialog.DialogResult = DialogResult.None;
            // Runs before ValidateProject, which then checks p.
            dialog.Uebernehmen();
            if (!_projects.ValidateProject(p))
            {
                Melde(Loc.T("Main_Msg_VaultFieldsEmpty"), MessageBoxIcon.Warning);
                continue;
            }
            // New vaults go through AddProject and edited ones through UpdateProject. On success
            // the list is rebuilt and the services follow the current vault.
            if (alt == null ? _projects.AddProject(p) : _projects.UpdateProject(p))
            {
                Protokolliere(Loc.T(alt == null ? "Main_Log_VaultAdded" : "Main_Log_VaultChanged", p.Name));
                FuelleTresore();
                FolgeAktuellemTresor();
                return;
            }
            // For a new vault a refused add is reported as a taken name; for an edit, as not
            // saved.
            Melde(Loc.T(alt == null ? "Main_Msg_VaultNameTaken" : "Main_Msg_VaultNotSaved", p.Name), MessageBoxIcon.Warning);
        }
    }

    internal void TresorLoeschen()
    {
        var p = _projects.GetCurrentProject();
        // No current vault, or a declined confirmation, ends here silently.
        if (p == null || !Meldung.Frage(Loc.T("Main_Ask_DeleteVault", p.Name), Loc.T("Main_Title"), this)) return;
        if (_projects.DeleteProject(p.Id))
        {
            Protokolliere(Loc.T("Main_Log_VaultDeleted", p.Name));
            FuelleTresore();
            FolgeAktuellemTresor();
        }
    }

    // --- Status ----------------------------------------------------------------------------------

    private static bool IstMeine(LockInfo? sperre) => sperre != null
        && string.Equals(sperre.User, Environment.UserName, StringComparison.OrdinalIgnoreCase)
        && string.Equals(sperre.Computer, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parses the stored time independently of culture and, where the text carries a UTC or offset
    /// marker, converts it to local time in the short "g" format. Text that does not parse is shown
    /// unchanged.
    /// </summary>
    private static string Zeit(string iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
            ? t.ToLocalTime().ToString("g") : iso;

    /// <summary>Der Takt hält die eigene Sperre am Leben und frischt die Anzeige auf.</summary>
    internal void Taktschlag()
    {
        // Only a lock held by this user on this machine gets a heartbeat; other users' locks are
        // never touched here.
        if (IstMeine(_lock.GetLock())) _lock.UpdateHeartbeat();
        AktualisiereStatus();
    }

    internal void AktualisiereStatus()
    {
        // Cleared first, so both early returns leave the history list empty.
        Verlauf.Items.Clear();
        var p = _projects.GetCurrentProject();
        if (p == null)
        {
            Status.Text = Loc.T("Main_Status_NoVault");
            return;
        }
        string lokal = Loc.T("Main_Status_LocalFiles", SyncService.ZaehleArbeitsdateien(p.LocalVault), p.LocalVault);
        // Ohne Netzwerkordner nichts lesen: GetCurrentVersion legte sonst Version.txt an.
        if (!Directory.Exists(p.NetworkVault))
        {
            // The local file count is still shown even though the network folder is missing.
            Status.Text = Loc.T("Main_Status_NetworkMissing", p.NetworkVault) + "\n" + lokal;
            return;
        }
        var sperre = _lock.GetLock();
        // A stale marker is appended when the lock has exceeded the timeout from the settings.
        string sperrtext = sperre == null ? Loc.T("Main_Status_Free")
            : Loc.T("Main_Status_Locked", sperre.User, sperre.Computer, Zeit(sperre.StartTime), Zeit(sperre.LastHeartbeat))
              + (_lock.IsLockStale(Einstellungen.LockTimeoutMinutes) ? " " + Loc.T("Main_Status_Stale") : "");
        // Status shows three lines: lock state, network version and local file count.
        Status.Text = sperrtext + "\n" + Loc.T("Main_Status_Version", _version.GetCurrentVersion()) + "\n" + lokal;
        foreach (var zeile in _history.GetRecentHistory())
            Verlauf.Items.Add(zeile);
    }

    // --- Auschecken, Einchecken, Entsperren ------------------------------------------------------

    /// <summary>Öffnen: Sperre setzen, lokale Änderungen sichern, holen, Arbeitsbereich öffnen.</summary>
    internal void Auschecken()
    {
        var p = _projects.GetCurrentProject();
        if (p == null)
        {
            Melde(Loc.T("Main_Msg_NoVault"), MessageBoxIcon.Information);
            return;
        }
        var s = Einstellungen;
        string benutzer = Environment.UserName, rechner = Environment.MachineName;
        var sperre = _lock.GetLock();
        // Eine eigene Sperre (etwa nach einem Neustart) bleibt bestehen.
        bool neu = !IstMeine(sperre);
        // A missing lock or another user's lock means a new lock must be taken in this call. That
        // fact also decides later whether a failure releases it.
        if (neu)
        {
            // Another user's lock blocks check-out unless it is stale. A stale lock or no lock
            // goes on to AcquireLock.
            if (sperre != null && !_lock.IsLockStale(s.LockTimeoutMinutes))
            {
                Melde(Loc.T("Main_Msg_LockedBy", sperre.User, sperre.Computer, Zeit(sperre.StartTime)), MessageBoxIcon.Warning);
                return;
            }
            // Passes the current network version and the timeout along with user and machine.
            if (!_lock.AcquireLock(benutzer, rechner, _version.GetCurrentVersion(), s.LockTimeoutMinutes))
            {
                Melde(Loc.T("Main_Msg_LockFailed", p.NetworkVault), MessageBoxIcon.Error);
                return;
            }
        }

        try
        {
            // Local changes are backed up before the network copy overwrites the local folder, and
            // the user is told where they went.
            var aenderungen = _sync.FindeLokaleAenderungen(p.NetworkVault, p.LocalVault);
            if (aenderungen.Count > 0)
            {
                string ordner = _sync.SichereLokaleDateien(p.LocalVault, aenderungen);
                Melde(Loc.T("Main_Msg_BackedUp", aenderungen.Count, ordner), MessageBoxIcon.Information);
            }
            // On failure, only a lock taken in this call is released; an own lock that already
            // existed is kept.
            if (!_sync.SyncNetworkToLocal(p.NetworkVault, p.LocalVault))
            {
                if (neu) _lock.UnlockQuietly(benutzer, rechner);
                Melde(Loc.T("Main_Msg_SyncFailed", p.NetworkVault, p.LocalVault), MessageBoxIcon.Error);
                return;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are handled like a failed sync, and the exception message is added to the
            // report.
            if (neu) _lock.UnlockQuietly(benutzer, rechner);
            Melde(Loc.T("Main_Msg_SyncFailed", p.NetworkVault, p.LocalVault) + "\n\n" + ex.Message, MessageBoxIcon.Error);
            return;
        }

        // The version is read after syncing and written to .sync_version in the local folder. That
        // file is one of the management files excluded from check-in.
        int version = _version.GetCurrentVersion();
        _fileHelper.WriteSingleLine(Path.Combine(p.LocalVault, ".sync_version"), version.ToString());
        Protokolliere(Loc.T("Main_Log_CheckedOut", p.Name, version));
        // A blank per-vault launch command falls back to the default from the settings.
        string? befehl = string.IsNullOrWhiteSpace(p.LaunchCommand) ? s.DefaultLaunchCommand : p.LaunchCommand;
        // A failed launch only warns; the check-out and the lock remain.
        if (!_launcher.OpenWorkspace(p.LocalVault, befehl, p.LaunchArguments, p.OpenInExplorerFallback))
            Melde(Loc.T("Main_Msg_OpenFailed", p.LocalVault), MessageBoxIcon.Warning);
        AktualisiereStatus();
    }

    /// <summary>Schließen: lokale Arbeit ins Netzwerk, Version hoch, Verlauf, Sperre frei.</summary>
    internal void Einchecken()
    {
        var p = _projects.GetCurrentProject();
        if (p == null)
        {
            Melde(Loc.T("Main_Msg_NoVault"), MessageBoxIcon.Information);
            return;
        }
        string benutzer = Environment.UserName, rechner = Environment.MachineName;
        // Check-in requires a lock held by this user and machine.
        if (!IstMeine(_lock.GetLock()))
        {
            Melde(Loc.T("Main_Msg_NotCheckedOut", p.Name), MessageBoxIcon.Warning);
            return;
        }
        // If the configured application still runs, the user may cancel or continue anyway.
        if (!string.IsNullOrWhiteSpace(p.LaunchAppName) && _launcher.IsProcessRunning(p.LaunchAppName!)
            && !Meldung.Frage(Loc.T("Main_Ask_AppRunning", p.LaunchAppName!), Loc.T("Main_Title"), this))
            return;
        // Management files listed in Verwaltungsdateien are not uploaded.
        if (!_sync.UploadLocalToNetwork(p.LocalVault, p.NetworkVault, Verwaltungsdateien))
        {
            Melde(Loc.T("Main_Msg_UploadFailed", p.LocalVault, p.NetworkVault), MessageBoxIcon.Error);
            return;
        }
        // A negative result means failure. The method returns before unlocking, so the lock stays
        // held, as it does after a failed upload.
        int version = _version.IncrementVersion();
        if (version < 0)
        {
            Melde(Loc.T("Main_Msg_VersionFailed", p.NetworkVault), MessageBoxIcon.Error);
            return;
        }
        // History is written before the lock is released, so the record exists by the time another
        // user can check out.
        _history.RecordSync(benutzer, rechner, version);
        _lock.UnlockQuietly(benutzer, rechner);
        Protokolliere(Loc.T("Main_Log_CheckedIn", p.Name, version));
        AktualisiereStatus();
    }

    /// <summary>Hebt eine verwaiste Sperre nach Rückfrage auf.</summary>
    internal void Entsperren()
    {
        // Only a stale lock can be lifted here, whoever holds it; a live lock is refused with a
        // note.
        var sperre = _lock.GetLock();
        if (sperre == null || !_lock.IsLockStale(Einstellungen.LockTimeoutMinutes))
        {
            Melde(Loc.T("Main_Msg_NotStale"), MessageBoxIcon.Information);
            return;
        }
        if (!Meldung.Frage(Loc.T("Main_Ask_Unlock", sperre.User, sperre.Computer, Zeit(sperre.LastHeartbeat)), Loc.T("Main_Title"), this))
            return;
        // Logs only a successful release, but refreshes the status in either case.
        if (_lock.ReleaseLock())
            Protokolliere(Loc.T("Main_Log_Unlocked", sperre.User, sperre.Computer));
        AktualisiereStatus();
    }

    internal void EinstellungenOeffnen()
    {
        // Das Fenster wird wiederverwendet; Mono setzt sein letztes Ergebnis nicht selbst zurück.
        _settingsForm.DialogResult = DialogResult.None;
        // After OK, the timer interval is recomputed from the reloaded settings, using the same
        // one-second minimum as the constructor.
        if (_settingsForm.ShowDialog(this) == DialogResult.OK)
        {
            Takt.Interval = Math.Max(1, Einstellungen.RefreshIntervalSeconds) * 1000;
            AktualisiereStatus();
        }
    }

    // --- Protokoll -------------------------------------------------------------------------------

    /// <summary>Hängt eine Zeile an das Protokoll des Tages und zeigt die letzten Einträge.</summary>
    private void Protokolliere(string text)
    {
        // Writing the log may fail without stopping the action; the display is refreshed either
        // way.
        try
        {
            // Each entry is stamped with the local time as "yyyy-MM-dd HH:mm:ss".
            _fileHelper.AppendTextLine(_logging.GetTodayLogFile(), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text);
        }
        catch { /* ein nicht schreibbares Protokoll hält die Arbeit nicht auf */ }
        ZeigeProtokoll();
    }

    private void ZeigeProtokoll()
    {
        Protokoll.Items.Clear();
        foreach (var zeile in _logging.GetRecentLogEntries())
            Protokoll.Items.Add(zeile);
        // Scrolls so the newest entry at the bottom is visible.
        if (Protokoll.Items.Count > 0) Protokoll.TopIndex = Protokoll.Items.Count - 1;
    }

    /// <summary>Protokolliert eine Meldung und zeigt sie.</summary>
    private void Melde(string text, MessageBoxIcon symbol)
    {
        // Line breaks become spaces so the log entry stays on one line, while the message box
        // keeps the original layout.
        Protokolliere(text.Replace("\n", " "));
        Meldung.Zeige(this, text, Loc.T("Main_Title"), MessageBoxButtons.OK, symbol);
    }
}
