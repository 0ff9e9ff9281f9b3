using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace NorriRex.Kern;

/// <summary>
/// Das Update: prüfen, laden und starten. Geladen wird nur, was eine vom Hersteller signierte
/// Versionsangabe nennt, samt ihrer Prüfsumme.
/// </summary>
public sealed class Aktualisierung
{
    private readonly Lizenz lizenz;

    private static readonly HttpClient Netz = new() { Timeout = TimeSpan.FromMinutes(10) };

    public Aktualisierung(Lizenz lizenz) => this.lizenz = lizenz;

    /// <summary>Ist die Version neu höher als alt? Ein Teil, der keine Zahl ist, zählt als 0.</summary>
    public static bool Neuer(string neu, string alt)
    {
        long[] Teile(string v) => v.Trim().Split('.').Select(t => long.TryParse(t, out var n) ? n : 0).ToArray();
        var a = Teile(neu);
        var b = Teile(alt);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            long x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    /// <summary>Lädt das Update in den Temp-Ordner und gibt den Pfad der geprüften Datei zurück.</summary>
    public async Task<(bool, string hinweis, string datei)> Holen(Action<long, long> fortschritt)
    {
        var (nutzlast, signatur) = lizenz.VersionsAuskunft();
        if (!Lizenz.SignaturPruefen(nutzlast, signatur))
            return (false, "Es liegt keine signierte Versionsangabe vor. Bitte zuerst nach Updates suchen.", "");
        var angabe = JsonNode.Parse(nutzlast) as JsonObject ?? new JsonObject();
        var version = (string?)angabe["version"] ?? "";
        if ((string?)angabe["produkt"] != Programm.Produkt)
            return (false, "Die Versionsangabe gilt nicht für LANVEDOR System Cleaner.", "");
        if (!Neuer(version, Programm.Version)) return (false, "Es gibt keine neuere Version.", "");
        var name = Path.GetFileName((string?)angabe["datei"] ?? "");
        var summe = ((string?)angabe["sha256"] ?? "").ToLowerInvariant();
        if (name == "" || summe == "") return (false, "Die Versionsangabe nennt keine Datei.", "");

        // Mit aktiver Lizenz nennt der Server die Adresse, sonst liegt die Datei im öffentlichen Ordner.
        var adresse = Programm.Ordner + Uri.EscapeDataString(name);
        if (lizenz.UpdateParameter() is { } p)
        {
            var (status, daten, netz) = await Lizenz.AnfrageIntern("/wp-json/lanvedor/v1/update",
                new { p.produkt, p.token, p.rechner, version });
            if (netz is not null) return (false, netz, "");
            if (status != 200 || (string?)daten?["downloadUrl"] is not { Length: > 0 } url)
                return (false, (string?)daten?["grund"] ?? "Der Server gibt das Update nicht frei.", "");
            adresse = url;
        }

        var ziel = Path.Combine(Path.GetTempPath(), name);
        // Die Prüfsumme wächst beim Laden mit, die Datei wird dafür nicht noch einmal gelesen.
        using var pruefsumme = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            using var antwort = await Netz.GetAsync(adresse, HttpCompletionOption.ResponseHeadersRead);
            antwort.EnsureSuccessStatusCode();
            long gesamt = antwort.Content.Headers.ContentLength ?? 0, geladen = 0;
            await using var quelle = await antwort.Content.ReadAsStreamAsync();
            await using var aus = File.Create(ziel);
            var puffer = new byte[81920];
            for (int n; (n = await quelle.ReadAsync(puffer)) > 0;)
            {
                await aus.WriteAsync(puffer.AsMemory(0, n));
                pruefsumme.AppendData(puffer, 0, n);
                fortschritt(geladen += n, gesamt);
            }
        }
        catch (Exception x) { return (false, "Das Update ließ sich nicht laden: " + x.Message, ""); }

        if (Convert.ToHexString(pruefsumme.GetHashAndReset()).ToLowerInvariant() == summe) return (true, "", ziel);
        File.Delete(ziel);
        return (false, "Die geladene Datei ist beschädigt. Bitte noch einmal laden.", "");
    }

    /// <summary>Startet das geladene Setup.</summary>
    public (bool, string hinweis) Starten(string datei)
    {
        if (!File.Exists(datei)) return (false, "Die geladene Datei fehlt. Bitte das Update neu laden.");
        try
        {
            Process.Start(new ProcessStartInfo(datei) { UseShellExecute = true })?.Dispose();
            return (true, "");
        }
        catch (Exception x) { return (false, "Das Update ließ sich nicht starten: " + x.Message); }
    }
}
