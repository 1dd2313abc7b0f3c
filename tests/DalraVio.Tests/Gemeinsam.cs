/*
 * Shared fixtures for the window tests. Umgebung gives each test its own temp root with network
 * and local folders, clears Config and Logs next to the test binaries, sets the environment
 * variables for the vault store and the explorer log, and builds the service container through the
 * program's own ConfigureServices. Antworter hooks Application.Idle to answer modal dialogs. An
 * Antworter must exist before the code that raises a message runs, including the container build
 * in the Umgebung constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DalraVio.Forms;
using DalraVio.Models;
using DalraVio.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// Fenster, Programmordner (Config, Logs) und Umgebungsvariablen sind prozessweit: nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalraVio.Tests;

/// <summary>
/// Der Container, wie Program.ConfigureServices ihn baut (hinter der Lizenzprüfung), mit Netzwerk-
/// und lokalem Ordner in einem Temp-Ordner und den Stand-ins robocopy und explorer im PATH.
/// </summary>
internal sealed class Umgebung : IDisposable
{
    /// <summary>
    /// The application writes Config and Logs under the test output folder, so tests reach them
    /// through this path.
    /// </summary>
    public static readonly string Basis = AppDomain.CurrentDomain.BaseDirectory;
    public static string Einstellungsdatei => Path.Combine(Basis, "Config", "settings.json");
    /// <summary>
    /// A new GUID per instance keeps the folders of different tests apart.
    /// </summary>
    public readonly string Wurzel = Path.Combine(Path.GetTempPath(), "dalravio-" + Guid.NewGuid().ToString("N"));
    public string Netz => Path.Combine(Wurzel, "netz");
    public string Lokal => Path.Combine(Wurzel, "lokal");
    public string Speicher => Path.Combine(Wurzel, "vaults.dat");
    public string Explorerprotokoll => Path.Combine(Wurzel, "explorer.txt");
    public readonly ServiceProvider Dienste;

    /// <summary>
    /// Runs once per process. It looks for a stubs folder, starting at Basis and moving up parent
    /// by parent. Example: Basis /r/bin/Debug tries /r/bin/Debug/stubs, /r/bin/stubs, /r/stubs and
    /// finally /stubs, keeping the last path tried even if it does not exist.
    /// </summary>
    static Umgebung()
    {
        var stubs = Path.Combine(Basis, "stubs");
        for (var d = new DirectoryInfo(Basis); !Directory.Exists(stubs) && d.Parent != null; d = d.Parent)
            stubs = Path.Combine(d.Parent.FullName, "stubs");
        // Placed at the front of PATH, robocopy and explorer resolve to the scripts in these
        // folders before any system command of the same name.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "robocopy") + Path.PathSeparator
            + Path.Combine(stubs, "explorer") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public Umgebung(string? einstellungen = null, byte[]? tresorspeicher = null)
    {
        Directory.CreateDirectory(Netz);
        // Deleting the two folders lets every test start without settings or logs from earlier
        // runs.
        foreach (var ordner in new[] { "Config", "Logs" })
            if (Directory.Exists(Path.Combine(Basis, ordner))) Directory.Delete(Path.Combine(Basis, ordner), true);
        // Optional raw settings text is written before the container is built, so the first load
        // sees it, even when it is damaged.
        if (einstellungen != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Einstellungsdatei)!);
            File.WriteAllText(Einstellungsdatei, einstellungen);
        }
        // Raw bytes for the vault store let tests supply damaged content.
        if (tresorspeicher != null) File.WriteAllBytes(Speicher, tresorspeicher);
        // The code under test reads these variables for the vault store path and for the file the
        // explorer script writes.
        Environment.SetEnvironmentVariable("WSM_VAULTSTORE", Speicher);
        Environment.SetEnvironmentVariable("EXPLORER_PROTOKOLL", Explorerprotokoll);
        var services = new ServiceCollection();
        // ConfigureServices is private and static, so it is called through reflection to get the
        // same registrations as the program.
        typeof(MainForm).Assembly.GetType("DalraVio.Program")!
            .GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { services });
        Dienste = services.BuildServiceProvider();
    }

    public T Hol<T>() where T : notnull => Dienste.GetRequiredService<T>();
    public MainForm Fenster => Hol<MainForm>();

    /// <summary>Legt einen Tresor über den Netzwerk- und lokalen Ordner an (vor dem Fenster).</summary>
    public ProjectInfo Tresor(string name = "Erster", string? befehl = null)
    {
        // AddProject must succeed; a null command means the vault has no launch command of its
        // own.
        var p = new ProjectInfo { Name = name, NetworkVault = Netz, LocalVault = Lokal, LaunchCommand = befehl };
        Assert.True(Hol<ProjectService>().AddProject(p));
        return p;
    }

    public string Datei(string pfad, string inhalt = "x")
    {
        // Missing parent folders are created; the path is returned so callers can keep using it.
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        File.WriteAllText(pfad, inhalt);
        return pfad;
    }

    /// <summary>Inhalt einer Datei, die ein gestartetes Programm schreibt (es läuft für sich).</summary>
    public static string Warte(string datei)
    {
        // The file is polled up to 100 × 50 ms, about 5 s, and after a further 100 ms it is read
        // so the writer can finish; if it never appears, ReadAllText throws.
        for (int i = 0; i < 100 && !File.Exists(datei); i++) System.Threading.Thread.Sleep(50);
        System.Threading.Thread.Sleep(100);
        return File.ReadAllText(datei).Trim();
    }

    /// <summary>Eine Sperre in Lock.json, wie LockService sie schreibt.</summary>
    public void Sperre(string benutzer, string rechner, TimeSpan alter) =>
        Datei(Path.Combine(Netz, "Lock.json"), System.Text.Json.JsonSerializer.Serialize(new LockInfo
        {
            User = benutzer, Computer = rechner,
            StartTime = (DateTime.UtcNow - alter).ToString("O"), LastHeartbeat = (DateTime.UtcNow - alter).ToString("O")
        }));

    /// <summary>
    /// The release tests expect null here once Lock.json is gone.
    /// </summary>
    public LockInfo? Lock => Hol<DalraVio.Helpers.FileHelper>().ReadJsonFile<LockInfo>(Path.Combine(Netz, "Lock.json"));

    /// <summary>Das heutige Protokoll des Fensters.</summary>
    public string Protokoll
    {
        get
        {
            // Before the first log line of the day there is no file yet, and the empty string
            // keeps Contains checks working.
            var datei = Hol<LoggingService>().GetTodayLogFile();
            return File.Exists(datei) ? File.ReadAllText(datei) : "";
        }
    }

    public void Dispose()
    {
        Dienste.Dispose();
        // An IOException is ignored, for example while a started process still holds a file, so
        // teardown does not fail the test.
        try { Directory.Delete(Wurzel, true); } catch (IOException) { }
    }
}

/// <summary>
/// Beantwortet modale Fenster, sobald deren Schleife leerläuft: Meldungen mit <see cref="Antwort"/>,
/// Tresordialog und Einstellungen der Reihe nach mit den übergebenen Schritten (sonst Abbrechen).
/// </summary>
internal sealed class Antworter : IDisposable
{
    /// <summary>
    /// Public, so a test can change the answer between two dialogs.
    /// </summary>
    public DialogResult Antwort = DialogResult.Yes;
    public int Meldungen;
    /// <summary>
    /// Steps are used in order, one per idle on which a TresorDialog or SettingsForm waits.
    /// </summary>
    private readonly Queue<Action<Form>> _schritte = new();
    /// <summary>
    /// A step that clicks can open a message box whose own modal loop raises Idle again; the flag
    /// lets only messages be answered then, and no second step starts on the same dialog.
    /// </summary>
    private bool _inArbeit;

    public Antworter(params Action<Form>[] schritte)
    {
        foreach (var s in schritte) _schritte.Enqueue(s);
        Application.Idle += Leerlauf;
    }

    private void Leerlauf(object? sender, EventArgs e)
    {
        // The last visible form of these kinds with no DialogResult yet is the one currently
        // waiting; forms already answered are skipped.
        var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && x.DialogResult == DialogResult.None
            && (x is PribeNex.Meldung || x is TresorDialog || x is SettingsForm));
        if (f is PribeNex.Meldung)
        {
            Meldungen++;
            // Setting DialogResult ends the modal loop of the message box.
            f.DialogResult = Antwort;
        }
        else if (f != null && !_inArbeit)
        {
            _inArbeit = true;
            // With no step left, the dialog is cancelled.
            try { (_schritte.Count > 0 ? _schritte.Dequeue() : x => x.DialogResult = DialogResult.Cancel)(f); }
            catch (Exception ex) { Console.WriteLine("DIALOGFEHLER " + ex); f.DialogResult = DialogResult.Abort; }
            finally { _inArbeit = false; }
        }
    }

    /// <summary>Füllt den Tresordialog und bestätigt ihn.</summary>
    public static Action<Form> Tresor(string name, string netz, string lokal) => f =>
    {
        // The dialog's own validation runs on the accept click; if it refuses, the dialog stays
        // open for the next step.
        var d = (TresorDialog)f;
        d.Tresorname.Text = name;
        d.Netz.Text = netz;
        d.Lokal.Text = lokal;
        f.AcceptButton.PerformClick();
    };

    /// <summary>
    /// Application.Idle is static, so the handler is removed to keep it from answering dialogs in
    /// later tests.
    /// </summary>
    public void Dispose() => Application.Idle -= Leerlauf;
}
