using System.Text.Json.Nodes;

namespace NorriRex.Kern;

/// <summary>Ein Ort, an dem sich zusammenrechnen lässt, was aufräumbar ist.</summary>
public sealed record Quelle(
    string Ordner,
    string Muster = "*",
    bool Unterordner = true,
    double MinAlterStunden = 0,
    bool LeereOrdnerWeg = true);

/// <summary>Eine aufräumbare Datei.</summary>
public readonly record struct Fund(string Pfad, long Groesse, DateTime Geaendert);

/// <summary>Ergebnis einer Sichtung je Gegenstand: Größe und Anzahl dessen, was sich aufräumen lässt.</summary>
public sealed class Ergebnis
{
    public string Id = "";
    public bool Vorhanden = true;
    public long Bytes, Anzahl;
    public bool AdminFehlt, Unbekannt;
    public string? Hinweis;
    public List<Fund> Dateien = new();
    /// <summary>
    /// Compared ignoring case, so paths that differ only in letter case count once.
    /// </summary>
    public HashSet<string> Verlauf = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, MailOrdner> Mails = new();
    public List<(string pfad, DateTime alt, double stunden)> Ordner = new();
    /// <summary>
    /// Also compared ignoring case.
    /// </summary>
    public HashSet<string> Ausgeschlossen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Local time, unlike the UTC timestamp written for switched-off startup entries.
    /// </summary>
    public DateTime Zeit = DateTime.Now;     // wann die Sichtung war
    public long Juenger;                     // wie viele Dateien jünger als die Schonfrist sind
}

/// <summary>Ergebnis eines Aufräumens.</summary>
public sealed class Reinigung
{
    public string Id = "";
    public long Frei, Dateien, Ordner, Fehler;
    public bool Neustart;
    public string? Hinweis;
    public List<Fund> Gesperrt = new();
}
