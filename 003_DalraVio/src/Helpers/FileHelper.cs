using System.Text;
using System.Text.Json;

namespace DalraVio.Helpers;

/// <summary>
/// Dateizugriffe der Dienste: Textzeilen, einzeilige Werte und JSON-Dateien (System.Text.Json).
/// </summary>
public class FileHelper
{
    private static readonly JsonSerializerOptions JsonOptionen = new() { WriteIndented = true };

    /// <summary>Legt den Ordner an, falls er fehlt.</summary>
    public void EnsureDirectoryExists(string path)
    {
        Directory.CreateDirectory(path);
    }

    /// <summary>Hängt eine Zeile an die Datei an; eine fehlende Datei entsteht dabei.</summary>
    public void AppendTextLine(string path, string line)
    {
        File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
    }

    /// <summary>Alle Zeilen der Datei; eine fehlende Datei ergibt eine leere Liste.</summary>
    public List<string> ReadTextFile(string path)
    {
        return File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).ToList() : new List<string>();
    }

    /// <summary>Liest die Datei als JSON; fehlt sie, kommt default zurück.</summary>
    public T? ReadJsonFile<T>(string path)
    {
        if (!File.Exists(path))
        {
            return default;
        }
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
    }

    /// <summary>Schreibt den Wert als JSON und ersetzt die Datei.</summary>
    public void WriteJsonFile<T>(string path, T value)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptionen), new UTF8Encoding(false));
    }

    /// <summary>Löscht die Datei; eine fehlende Datei ist kein Fehler.</summary>
    public void DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>Erste Zeile der Datei ohne Leerraum am Rand, null bei fehlender oder leerer Datei.</summary>
    public string? ReadSingleLine(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        return File.ReadLines(path, Encoding.UTF8).FirstOrDefault()?.Trim();
    }

    /// <summary>Schreibt den Text als einzige Zeile und ersetzt die Datei.</summary>
    public void WriteSingleLine(string path, string text)
    {
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }
}
