using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorriRex.Kern.Tests;

/// <summary>Der Dienst mit dem echten Wirt auf dem Datenordner des Test-Prefix.</summary>
static class Umgebung
{
    public static readonly string Daten =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Programm.Name);

    public static Dienst Neu(string? daten = null)
    {
        // Der Lizenzserver ist hier nicht zu haben; sein Ersatz lehnt immer ab.
        Lizenz.Ersatz = (_, _) => Task.FromResult((403, new JsonObject { ["gueltig"] = false, ["grund"] = "Der Token ist nicht gültig." }, (string)null!));
        Directory.CreateDirectory(daten ??= Daten);
        return new Dienst(daten, new Wirt());
    }

    /// <summary>Eine Anfrage, wie der Bildschirm sie schickt; zurück kommt die ganze Antwort.</summary>
    public static async Task<JsonObject> Rufen(this Dienst d, string m, object? p = null)
        => (JsonObject)JsonNode.Parse(await d.Aufruf(JsonSerializer.Serialize(new { id = 1, m, p })))!;

    /// <summary>Die Daten einer Antwort, die gelingen muss.</summary>
    public static JsonNode D(JsonObject a)
    {
        Assert.True((bool?)a["ok"], a.ToJsonString());
        return a["d"]!;
    }

    /// <summary>Ein frischer Ordner unter TEMP; TMP richten die Tests selbst auf ihre Ordner.</summary>
    public static string Ordner()
    {
        var o = Path.Combine(Environment.GetEnvironmentVariable("TEMP")!, "lvt-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(o);
        return o;
    }

    /// <summary>Eine Datei mit n Bytes, zuletzt vor stunden Stunden geschrieben.</summary>
    public static string Datei(string pfad, int n, double stunden = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        File.WriteAllBytes(pfad, new byte[n]);
        File.SetLastWriteTime(pfad, DateTime.Now.AddHours(-stunden));
        return pfad;
    }
}

/// <summary>Das veröffentlichte Programm, über seine Brücke gesteuert.</summary>
sealed class Bruecke : IDisposable
{
    public static readonly string Exe = Environment.GetEnvironmentVariable("LANVEDOR_APP") ?? "";
    private readonly Process p;
    private int id;

    public Bruecke() => p = Process.Start(new ProcessStartInfo(Exe)
        { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false })!;

    public JsonObject Rufen(string m, object? par = null)
    {
        var n = ++id;
        p.StandardInput.WriteLine(JsonSerializer.Serialize(new { id = n, m, p = par }));
        // Ereignisse stehen dazwischen; gesucht ist die Antwort mit dieser id.
        while (p.StandardOutput.ReadLine() is { } z)
            if (JsonNode.Parse(z) is JsonObject o && (long?)o["id"] == n) return o;
        throw new Exception("Das Programm hat sich beendet.");
    }

    public void Dispose()
    {
        p.StandardInput.Close();
        if (!p.WaitForExit(30000)) p.Kill();
        p.Dispose();
    }
}
