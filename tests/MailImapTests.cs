/*
 * Exercises the lanvedorMail area against a local IMAP server on the port given by
 * LANVEDOR_IMAP_PORT, using MailKit directly to seed and inspect the mailboxes. The constructor
 * points GLXMAIL_DATEN at a fresh folder, writes the account file, empties INBOX, Junk and Trash,
 * and appends six messages with back-dated internal dates, so every test starts from the same
 * mailbox state. Dispose clears the variable again. The tests then call the service's start,
 * scannen and aufraeumen commands and compare the counts with that seeded state.
 */
using System.Text;
using System.Text.Json.Nodes;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

using static NorriRex.Kern.Tests.Umgebung;

namespace NorriRex.Kern.Tests;

/// <summary>Issue 7: lanvedorMail gegen Dovecot (LANVEDOR_IMAP_PORT, Benutzer test, Kennwort Geheim-1).</summary>
public sealed class MailImapTests : IDisposable
{
    /// <summary>
    /// When the variable is unset, the port falls back to 0.
    /// </summary>
    static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("LANVEDOR_IMAP_PORT") ?? "0");
    static readonly string[] Ids = { "lanvedorMail" };
    readonly string daten = Umgebung.Ordner();


    static ImapClient Imap()
    {
        var c = new ImapClient();
        // Plain connection to loopback without TLS, authenticated as the same user that the
        // account file names for every account.
        c.Connect("127.0.0.1", Port, SecureSocketOptions.None);
        c.Authenticate("test", "Geheim-1");
        return c;
    }

    // Jeder Test beginnt mit Junk: 30, 20, 1 Tag alt; Trash: 40, 0 Tage; INBOX: 30 Tage.
    public MailImapTests()
    {
        Environment.SetEnvironmentVariable("GLXMAIL_DATEN", daten);
        Konten("Geheim-1");
        using var c = Imap();
        foreach (var n in new[] { "INBOX", "Junk", "Trash" })
        {
            var f = c.GetFolder(n);
            f.Open(FolderAccess.ReadWrite);
            // Flagging every UID as deleted and then expunging empties the folder; folders that
            // are already empty are skipped.
            if (f.Count > 0) { f.AddFlags(UniqueIdRange.All, MessageFlags.Deleted, true); f.Expunge(); }
            f.Close();
        }
        // Each pair is a folder and an age in days, and the append date is now minus that age, so
        // ("Junk", 30) gets an internal date 30 days back. The scan tests expect Junk 30, Junk 20
        // and Trash 40 to count as old (3), Junk 1 and Trash 0 as younger (2), and INBOX to stay
        // out of both counts.
        foreach (var (n, tage) in new[] { ("Junk", 30), ("Junk", 20), ("Junk", 1), ("Trash", 40), ("Trash", 0), ("INBOX", 30) })
        {
            var m = new MimeMessage(new[] { new MailboxAddress("", "a@beispiel.test") }, new[] { new MailboxAddress("", "test@beispiel.test") },
                "Test", new TextPart("plain") { Text = "Hallo" });
            c.GetFolder(n).Append(m, MessageFlags.None, DateTimeOffset.Now.AddDays(-tage));
        }
    }

    public void Dispose() => Environment.SetEnvironmentVariable("GLXMAIL_DATEN", null);

    /// <summary>Je Kennwort ein Konto konto0@…, konto1@… für den Benutzer test.</summary>
    void Konten(params string[] kennwoerter) => File.WriteAllText(Path.Combine(daten, "konten.json"),
        new JsonArray(kennwoerter.Select((k, i) => (JsonNode)new JsonObject
        {
            // Entry i gets id "k"+i and address konto{i}@beispiel.test, and every entry points at
            // the same host, port and user. The kennwort field is "test:" followed by the Base64
            // of the password's UTF-8 bytes, so Konten("Geheim-1", "falsch") gives the second
            // account the wrong password.
            ["id"] = "k" + i, ["name"] = "Test", ["adresse"] = $"konto{i}@beispiel.test",
            ["eingang"] = new JsonObject { ["host"] = "127.0.0.1", ["port"] = Port, ["sicher"] = "keine", ["benutzer"] = "test" },
            ["kennwort"] = "test:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(k)),
        }).ToArray()).ToJsonString());

    [Fact]
    public async Task StartZeigtVorhanden()
    {
        var b = D(await Umgebung.Neu(Umgebung.Ordner()).Rufen("start"))["bereiche"]!.AsArray();
        Assert.True((bool?)b.First(x => (string?)x!["id"] == Ids[0])!["vorhanden"]);
    }

    [Fact]
    public async Task ScannenZaehltAlte()
    {
        var e = D(await Umgebung.Neu(Umgebung.Ordner()).Rufen("scannen", new { ids = Ids }))[0]!;
        Assert.Equal(3, (long?)e["anzahl"]);
        Assert.Equal(2, (long?)e["juenger"]);
    }

    [Fact]
    public async Task AufraeumenLoeschtNurAlte()
    {
        var d = Umgebung.Neu(Umgebung.Ordner());
        D(await d.Rufen("scannen", new { ids = Ids }));
        // Cleanup reports the 3 old messages as removed. Afterwards each folder holds exactly one
        // message: the untouched INBOX message plus the young Junk and Trash ones. Status
        // refreshes Count without opening the folder.
        Assert.Equal(3, (long?)D(await d.Rufen("aufraeumen", new { ids = Ids }))["dateien"]);
        using (var c = Imap())
            Assert.Equal(new[] { 1, 1, 1 }, new[] { "INBOX", "Junk", "Trash" }.Select(n =>
                { var f = c.GetFolder(n); f.Status(StatusItems.Count); return f.Count; }));
        // A fresh scan finds no old messages left, while the two younger ones are still counted.
        var e = D(await d.Rufen("scannen", new { ids = Ids }))[0]!;
        Assert.Equal(0, (long?)e["anzahl"]);
        Assert.Equal(2, (long?)e["juenger"]);
    }

    [Fact]
    public async Task FalschesKennwortNurHinweis()
    {
        // Replaces the account file written by the constructor with one holding a second account
        // that the server refuses. The scan still counts the three old messages through the first
        // account and reports the refusal as a hint naming konto1.
        Konten("Geheim-1", "falsch");
        var e = D(await Umgebung.Neu(Umgebung.Ordner()).Rufen("scannen", new { ids = Ids }))[0]!;
        Assert.Equal(3, (long?)e["anzahl"]);
        Assert.Equal("konto1@beispiel.test: Anmeldung abgelehnt", (string?)e["hinweis"]);
    }
}
