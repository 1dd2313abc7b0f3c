/*
 * Tests cover the settings dialog, the autostart entry and starting hidden in the notification
 * area. The dialog tests pass steps to an Antworter, which fills SettingsForm once it is shown and
 * clicks accept. The tray test runs a real message loop and moves it forward from
 * Application.Idle. Static display settings and the Run key outlive a test, so finally blocks
 * reset them.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using DalraVio.Forms;
using DalraVio.Helpers;
using PribeNex;
using Xunit;

namespace DalraVio.Tests;

/// <summary>Einstellungsfenster, Autostart und der Start im Infobereich.</summary>
public class EinstellungenTests
{
    [Fact]
    public void Einstellungsfenster_verweigert_Null_speichert_und_wirkt_sofort()
    {
        using var u = new Umgebung();
        var f = u.Fenster;
        try
        {
            // The step runs once the modal dialog idles; a first click with interval 0 must be
            // refused while the dialog stays open.
            using (var a = new Antworter(x =>
            {
                var s = (SettingsForm)x;
                s.Takt.Value = 0;
                s.AcceptButton.PerformClick();   // abgelehnt, das Fenster bleibt offen
                // The file still holds the previous 30, so the refused click saved nothing.
                Assert.Equal(30, JsonDocument.Parse(File.ReadAllText(Umgebung.Einstellungsdatei)).RootElement.GetProperty("RefreshIntervalSeconds").GetInt32());
                s.Takt.Value = 9;
                s.Netz.Text = "/n";
                s.Schrift.SelectedItem = "115 %";
                s.Dunkel.Checked = true;
                s.AcceptButton.PerformClick();
            }))
            {
                f.EinstellungenOeffnen();
                // The only message is the refusal of interval 0.
                Assert.Equal(1, a.Meldungen);
            }
            var gespeichert = JsonDocument.Parse(File.ReadAllText(Umgebung.Einstellungsdatei)).RootElement;
            Assert.Equal(9, gespeichert.GetProperty("RefreshIntervalSeconds").GetInt32());
            Assert.Equal("/n", gespeichert.GetProperty("NetworkVault").GetString());
            Assert.Equal(115, gespeichert.GetProperty("Schriftgroesse").GetInt32());
            Assert.True(gespeichert.GetProperty("Dunkel").GetBoolean());
            // Saving takes effect at once: 9 seconds become a timer interval of 9000 ms.
            Assert.Equal(9000, f.Takt.Interval);
            Assert.Equal(115, Lesehilfe.Prozent);
            Assert.True(Farbschema.Dunkel);

            // Das Singleton-Fenster öffnet wieder, mit den gespeicherten Werten.
            decimal gezeigt = 0;
            // The second open reads the shown interval and then cancels; the value 9 proves the
            // dialog is filled from the saved settings.
            using (new Antworter(x => { gezeigt = ((SettingsForm)x).Takt.Value; x.DialogResult = DialogResult.Cancel; }))
                f.EinstellungenOeffnen();
            Assert.Equal(9, gezeigt);
        }
        finally
        {
            // Lesehilfe and Farbschema are static, so they are reset for the tests that follow.
            Lesehilfe.Setze(100);
            Farbschema.Setze(false);
        }
    }

    [Fact]
    public void Autostart_laesst_sich_ein_und_ausschalten()
    {
        using var u = new Umgebung();
        // The form is resolved without being shown; Fuellen loads the current values and Speichern
        // writes them.
        var s = u.Hol<SettingsForm>();
        try
        {
            s.Fuellen();
            s.Autostart.Checked = true;
            Assert.True(s.Speichern());
            Assert.True(AutostartManager.IsEnabled());
            // The entry "DalraVio" in the user's Run key must end with " --tray", so an autostart
            // begins in the notification area.
            using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith(" --tray", (string)run!.GetValue("DalraVio")!);
            Assert.Contains("\"StartWithWindows\": true", File.ReadAllText(Umgebung.Einstellungsdatei));

            // Filling again reads the enabled state back from the saved settings.
            s.Fuellen();
            Assert.True(s.Autostart.Checked);
            s.Autostart.Checked = false;
            Assert.True(s.Speichern());
            Assert.False(AutostartManager.IsEnabled());
        }
        finally { AutostartManager.SetEnabled(false, out _); }
    }

    [Fact]
    public void Start_im_Infobereich_zeigt_nur_das_Symbol_bis_es_geoeffnet_wird()
    {
        using var u = new Umgebung();
        var f = u.Fenster;
        // This must be set before Application.Run, because the hiding happens while the form
        // loads.
        f.StartInTray = true;
        bool geladen = false, verborgen = false, symbol = false, geoeffnet = false;
        f.Load += (s, e) => geladen = true;
        // On each idle: after loading with the form hidden, the handler records whether the tray
        // icon is visible and shows the form; on a later idle with the form visible it calls
        // Beenden, which ends the loop.
        EventHandler pruefe = (s, e) =>
        {
            if (geladen && !verborgen && !f.Visible)
            {
                verborgen = true;
                symbol = f.Tray.Visible;
                f.Zeigen();
            }
            else if (verborgen && !geoeffnet && f.Visible)
            {
                geoeffnet = true;
                f.Beenden();
            }
        };
        Application.Idle += pruefe;
        // If the steps never complete, the timer ends the loop after 20 s; BeginInvoke moves the
        // call onto the UI thread.
        using var notbremse = new System.Threading.Timer(_ => f.BeginInvoke(new Action(f.Beenden)), null, 20000, System.Threading.Timeout.Infinite);
        try { Application.Run(f); }
        finally { Application.Idle -= pruefe; }
        Assert.True(verborgen && symbol && geoeffnet);
        // After Beenden the tray icon is hidden again.
        Assert.False(f.Tray.Visible);
    }
}
