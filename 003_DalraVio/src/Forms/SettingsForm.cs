/*
 * Runs the program's settings dialog and moves values between the stored settings and the form's
 * controls. The constructor builds a two-column grid of localized labels and controls, with a
 * tooltip on each control. Each time the window becomes visible, Fuellen reloads the stored
 * settings into the controls. OK runs Speichern, which copies the loaded settings and overlays the
 * entries, validates the result, switches autostart and saves. It then applies the font size and
 * colour scheme. The dialog closes only when every step succeeds; Cancel closes it without saving.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using DalraVio.Helpers;
using DalraVio.Models;
using DalraVio.Services;
using PribeNex;

namespace DalraVio.Forms;

/// <summary>
/// Einstellungen (Config/settings.json). Das Fenster lebt als Singleton und wird bei jedem
/// Öffnen neu mit den gespeicherten Werten gefüllt.
/// </summary>
public class SettingsForm : Form
{
    /// <summary>
    /// Same order as the items "Deutsch", "English" added to Sprache, so a combo index maps
    /// straight to a code: index 1 gives "en".
    /// </summary>
    private static readonly string[] Sprachen = { "de", "en" };

    private readonly SettingsService _settingsService;
    internal readonly TextBox Netz = new() { Width = 320 };
    internal readonly TextBox Lokal = new() { Width = 320 };
    internal readonly TextBox Befehl = new() { Width = 320 };
    internal readonly CheckBox Autostart = new() { AutoSize = true };
    internal readonly CheckBox Dunkel = new() { AutoSize = true };
    /// <summary>
    /// Fuellen clamps stored values to this range because NumericUpDown.Value throws
    /// ArgumentOutOfRangeException outside Minimum..Maximum.
    /// </summary>
    internal readonly NumericUpDown Sperrzeit = new() { Minimum = 0, Maximum = 100000 };
    internal readonly NumericUpDown Takt = new() { Minimum = 0, Maximum = 100000 };
    internal readonly ComboBox Sprache = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly ComboBox Schrift = new() { DropDownStyle = ComboBoxStyle.DropDownList };

    public SettingsForm(SettingsService settingsService)
    {
        _settingsService = settingsService;
        Programmsymbol.Setzen(this);
        LesehilfeFenster.Anmelden(this);
        Text = Loc.T("Settings_Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        Autostart.Text = Loc.T("Settings_Check_Autostart");
        Dunkel.Text = Loc.T("Settings_Check_Dark");
        Sprache.Items.AddRange(new object[] { "Deutsch", "English" });
        // Items follow the order of Lesehilfe.Stufen, so Speichern can use SelectedIndex as an
        // index into Stufen. Fuellen must build the text "N %" in exactly this format to select an
        // entry.
        foreach (int stufe in Lesehilfe.Stufen)
            Schrift.Items.Add(stufe + " %");

        var tipps = new ToolTip();
        var raster = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
        // Adds the label first and then the control, so the two-column grid fills row by row. A
        // null key adds an empty Label that keeps the control in the right-hand column.
        void Feld(string? schluessel, Control feld)
        {
            raster.Controls.Add(schluessel == null ? new Label()
                : new Label { Text = Loc.T(schluessel), AutoSize = true, Margin = new Padding(3, 6, 3, 3) });
            raster.Controls.Add(feld);
        }
        Feld("Settings_Label_Network", Netz);
        Feld("Settings_Label_Local", Lokal);
        Feld("Settings_Label_LaunchCommand", Befehl);
        Feld("Settings_Label_LockTimeout", Sperrzeit);
        Feld("Settings_Label_Refresh", Takt);
        Feld("Settings_Label_Language", Sprache);
        Feld("Settings_Label_FontSize", Schrift);
        Feld(null, Autostart);
        Feld(null, Dunkel);

        var ok = new Button { Text = Loc.T("Common_OK") };
        // Cancel carries DialogResult.Cancel, so it closes the modal dialog without calling
        // Speichern.
        var abbrechen = new Button { Text = Loc.T("Common_Cancel"), DialogResult = DialogResult.Cancel };
        Knopfstil.Anwenden(ok, "checkmark", Knopfart.Haupt, null);
        Knopfstil.Anwenden(abbrechen, "dismiss", Knopfart.Neben, null);
        ok.Width = Knopfstil.NoetigeBreite(ok);
        abbrechen.Width = Knopfstil.NoetigeBreite(abbrechen);
        // OK has no DialogResult of its own, so a click does not close the dialog. Only a
        // successful Speichern sets OK and closes it; on failure the window stays open with the
        // entries intact.
        ok.Click += (s, e) => { if (Speichern()) DialogResult = DialogResult.OK; };
        var knoepfe = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
        knoepfe.Controls.AddRange(new Control[] { ok, abbrechen });
        Feld(null, knoepfe);
        Controls.Add(raster);
        AcceptButton = ok;
        CancelButton = abbrechen;

        tipps.SetToolTip(Netz, Loc.T("Settings_Tip_Network"));
        tipps.SetToolTip(Lokal, Loc.T("Settings_Tip_Local"));
        tipps.SetToolTip(Befehl, Loc.T("Settings_Tip_LaunchCommand"));
        tipps.SetToolTip(Sperrzeit, Loc.T("Settings_Tip_LockTimeout"));
        tipps.SetToolTip(Takt, Loc.T("Settings_Tip_Refresh"));
        tipps.SetToolTip(Sprache, Loc.T("Settings_Tip_Language"));
        tipps.SetToolTip(Schrift, Loc.T("Settings_Tip_FontSize"));
        tipps.SetToolTip(Autostart, Loc.T("Settings_Tip_Autostart"));
        tipps.SetToolTip(Dunkel, Loc.T("Settings_Tip_Dark"));
        Tooltipstil.FuerFenster(this, tipps);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        // Reloads on every show, so edits left behind by a cancelled earlier opening of this
        // reused window are discarded.
        if (Visible) Fuellen();
        base.OnVisibleChanged(e);
    }

    /// <summary>Füllt die Felder mit den gespeicherten Einstellungen.</summary>
    internal void Fuellen()
    {
        // A null result from LoadSettings falls back to a default Settings object.
        var s = _settingsService.LoadSettings() ?? new Settings();
        Netz.Text = s.NetworkVault;
        Lokal.Text = s.LocalVault;
        Befehl.Text = s.DefaultLaunchCommand;
        // Clamped to 0..Maximum, so a stored 250000 shows as 100000 and a stored -5 shows as 0.
        Sperrzeit.Value = Math.Max(0, Math.Min(Sperrzeit.Maximum, s.LockTimeoutMinutes));
        Takt.Value = Math.Max(0, Math.Min(Takt.Maximum, s.RefreshIntervalSeconds));
        // The match ignores case and surrounding spaces, so " EN " gives index 1. Null or unknown
        // codes give -1 from FindIndex, which Math.Max turns into 0 (German).
        Sprache.SelectedIndex = Math.Max(0, Array.FindIndex(Sprachen, x => string.Equals(x, s.Language?.Trim(), StringComparison.OrdinalIgnoreCase)));
        // Shows the font percentage that is active now, taken from Lesehilfe, not the stored
        // Schriftgroesse.
        Schrift.SelectedItem = Lesehilfe.Prozent + " %";
        // The checkbox reflects the actual autostart state reported by AutostartManager, not the
        // stored StartWithWindows.
        Autostart.Checked = AutostartManager.IsEnabled();
        Dunkel.Checked = s.Dunkel;
    }

    /// <summary>Prüft und speichert; Schrift und Farbschema gelten sofort, die Sprache beim nächsten Start.</summary>
    internal bool Speichern()
    {
        // Eine Kopie, damit eine abgelehnte Eingabe die geladenen Einstellungen nicht verändert.
        var alt = _settingsService.LoadSettings() ?? new Settings();
        // The JSON round trip produces an independent object. This keeps alt unchanged for the
        // fallback font size and the language comparison further down.
        var s = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(alt))!;
        s.NetworkVault = Netz.Text.Trim();
        s.LocalVault = Lokal.Text.Trim();
        s.DefaultLaunchCommand = Befehl.Text.Trim();
        s.LockTimeoutMinutes = (int)Sperrzeit.Value;
        s.RefreshIntervalSeconds = (int)Takt.Value;
        // No selection (-1) falls back to index 0, "de".
        s.Language = Sprachen[Math.Max(0, Sprache.SelectedIndex)];
        // With no font entry selected, the previously stored size is kept.
        s.Schriftgroesse = Schrift.SelectedIndex >= 0 ? Lesehilfe.Stufen[Schrift.SelectedIndex] : alt.Schriftgroesse;
        s.Dunkel = Dunkel.Checked;
        s.StartWithWindows = Autostart.Checked;
        // Validation runs before any side effect, so invalid input changes neither autostart nor
        // the file.
        if (!_settingsService.ValidateSettings(s))
        {
            Meldung.Zeige(this, Loc.T("Settings_Msg_Invalid"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Thanks to the short-circuit, SetEnabled runs only when the checkbox differs from the
        // real state. A null error text is shown as "".
        if (Autostart.Checked != AutostartManager.IsEnabled() && !AutostartManager.SetEnabled(Autostart.Checked, out var fehler))
        {
            Meldung.Zeige(this, Loc.T("Settings_Msg_AutostartFailed", fehler ?? ""), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        if (!_settingsService.SaveSettings(s))
        {
            Meldung.Zeige(this, Loc.T("Settings_Msg_SaveFailed"), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // Font and colour scheme are applied only after the save succeeds.
        Lesehilfe.Setze(s.Schriftgroesse);
        Farbschema.Setze(s.Dunkel);
        // Compared with the language loaded before editing. This only shows a notice; Loc is not
        // switched here.
        if (s.Language != alt.Language)
            Meldung.Zeige(this, Loc.T("Settings_Msg_LanguageNextStart"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }
}
