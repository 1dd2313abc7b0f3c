/*
 * Tests drive the main window's open (check-out), close (check-in), heartbeat, unlock, launch and
 * log actions against a fresh temp environment built by Umgebung. Each test then checks the
 * network folder, the local folder, Lock.json and today's log. Where a message box is expected, an
 * Antworter is created first; it answers on idle and counts every message, so Meldungen tells
 * exactly how many boxes appeared. The tests share process-wide state and run one after another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DalraVio.Helpers;
using DalraVio.Models;
using DalraVio.Services;
using Xunit;

namespace DalraVio.Tests;

/// <summary>Öffnen (auschecken), Schließen (einchecken), Lebenszeichen und Entsperren.</summary>
public class ArbeitTests
{
    /// <summary>
    /// The code under test writes the current user and machine into the lock and the history, so
    /// comparing with these values tells the test's own lock apart from the foreign one of "anna"
    /// on "PC7".
    /// </summary>
    private static readonly string Ich = Environment.UserName, Rechner = Environment.MachineName;

    [Fact]
    public void Oeffnen_sperrt_holt_den_Tresor_merkt_die_Version_und_oeffnet_den_Explorer()
    {
        // The answerer exists before the window is built, so any message raised while opening is
        // answered instead of blocking the modal loop.
        using var a = new Antworter();
        using var u = new Umgebung();
        // The file sits in a subfolder, so the check also covers copying nested directories.
        u.Datei(Path.Combine(u.Netz, "sub", "b.txt"), "B");
        u.Tresor();
        u.Fenster.Auschecken();
        Assert.Equal("B", File.ReadAllText(Path.Combine(u.Lokal, "sub", "b.txt")));
        Assert.Equal(Ich, u.Lock!.User);
        // A new vault starts at version 0, and check-out records that number locally in
        // .sync_version.
        Assert.Equal("0", File.ReadAllText(Path.Combine(u.Lokal, ".sync_version")));
        // The explorer script in PATH writes its arguments to Explorerprotokoll, and Warte waits
        // until the detached process has written them; the argument must be the local folder.
        Assert.Equal(u.Lokal, Umgebung.Warte(u.Explorerprotokoll));
        Assert.Contains("Tresor Erster ausgecheckt, Version 0.", u.Protokoll);
        u.Fenster.Auschecken();   // eigene Sperre bleibt, nichts Neues zu holen (robocopy endet mit 0)
        // Neither check-out showed a box, so a repeated open by the lock holder passes silently.
        Assert.Equal(0, a.Meldungen);
        // Each open writes its own log line, giving two matches after two check-outs.
        Assert.Equal(2, Regex.Matches(u.Protokoll, "Tresor Erster ausgecheckt, Version 0\\.").Count);
    }

    /// <summary>
    /// Each row gives the lock owner (null means the current user on this machine), the lock age in
    /// minutes and whether the vault was fetched.
    /// </summary>
    [Theory]
    [InlineData("anna", 5, false)]   // fremd und frisch: verweigert, mit Namen
    [InlineData("anna", 600, true)]  // fremd und verwaist: übernommen
    [InlineData(null, 5, true)]      // eigene Sperre nach einem Neustart: bleibt
    public void Oeffnen_achtet_auf_die_Sperre(string? benutzer, int minutenAlt, bool geholt)
    {
        using var a = new Antworter();
        using var u = new Umgebung();
        u.Datei(Path.Combine(u.Netz, "a.txt"));
        u.Tresor();
        // A null owner yields a lock on the own machine; any other owner is placed on PC7.
        u.Sperre(benutzer ?? Ich, benutzer == null ? Rechner : "PC7", TimeSpan.FromMinutes(minutenAlt));
        // StartTime is taken before opening, so the test can tell whether the lock was rewritten.
        // Trace for ("anna", 600, true): the lock is taken over, StartTime changes, and both sides
        // of the later equality are false.
        string seit = u.Lock!.StartTime;
        u.Fenster.Auschecken();
        Assert.Equal(geholt, File.Exists(Path.Combine(u.Lokal, "a.txt")));
        Assert.Equal(geholt ? Ich : "anna", u.Lock!.User);
        Assert.Equal(benutzer == null || !geholt, seit == u.Lock!.StartTime);
        // Only a refusal names the foreign owner and machine in the log.
        Assert.Equal(!geholt, u.Protokoll.Contains("Der Tresor ist gesperrt von anna auf PC7 seit"));
    }

    [Fact]
    public void Oeffnen_sichert_lokale_Aenderungen_die_im_Netzwerk_fehlen()
    {
        using var a = new Antworter();
        using var u = new Umgebung();
        u.Datei(Path.Combine(u.Netz, "a.txt"), "netz");
        // eigen.txt exists only locally, so fetching the network state alone would lose it.
        u.Datei(Path.Combine(u.Lokal, "eigen.txt"), "meins");
        u.Tresor();
        u.Fenster.Auschecken();
        // The single message reports the backup of local changes.
        Assert.Equal(1, a.Meldungen);
        // The group captures the backup path up to the final period before the line break; without
        // a match it is empty, and the cleanup below is skipped.
        string ordner = Regex.Match(u.Protokoll, @"1 lokale Änderungen, die im Netzwerk fehlen, wurden gesichert nach (.+)\.\r?\n").Groups[1].Value;
        try
        {
            Assert.Equal("meins", File.ReadAllText(Path.Combine(ordner, "eigen.txt")));
            // Only files missing from the network are backed up; a.txt exists there, so it is not
            // in the backup and gets the network content locally.
            Assert.False(File.Exists(Path.Combine(ordner, "a.txt")));
            Assert.Equal("netz", File.ReadAllText(Path.Combine(u.Lokal, "a.txt")));
        }
        finally
        {
            // The backup folder is removed here, and its parent as well once nothing else is left
            // in it.
            if (ordner.Length > 0) Directory.Delete(ordner, true);
            if (ordner.Length > 0 && Directory.GetFileSystemEntries(Path.GetDirectoryName(ordner)!).Length == 0)
                Directory.Delete(Path.GetDirectoryName(ordner)!);
        }
    }

    [Fact]
    public void Oeffnen_gibt_die_neue_Sperre_frei_wenn_das_Holen_scheitert()
    {
        using var a = new Antworter();
        using var u = new Umgebung();
        u.Datei(Path.Combine(u.Netz, "a.txt"));
        // A file at the local folder's path makes the copy fail after the lock was taken.
        u.Datei(u.Lokal);   // eine Datei, wo der lokale Ordner hin soll
        u.Tresor();
        u.Fenster.Auschecken();
        // The lock taken at the start of this open is released again when fetching fails.
        Assert.Null(u.Lock);
        Assert.Contains("Der Tresor konnte nicht von " + u.Netz + " nach " + u.Lokal + " geholt werden.", u.Protokoll);
    }

    [Fact]
    public void Schliessen_bringt_die_Arbeit_zurueck_erhoeht_die_Version_und_gibt_frei()
    {
        // No answerer is set up, so this path must not show any message box, or the modal loop
        // would wait forever.
        using var u = new Umgebung();
        u.Datei(Path.Combine(u.Netz, "a.txt"));
        u.Tresor();
        u.Fenster.Auschecken();
        // The file is created after check-out, so check-in has to carry it back.
        u.Datei(Path.Combine(u.Lokal, "neu", "c.txt"), "neu");
        u.Fenster.Einchecken();
        Assert.Equal("neu", File.ReadAllText(Path.Combine(u.Netz, "neu", "c.txt")));
        // .sync_version is local bookkeeping and is not copied to the network.
        Assert.False(File.Exists(Path.Combine(u.Netz, ".sync_version")));
        // Check-in raises the version from 0 to 1 and writes it to Version.txt.
        Assert.Equal("1", File.ReadAllText(Path.Combine(u.Netz, "Version.txt")));
        Assert.EndsWith(Ich + " " + Rechner + " Version 1", File.ReadAllText(Path.Combine(u.Netz, "History.log")).Trim());
        Assert.Null(u.Lock);
        // The history list shows the newest entry first.
        Assert.Contains(Ich + " " + Rechner + " Version 1", u.Fenster.Verlauf.Items[0].ToString());
    }

    [Theory]
    [InlineData(false, DialogResult.Yes)]  // nicht ausgecheckt: verweigert
    [InlineData(true, DialogResult.No)]    // Anwendung läuft noch, Frage mit Nein beantwortet
    public void Schliessen_laesst_alles_stehen(bool ausgecheckt, DialogResult antwort)
    {
        using var a = new Antworter { Antwort = antwort };
        using var u = new Umgebung();
        // A running "sleep" process together with LaunchAppName "sleep" makes check-in find the
        // application still running; the finally block kills it.
        using var schlaefer = Process.Start("sleep", "60")!;
        try
        {
            // The vault is added directly because only here LaunchAppName is needed.
            Assert.True(u.Hol<ProjectService>().AddProject(new ProjectInfo
                { Name = "A", NetworkVault = u.Netz, LocalVault = u.Lokal, LaunchAppName = "sleep" }));
            u.Datei(Path.Combine(u.Netz, "a.txt"));
            // Only the checked-out row opens first; the other tries to check in without holding
            // the lock.
            if (ausgecheckt) u.Fenster.Auschecken();
            u.Datei(Path.Combine(u.Lokal, "neu.txt"));
            u.Fenster.Einchecken();
            // There is exactly one message: either the refusal or the question about the running
            // application, answered with No.
            Assert.Equal(1, a.Meldungen);
            Assert.False(File.Exists(Path.Combine(u.Netz, "neu.txt")));
            // An abandoned check-in keeps the lock taken by check-out.
            Assert.Equal(ausgecheckt, u.Lock != null);
            Assert.Equal(ausgecheckt, u.Protokoll.Contains("ausgecheckt, Version"));
            Assert.DoesNotContain("eingecheckt, Version", u.Protokoll);
        }
        finally { schlaefer.Kill(); }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Der_Takt_haelt_nur_die_eigene_Sperre_am_Leben(bool eigene)
    {
        using var u = new Umgebung();
        u.Tresor();
        // The lock is 100 minutes old, so a refreshed heartbeat yields a different timestamp
        // string.
        u.Sperre(eigene ? Ich : "anna", eigene ? Rechner : "PC7", TimeSpan.FromMinutes(100));
        string vorher = u.Lock!.LastHeartbeat;
        // One tick refreshes LastHeartbeat only for the own lock and updates the status text.
        u.Fenster.Taktschlag();
        Assert.Equal(eigene, vorher != u.Lock!.LastHeartbeat);
        // The own lock is shown with the user only, a foreign lock with user and machine.
        Assert.Contains(eigene ? "Gesperrt von " + Ich : "Gesperrt von anna auf PC7", u.Fenster.Status.Text);
    }

    [Theory]
    [InlineData(600, DialogResult.Yes, true)]
    [InlineData(600, DialogResult.No, false)]
    [InlineData(5, DialogResult.Yes, false)]   // nicht verwaist: keine Frage, nur ein Hinweis
    public void Entsperren_hebt_nur_eine_verwaiste_Sperre_nach_Rueckfrage_auf(int minutenAlt, DialogResult antwort, bool frei)
    {
        using var a = new Antworter { Antwort = antwort };
        using var u = new Umgebung();
        u.Tresor();
        u.Sperre("anna", "PC7", TimeSpan.FromMinutes(minutenAlt));
        u.Fenster.Entsperren();
        // Every row shows one message: the question for an orphaned lock, a hint for a fresh one.
        Assert.Equal(1, a.Meldungen);
        // The lock disappears only when it is orphaned and the question is answered with Yes.
        Assert.Equal(frei, u.Lock == null);
        Assert.Equal(frei, u.Protokoll.Contains("Verwaiste Sperre von anna auf PC7 aufgehoben."));
    }

    [Theory]
    [InlineData("tresor")]
    [InlineData("vorgabe")]
    public void Oeffnen_startet_den_Startbefehl_statt_des_Explorers(string art)
    {
        using var u = new Umgebung();
        string spur = Path.Combine(u.Wurzel, "gestartet.txt");
        // The script writes its arguments into spur, so the test can read what the launch command
        // received.
        string befehl = u.Datei(Path.Combine(u.Wurzel, "start.sh"), "#!/bin/sh\necho \"$@\" > \"" + spur + "\"\n");
        // The script needs the execute bit before the open can start it; WaitForExit makes sure
        // chmod is done first.
        Process.Start("chmod", "+x \"" + befehl + "\"")!.WaitForExit();
        // In the "vorgabe" row the command comes from the saved default launch command instead of
        // the vault.
        if (art == "vorgabe")
        {
            var s = u.Hol<SettingsService>().LoadSettings()!;
            s.DefaultLaunchCommand = befehl;
            u.Hol<SettingsService>().SaveSettings(s);
        }
        u.Datei(Path.Combine(u.Netz, "a.txt"));
        // The vault gets its own command only in the "tresor" row; with null the open falls back
        // to the settings default.
        u.Tresor(befehl: art == "tresor" ? befehl : null);
        u.Fenster.Auschecken();
        Assert.Equal(u.Lokal, Umgebung.Warte(spur));
        // Because the launch command ran, the explorer script never wrote its file.
        Assert.False(File.Exists(u.Explorerprotokoll));
    }

    [Fact]
    public void Das_Protokoll_raeumt_beim_Start_auf_und_zeigt_die_Aktionen()
    {
        using var u = new Umgebung();
        // Umgebung already removed the Logs folder, so these files are created afresh; the first
        // is backdated 40 days so the start-up cleanup deletes it, while the second keeps its
        // current write time and stays.
        string alt = u.Datei(Path.Combine(Umgebung.Basis, "Logs", "Log_2000-01-01.txt"));
        File.SetLastWriteTime(alt, DateTime.Now.AddDays(-40));
        string neu = u.Datei(Path.Combine(Umgebung.Basis, "Logs", "Log_2000-01-02.txt"));
        u.Tresor("A");
        u.Tresor("B");
        // Resolving the window runs its start-up, which performs the log cleanup checked below.
        var f = u.Fenster;
        Assert.False(File.Exists(alt));
        Assert.True(File.Exists(neu));
        // Selecting the second list entry switches the current vault to B and logs the switch.
        f.TresorListe.SelectedIndex = 1;
        Assert.Contains("Aktueller Tresor: B", u.Protokoll);
        // The window's log list shows the latest action as its last item.
        Assert.EndsWith("Aktueller Tresor: B", f.Protokoll.Items[f.Protokoll.Items.Count - 1].ToString());
    }
}
