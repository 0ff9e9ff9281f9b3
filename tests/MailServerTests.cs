/*
 * Tests the lanvedorMailServer area against a test mail server whose address comes from
 * LANVEDOR_MAILSERVER. Each test creates a service in its own fresh folder. A successful
 * mailServerTesten call both checks the credentials and leaves the server set up, and the
 * following einstellung call turns on spam and trash cleanup with an age of 7. Scans, per-folder
 * details, cleanup and removal are then checked against fixed counts and byte totals.
 */
using System.Text.Json.Nodes;

using static NorriRex.Kern.Tests.Umgebung;

namespace NorriRex.Kern.Tests;

/// <summary>Issue 6: lanvedorMailServer gegen den Ersatz-Server (LANVEDOR_MAILSERVER, Daten aus daten/mailserver.json).</summary>
public sealed class MailServerTests
{
    /// <summary>
    /// An unset variable yields an empty address, which is passed on unchanged.
    /// </summary>
    static readonly string Adresse = Environment.GetEnvironmentVariable("LANVEDOR_MAILSERVER") ?? "";
    static readonly string[] Ids = { "lanvedorMailServer" };


    static Task<JsonObject> Testen(Dienst d, string benutzer, string kennwort)
        => d.Rufen("mailServerTesten", new { adresse = Adresse, benutzer, kennwort });

    static async Task<Dienst> Eingerichtet(string benutzer, string kennwort)
    {
        var d = Umgebung.Neu(Umgebung.Ordner());
        D(await Testen(d, benutzer, kennwort));
        // Options enable the spam and papierkorb folders with alter 7, which the scan uses to
        // split messages into old and younger.
        D(await d.Rufen("einstellung", new { s = "optionen", w = new { lanvedorMailServer = new { spam = true, papierkorb = true, alter = 7 } } }));
        return d;
    }

    [Fact]
    public async Task FalschesKennwortAbgelehnt()
    {
        var a = await Testen(Umgebung.Neu(Umgebung.Ordner()), "anna", "falsch");
        Assert.False((bool?)a["ok"]);
        Assert.Equal("Benutzername oder Kennwort ist falsch.", (string?)a["fehler"]);
    }

    [Fact]
    public async Task RichtigesKennwortRichtetEin()
    {
        var d = Umgebung.Neu(Umgebung.Ordner());
        var a = D(await Testen(d, "anna", "Geheim-1"));
        // The setup response lists every account address found for this user, in the server's
        // order.
        Assert.Equal(new[] { "anna@beispiel.test", "info@beispiel.test" }, a["konten"]!.AsArray().Select(k => (string?)k));
        var s = D(await d.Rufen("mailServer"));
        Assert.True((bool?)s["eingerichtet"]);
        // Neither response may echo the password in any field.
        Assert.DoesNotContain("Geheim-1", s.ToJsonString() + a.ToJsonString());
    }

    [Fact]
    public async Task ScannenZaehltAlteUndJuengere()
    {
        var e = D(await (await Eingerichtet("anna", "Geheim-1")).Rufen("scannen", new { ids = Ids }))[0]!;
        // For this user the server holds four old messages totalling 10500 bytes and two younger
        // ones.
        Assert.Equal(4, (long?)e["anzahl"]);
        Assert.Equal(10500, (long?)e["bytes"]);
        Assert.Equal(2, (long?)e["juenger"]);
    }

    [Fact]
    public async Task DetailsJeOrdner()
    {
        var d = await Eingerichtet("anna", "Geheim-1");
        D(await d.Rufen("scannen", new { ids = Ids }));
        var f = D(await d.Rufen("details", new { id = Ids[0] }))["dateien"]!.AsArray();
        // Details return one entry per folder, labelled as address › folder, spanning both
        // accounts that setup returned.
        Assert.Equal(new[] { "anna@beispiel.test › Spam", "anna@beispiel.test › Papierkorb", "info@beispiel.test › Junk" },
            f.Select(x => (string?)x!["p"]));
    }

    [Fact]
    public async Task AufraeumenLoeschtNurAlte()
    {
        // Uses the second user, whose two old messages add up to 3000 bytes and whose one younger
        // message must survive cleanup.
        var d = await Eingerichtet("bert", "Anders-2");
        D(await d.Rufen("scannen", new { ids = Ids }));
        var a = D(await d.Rufen("aufraeumen", new { ids = Ids }));
        Assert.Equal(2, (long?)a["dateien"]);
        Assert.Equal(3000, (long?)a["frei"]);
        var e = D(await d.Rufen("scannen", new { ids = Ids }))[0]!;
        Assert.Equal(0, (long?)e["anzahl"]);
        Assert.Equal(1, (long?)e["juenger"]);
    }

    [Fact]
    public async Task EntfernenLaesstUneingerichtet()
    {
        var d = await Eingerichtet("anna", "Geheim-1");
        // After removal the setup flag is false, and a scan returns the nichtEingerichtet hint
        // instead of counts.
        Assert.False((bool?)D(await d.Rufen("mailServerEntfernen"))["eingerichtet"]);
        Assert.Equal("nichtEingerichtet", (string?)D(await d.Rufen("scannen", new { ids = Ids }))[0]!["hinweis"]);
    }
}
