/*
 * Tests cover loading settings, setting aside damaged settings and damaged vault stores, keeping
 * the vault store encrypted across a restart, and adding, switching, editing and deleting vaults
 * through the main window. Vault dialogs are answered by Antworter steps in order, and message
 * boxes are counted.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DalraVio.Forms;
using DalraVio.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DalraVio.Tests;

/// <summary>Start, Einstellungen und Tresorliste.</summary>
public class TresorTests
{
    [Fact]
    public void Einstellungen_werden_geladen_und_das_Fenster_nimmt_ihren_Takt()
    {
        // The JSON is written before the container is built, so settings load with these values.
        using var u = new Umgebung("{ \"RefreshIntervalSeconds\": 12, \"LockTimeoutMinutes\": 5 }");
        Assert.Equal(5, u.Hol<SettingsService>().LoadSettings()!.LockTimeoutMinutes);
        // 12 seconds become a timer interval of 12000 ms.
        Assert.Equal(12000, u.Fenster.Takt.Interval);
    }

    [Fact]
    public void Beschaedigte_Einstellungen_werden_beiseitegelegt_und_neu_angelegt()
    {
        // The message about damaged settings already appears while the Umgebung constructor builds
        // the container, so the answerer has to exist first.
        using var a = new Antworter();
        using var u = new Umgebung("{ kaputt");
        Assert.Equal(1, a.Meldungen);
        // The damaged file is renamed with a ".defekt-" suffix, and exactly one such file must
        // exist.
        var beiseite = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Umgebung.Einstellungsdatei)!, "settings.json.defekt-*"));
        Assert.Equal("{ kaputt", File.ReadAllText(beiseite));
        // In place of the damaged file, new settings are created with an interval of 30.
        Assert.Equal(30, u.Hol<SettingsService>().LoadSettings()!.RefreshIntervalSeconds);
    }

    [Fact]
    public void Tresorspeicher_haelt_die_Tresore_verschluesselt_ueber_einen_Neustart()
    {
        using var u = new Umgebung();
        u.Tresor("Erster");
        // The vault name must not appear as plain text in the store file.
        Assert.DoesNotContain("Erster", File.ReadAllText(u.Speicher));
        // A second store on the same file acts as a restart.
        var wieder = new VaultStore(NullLogger<VaultStore>.Instance, u.Speicher);
        Assert.True(wieder.Load());
        Assert.Equal("Erster", wieder.GetVaults().Single().Name);
        // After loading, the only vault is also the current one.
        Assert.Equal(wieder.GetVaults()[0].Id, wieder.CurrentVaultId);
        // Ohne WSM_VAULTSTORE teilen sich alle Konten einen Speicher.
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalraVio", "vaults.dat"),
            new VaultStore(NullLogger<VaultStore>.Instance).StorePath);
    }

    [Fact]
    public void Beschaedigter_Tresorspeicher_wird_beiseitegelegt_und_gemeldet()
    {
        using var a = new Antworter();
        // Three bytes are no valid store, so loading sets them aside and reports it.
        using var u = new Umgebung(tresorspeicher: new byte[] { 1, 2, 3 });
        Assert.Equal(1, a.Meldungen);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Assert.Single(Directory.GetFiles(u.Wurzel, "vaults.dat.defekt-*"))));
        // After that the store is empty and can be saved again.
        Assert.Empty(u.Hol<VaultStore>().GetVaults());
        Assert.True(u.Hol<VaultStore>().Save());
    }

    [Fact]
    public void Tresore_anlegen_wechseln_bearbeiten_und_loeschen()
    {
        using var u = new Umgebung();
        var f = u.Fenster;
        var projekte = u.Hol<ProjectService>();
        string netz2 = Directory.CreateDirectory(u.Netz + "2").FullName;
        // The two steps answer the two dialogs in order: first A, then B with its own network and
        // local folders.
        using (new Antworter(Antworter.Tresor("A", u.Netz, u.Lokal), Antworter.Tresor("B", netz2, u.Lokal + "2")))
        {
            // Passing null opens the dialog for a new vault.
            f.TresorBearbeiten(null);
            f.TresorBearbeiten(null);
        }
        Assert.Equal(new[] { "A", "B" }, projekte.GetAllProjects().Select(p => p.Name));
        // Adding a second vault leaves the first one current.
        Assert.Equal("A", projekte.GetCurrentProject()!.Name);

        // Wechseln: Sperre, Version und Verlauf folgen dem Tresor.
        f.TresorListe.SelectedIndex = 1;
        Assert.Equal("B", projekte.GetCurrentProject()!.Name);
        u.Hol<VersionService>().SetVersion(7);
        Assert.Equal("7", File.ReadAllText(Path.Combine(netz2, "Version.txt")));

        // Only the description changes; the network folder has to stay as it was.
        using (new Antworter(d => { ((TresorDialog)d).Beschreibung.Text = "neu"; d.AcceptButton.PerformClick(); }))
            f.TresorBearbeiten(projekte.GetCurrentProject());
        Assert.Equal("neu", projekte.GetCurrentProject()!.Description);
        Assert.Equal(netz2, projekte.GetCurrentProject()!.NetworkVault);

        // The default answer Yes confirms the deletion; A then becomes current and is selected in
        // the list.
        using (new Antworter()) f.TresorLoeschen();
        Assert.Equal("A", projekte.GetAllProjects().Single().Name);
        Assert.Equal("A", projekte.GetCurrentProject()!.Name);
        Assert.Equal("A", ((Models.ProjectInfo)f.TresorListe.SelectedItem).Name);
        Assert.Contains("Tresor gelöscht: B", u.Protokoll);
    }

    [Fact]
    public void Tresordialog_meldet_leere_Felder_und_doppelte_Namen_und_Loeschen_fragt()
    {
        using var u = new Umgebung();
        u.Tresor("A");
        var f = u.Fenster;
        // All three steps go to one dialog: a blank network folder is refused, the duplicate name
        // A is refused, and the third entry is accepted; each refusal shows a message and keeps
        // the dialog open.
        using var a = new Antworter(Antworter.Tresor("B", " ", u.Lokal), Antworter.Tresor("A", u.Netz, u.Lokal),
            Antworter.Tresor("B", u.Netz, u.Lokal));
        f.TresorBearbeiten(null);
        Assert.Equal(2, a.Meldungen);
        Assert.Contains("Name, Netzwerkordner und lokaler Ordner dürfen nicht leer sein.", u.Protokoll);
        Assert.Contains("Es gibt schon einen Tresor namens A.", u.Protokoll);
        Assert.Equal(new[] { "A", "B" }, u.Hol<ProjectService>().GetAllProjects().Select(p => p.Name));

        // With No, the delete question is declined and both vaults remain.
        a.Antwort = DialogResult.No;
        f.TresorLoeschen();
        Assert.Equal(2, u.Hol<ProjectService>().GetAllProjects().Count);
    }
}
