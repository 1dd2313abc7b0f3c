/*
 * Lets the user edit the fields of a vault's ProjectInfo. The constructor copies the vault's
 * values into text boxes and builds a two-column grid with a tooltip per field. OK and Cancel both
 * close the dialog through their DialogResult without writing anything back. After OK, the caller
 * must call Uebernehmen, which writes the trimmed entries into the same ProjectInfo instance it
 * passed in.
 */
using System.Drawing;
using System.Windows.Forms;
using DalraVio.Models;
using PribeNex;

namespace DalraVio.Forms;

/// <summary>
/// Kleiner Dialog zum Anlegen und Bearbeiten eines Tresors. Die Eingaben gehen erst mit
/// <see cref="Uebernehmen"/> in den Tresor; geprüft und gespeichert wird im Hauptfenster.
/// </summary>
internal sealed class TresorDialog : Form
{
    /// <summary>
    /// The instance passed in by the caller. Uebernehmen changes it in place, so the caller sees
    /// the edits without any return value.
    /// </summary>
    private readonly ProjectInfo _tresor;
    internal readonly TextBox Tresorname = new() { Width = 360 };
    internal readonly TextBox Netz = new() { Width = 360 };
    internal readonly TextBox Lokal = new() { Width = 360 };
    internal readonly TextBox Beschreibung = new() { Width = 360 };
    internal readonly TextBox Befehl = new() { Width = 360 };
    internal readonly TextBox Argumente = new() { Width = 360 };
    internal readonly CheckBox Explorer = new() { AutoSize = true };

    public TresorDialog(ProjectInfo tresor, bool neu)
    {
        _tresor = tresor;
        Programmsymbol.Setzen(this);
        LesehilfeFenster.Anmelden(this);
        Text = Loc.T(neu ? "Vault_Title_New" : "Vault_Title_Edit");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        Tresorname.Text = tresor.Name;
        Netz.Text = tresor.NetworkVault;
        Lokal.Text = tresor.LocalVault;
        Beschreibung.Text = tresor.Description;
        // Null launch command and arguments appear as empty text; Uebernehmen turns blank text
        // back into null.
        Befehl.Text = tresor.LaunchCommand ?? "";
        Argumente.Text = tresor.LaunchArguments ?? "";
        Explorer.Checked = tresor.OpenInExplorerFallback;
        Explorer.Text = Loc.T("Vault_Check_ExplorerFallback");

        var tipps = new ToolTip();
        var raster = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
        void Feld(string schluessel, Control feld)
        {
            var beschriftung = new Label { Text = Loc.T(schluessel), AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
            raster.Controls.Add(beschriftung);
            raster.Controls.Add(feld);
            // The tooltip key is derived from the label key, for example "Vault_Label_Name"
            // becomes "Vault_Tip_Name". Every label key needs a matching _Tip_ entry.
            tipps.SetToolTip(feld, Loc.T(schluessel.Replace("_Label_", "_Tip_")));
        }
        Feld("Vault_Label_Name", Tresorname);
        Feld("Vault_Label_Network", Netz);
        Feld("Vault_Label_Local", Lokal);
        Feld("Vault_Label_Description", Beschreibung);
        Feld("Vault_Label_LaunchCommand", Befehl);
        Feld("Vault_Label_LaunchArguments", Argumente);
        // An empty label fills the left column so the checkbox lines up under the input fields;
        // the same is done for the buttons below.
        raster.Controls.Add(new Label());
        raster.Controls.Add(Explorer);

        // OK closes the dialog directly with DialogResult.OK; no check runs here.
        var ok = new Button { Text = Loc.T("Common_OK"), DialogResult = DialogResult.OK };
        var abbrechen = new Button { Text = Loc.T("Common_Cancel"), DialogResult = DialogResult.Cancel };
        Knopfstil.Anwenden(ok, "checkmark", Knopfart.Haupt, null);
        Knopfstil.Anwenden(abbrechen, "dismiss", Knopfart.Neben, null);
        ok.Width = Knopfstil.NoetigeBreite(ok);
        abbrechen.Width = Knopfstil.NoetigeBreite(abbrechen);
        var knoepfe = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
        knoepfe.Controls.AddRange(new Control[] { ok, abbrechen });
        raster.Controls.Add(new Label());
        raster.Controls.Add(knoepfe);
        Controls.Add(raster);
        AcceptButton = ok;
        CancelButton = abbrechen;
        Tooltipstil.FuerFenster(this, tipps);
    }

    /// <summary>Schreibt die Eingaben in den Tresor.</summary>
    internal void Uebernehmen()
    {
        _tresor.Name = Tresorname.Text.Trim();
        _tresor.NetworkVault = Netz.Text.Trim();
        _tresor.LocalVault = Lokal.Text.Trim();
        _tresor.Description = Beschreibung.Text.Trim();
        // Whitespace-only input becomes null and other input is trimmed: "   " gives null, "
        // notepad " gives "notepad".
        _tresor.LaunchCommand = string.IsNullOrWhiteSpace(Befehl.Text) ? null : Befehl.Text.Trim();
        _tresor.LaunchArguments = string.IsNullOrWhiteSpace(Argumente.Text) ? null : Argumente.Text.Trim();
        _tresor.OpenInExplorerFallback = Explorer.Checked;
    }
}
