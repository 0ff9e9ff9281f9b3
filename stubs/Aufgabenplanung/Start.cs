// Ersatz für Windows' Aufgabenplanungs-Werkzeuge unter Wine: schtasks.exe, die ScheduledTasks-Cmdlets
// von powershell.exe und dism.exe in einer Exe, die nach ihrem Startnamen handelt.
using System.Xml.Linq;

namespace NorriRex.Kern.Aufgabenplanung;

static class Start
{
    static int Main(string[] a)
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        try
        {
            return Path.GetFileNameWithoutExtension(Environment.ProcessPath)!.ToLowerInvariant() switch
            {
                "schtasks" => Schtasks.Laufen(a),
                "powershell" => PowerShell.Laufen(a),
                "dism" => Dism(),
                _ => Fehler("Bitte als schtasks.exe, powershell.exe oder dism.exe starten.")
            };
        }
        catch (Exception e) { return Fehler(e.Message); }
    }

    static int Dism()
    {
        Console.WriteLine("dism-Ersatz unter Wine: kein Komponentenspeicher, nichts geändert.");
        return 0;
    }

    public static int Fehler(string text)
    {
        Console.Error.WriteLine("FEHLER: " + text);
        return 1;
    }
}

/// <summary>Jede Aufgabe als ihr XML, "\A\B" als A\B.xml, daneben B.lauf mit letztem Lauf und Ergebnis.</summary>
static class Speicher
{
    public static readonly string Ordner =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Aufgabenplanung");

    public const long NieGelaufen = 267011, Laeuft = 267009;   // 0x41303, 0x41301

    public static string Datei(string name) => Path.Combine(Ordner, name.TrimStart('\\') + ".xml");

    public static string Lauf(string datei) => Path.ChangeExtension(datei, ".lauf");

    public static string[] Alle() =>
        Directory.Exists(Ordner) ? Directory.GetFiles(Ordner, "*.xml", SearchOption.AllDirectories) : [];

    public static XElement? E(XContainer? x, string name) =>
        x?.Descendants().FirstOrDefault(e => e.Name.LocalName == name);

    public static bool An(XDocument x) => E(E(x, "Settings"), "Enabled")?.Value != "false";

    public static (string letzter, long ergebnis) Stand(string datei)
    {
        var z = File.Exists(Lauf(datei)) ? File.ReadAllLines(Lauf(datei)) : ["", NieGelaufen.ToString()];
        return (z[0], long.Parse(z[1]));
    }

    public static void Merken(string datei, string letzter, long ergebnis) =>
        File.WriteAllLines(Lauf(datei), [letzter, ergebnis.ToString()]);

    // Aus dem schon gelesenen Ergebnis: ein zweites Lesen könnte schon das Ende des Laufs sehen.
    public static string Status(XDocument x, long ergebnis) =>
        !An(x) ? "Disabled" : ergebnis == Laeuft ? "Running" : "Ready";
}
