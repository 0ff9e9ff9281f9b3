/*
 * Each test prepares files, a Firefox database, the recycle bin or a license file, creates a
 * service with Umgebung.Neu and sends requests through Rufen, scanning an area before aufraeumen
 * cleans it. The asserts read freed bytes, locked files and per-area counts from the answer, then
 * check the disk or the database directly.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace NorriRex.Kern.Tests;

/// <summary>Das Aufräumen über die Anfrage aufraeumen nach scannen.</summary>
public sealed class AufraeumenTests
{
    /// <summary>
    /// Scans first so that aufraeumen works on a fresh result for the same id, then unwraps the
    /// cleanup answer with Umgebung.D.
    /// </summary>
    static async Task<JsonNode> Aufraeumen(Dienst d, string id)
    {
        await d.Rufen("scannen", new { ids = new[] { id } });
        return Umgebung.D(await d.Rufen("aufraeumen", new { ids = new[] { id } }));
    }

    [Fact]
    public async Task BenutzerTempWieImSelbsttest()
    {
        var tmp = Umgebung.Ordner();
        string P(string n) => Path.Combine(tmp, n);
        // Expected freed bytes 1350 = alt1.tmp 1000 + alt3.tmp 300 + nurlesen.tmp 50, read-only or
        // not; aus.log is excluded, gesperrt.tmp stays locked, and neu.tmp lacks the 48 the others
        // get.
        Umgebung.Datei(P("alt1.tmp"), 1000, 48);
        Umgebung.Datei(P(@"a\b\alt3.tmp"), 300, 48);
        // Backdated only after alt3.tmp was written, since creating it changes the folders' write
        // time; the test then expects both a and a\b removed (ordner = 2).
        Directory.SetLastWriteTime(P(@"a\b"), DateTime.Now.AddHours(-48));
        Directory.SetLastWriteTime(P("a"), DateTime.Now.AddHours(-48));
        Umgebung.Datei(P("aus.log"), 200, 48);
        Umgebung.Datei(P("neu.tmp"), 100);
        File.SetAttributes(Umgebung.Datei(P("nurlesen.tmp"), 50, 48), FileAttributes.ReadOnly);
        Umgebung.Datei(P("gesperrt.tmp"), 20, 48);
        Environment.SetEnvironmentVariable("TMP", tmp);
        var d = Umgebung.Neu();

        await d.Rufen("scannen", new { ids = new[] { "benutzerTemp" } });
        await d.Rufen("ausschliessen", new { id = "benutzerTemp", pfade = new[] { P("aus.log") } });
        JsonNode r;
        // FileShare.None keeps gesperrt.tmp locked for the whole aufraeumen call, so it must come
        // back in the gesperrt list instead of being deleted.
        using (new FileStream(P("gesperrt.tmp"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            r = (await d.Rufen("aufraeumen", new { ids = new[] { "benutzerTemp" } }))["d"]!;

        Assert.Equal(1350L, (long)r["frei"]!);
        Assert.Equal(P("gesperrt.tmp"), (string?)r["gesperrt"]![0]!["p"]);
        Assert.Equal(2L, (long)r["bereiche"]![0]!["ordner"]!);
        Assert.Equal(["aus.log", "gesperrt.tmp", "neu.tmp"], Directory.GetFileSystemEntries(tmp).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task AusschlussBleibtBeimNeuenScanVorDemAufraeumen()
    {
        var tmp = Umgebung.Ordner();
        var aus = Umgebung.Datei(Path.Combine(tmp, "aus.tmp"), 200, 48);
        Environment.SetEnvironmentVariable("TMP", tmp);
        var d = Umgebung.Neu();
        await d.Rufen("scannen", new { ids = new[] { "benutzerTemp" } });
        await d.Rufen("ausschliessen", new { id = "benutzerTemp", pfade = new[] { aus } });
        // Über eine halbe Stunde nach dem Scan: aufraeumen scannt neu.
        var funde = (Dictionary<string, Ergebnis>)typeof(Dienst).GetField("funde", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(d)!;
        funde["benutzerTemp"].Zeit = DateTime.Now.AddMinutes(-31);
        Assert.Equal(0L, (long)Umgebung.D(await d.Rufen("aufraeumen", new { ids = new[] { "benutzerTemp" } }))["frei"]!);
        Assert.True(File.Exists(aus));
    }

    [Fact]
    public async Task FirefoxVerlaufGeleertLesezeichenBleibt()
    {
        var prof = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox\Profiles\lvt.default");
        Directory.CreateDirectory(prof);
        var places = Path.Combine(prof, "places.sqlite");
        // Pooling = false lets disposing the connection release places.sqlite, so the service can
        // open and change the file afterwards.
        var verbindung = new SqliteConnectionStringBuilder { DataSource = places, Pooling = false }.ToString();
        using (var db = new SqliteConnection(verbindung))
        {
            db.Open();
            using var c = db.CreateCommand();
            // Place 1 has foreign_count 1 and two visits, place 2 none and one visit; after
            // cleanup all visits must be gone and only place 1 left.
            c.CommandText = """
                CREATE TABLE moz_places (id INTEGER PRIMARY KEY, url TEXT, foreign_count INTEGER, visit_count INTEGER, last_visit_date INTEGER);
                CREATE TABLE moz_historyvisits (id INTEGER PRIMARY KEY, place_id INTEGER, visit_date INTEGER);
                INSERT INTO moz_places VALUES (1, 'https://lesezeichen.example/', 1, 3, 1), (2, 'https://besucht.example/', 0, 1, 1);
                INSERT INTO moz_historyvisits (place_id, visit_date) VALUES (1, 1), (1, 2), (2, 3);
                """;
            c.ExecuteNonQuery();
        }
        var d = Umgebung.Neu();
        await d.Rufen("einstellung", new { s = "optionen", w = new JsonObject { ["browserFirefox"] = new JsonObject { ["verlauf"] = true } } });

        await Aufraeumen(d, "browserFirefox");
        using var pruef = new SqliteConnection(verbindung);
        pruef.Open();
        using var q = pruef.CreateCommand();
        q.CommandText = "SELECT (SELECT COUNT(*) FROM moz_historyvisits) || '|' || (SELECT group_concat(url) FROM moz_places)";
        Assert.Equal("0|https://lesezeichen.example/", (string?)q.ExecuteScalar());
    }

    [Fact]
    public async Task PapierkorbWirdGeleert()
    {
        var d = Umgebung.Neu();
        await d.Rufen("inPapierkorb", new { pfade = new[] { Umgebung.Datei(Path.Combine(Umgebung.Ordner(), "weg.txt"), 4096) } });
        var s = (await d.Rufen("scannen", new { ids = new[] { "papierkorb" } }))["d"]![0]!;
        // The freed bytes must equal what the scan reported, and a second scan must find the bin
        // empty.
        Assert.Equal((long)s["bytes"]!, (long)(await Aufraeumen(d, "papierkorb"))["frei"]!);
        Assert.Equal(0L, (long)(await d.Rufen("scannen", new { ids = new[] { "papierkorb" } }))["d"]![0]!["anzahl"]!);
    }

    [Fact]
    public async Task KomponentenUeberDism()
    {
        var r = (await Aufraeumen(Umgebung.Neu(), "komponenten"))["bereiche"]![0]!;
        Assert.Equal((0L, null), ((long)r["fehler"]!, (string?)r["hinweis"]));
    }

    [Fact]
    public async Task AbgelaufeneTestzeitSperrtAufraeumen()
    {
        // Lizenz.RegistryErsatz is static and shared by all tests, hence the reset in finally; the
        // first start written here lies 30 days back, which must lock cleanup with GESPERRT.
        Lizenz.RegistryErsatz = Path.Combine(Umgebung.Ordner(), "erststart.txt");
        try
        {
            File.WriteAllText(Lizenz.RegistryErsatz, DateTimeOffset.UtcNow.AddDays(-30).ToString("o"));
            var d = Umgebung.Neu(Umgebung.Ordner());
            Assert.Equal("GESPERRT", (string?)(await d.Rufen("aufraeumen", new { ids = new[] { "benutzerTemp" } }))["fehler"]);
        }
        finally { Lizenz.RegistryErsatz = null!; }
    }
}
