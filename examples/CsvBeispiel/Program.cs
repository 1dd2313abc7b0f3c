using System;
using PribeNex;

// Beispiel: eine CSV-Zeile zerlegen und einen Text mit Kennwort ver- und entschlüsseln.
internal static class Program
{
    private static void Main()
    {
        foreach (var feld in Csv.ZerlegeZeile("Müller;\"Berlin; Mitte\";42"))
            Console.WriteLine("Feld: " + feld);

        byte[] geheim = AesKennwortVerschluesselung.Verschluesseln("Hallo Welt", "kennwort");
        Console.WriteLine("Entschlüsselt: " + AesKennwortVerschluesselung.Entschluesseln(geheim, "kennwort"));
    }
}
