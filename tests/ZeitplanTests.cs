/*
 * Tests the schedule and autostart handling through task scheduling, queried with schtasks.exe.
 * The schedule is driven through a Bruecke instead of an in-process service, because the task
 * starts the program executable itself. Taeglich sets a daily 03:00 plan for benutzerTemp. The
 * tests check that the task exists and points at Bruecke.Exe, that running it now finishes with
 * result 0 and writes a log, that the plan "aus" removes the task, and that a logon task can be
 * switched off and on through autostartSetzen.
 */
using System.Text;
using System.Text.Json.Nodes;

using static NorriRex.Kern.Tests.Umgebung;

namespace NorriRex.Kern.Tests;

/// <summary>Zeitplan und Aufgaben im Autostart, über den Ersatz der Aufgabenplanung neben den Exes.
/// Die Aufgabe startet das Programm selbst, darum läuft der Zeitplan über dessen Brücke.</summary>
public sealed class ZeitplanTests
{

    static JsonNode Taeglich(Bruecke b) =>
        D(b.Rufen("zeitplanSetzen", new { plan = new { art = "taeglich", uhrzeit = "03:00", bereiche = new[] { "benutzerTemp" } } }));

    [Fact]
    public void ZeitplanSetzenLegtAufgabeMitDemProgrammAn()
    {
        using var b = new Bruecke();
        Taeglich(b);
        var s = D(b.Rufen("zeitplanStatus"));
        Assert.True((bool)s["vorhanden"]!);
        Assert.Equal(Bruecke.Exe, (string?)s["info"]!["exe"], ignoreCase: true);
    }

    [Fact]
    public void ZeitplanJetztStartetDenHintergrundLauf()
    {
        // TMP is set to a fresh folder before the Bruecke is created.
        Environment.SetEnvironmentVariable("TMP", Umgebung.Ordner());
        using var b = new Bruecke();
        Taeglich(b);
        var log = Path.Combine(Umgebung.Daten, "zeitplan.log");
        // Deleting the log first means the "Fertig:" check can only match output from this run.
        File.Delete(log);
        // The sortable "s" format gives fixed-width ISO-style text, so the ordinal comparison
        // below agrees with time order.
        var beginn = DateTime.Now.ToString("s");
        D(b.Rufen("zeitplanJetzt"));
        JsonNode s;
        // Polls the status once a second while it reports Running, at most 60 times; s keeps the
        // last status read for the asserts.
        for (int i = 0; (string?)(s = D(b.Rufen("zeitplanStatus")))["info"]!["status"] == "Running" && i < 60; i++)
            Thread.Sleep(1000);
        Assert.Equal(0L, (long)s["info"]!["ergebnis"]!);
        Assert.True(string.CompareOrdinal((string?)s["letztes"]!["zeit"], beginn) >= 0);
        Assert.Contains("Fertig:", File.ReadAllText(log));
    }

    [Fact]
    public void ZeitplanAusEntferntDieAufgabe()
    {
        using var b = new Bruecke();
        Taeglich(b);
        D(b.Rufen("zeitplanSetzen", new { plan = new { art = "aus" } }));
        Assert.False((bool)D(b.Rufen("zeitplanStatus"))["vorhanden"]!);
        // A non-zero exit code from schtasks /Query confirms that the scheduler no longer knows
        // the task.
        Assert.NotEqual(0, Win.Ausfuehren("schtasks.exe", $"/Query /TN \"{Zeitplan.Aufgabe}\"").code);
    }

    [Fact]
    public async Task AufgabeBeimAnmeldenAusUndAn()
    {
        var xml = Path.Combine(Umgebung.Ordner(), "aufgabe.xml");
        File.WriteAllText(xml, """
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <Triggers><LogonTrigger><Enabled>true</Enabled></LogonTrigger></Triggers>
              <Actions><Exec><Command>cmd.exe</Command><Arguments>/c exit</Arguments></Exec></Actions>
            </Task>
            """, Encoding.Unicode);
        // Creates a logon-triggered task under \Lvt from the XML, whose name contains a
        // typographic apostrophe; /F replaces any existing task. The XML was written with
        // Encoding.Unicode to match its UTF-16 declaration.
        Assert.Equal(0, Win.Ausfuehren("schtasks.exe", $"/Create /TN \"\\Lvt\\Annas’ Anmeldung\" /XML \"{xml}\" /F").code);
        var d = Umgebung.Neu();
        const string id = @"aufgabe|\Lvt\Annas’ Anmeldung";   // ’ beendet in PowerShell wie ' ein Literal
        // Autostart ids for tasks are "aufgabe|" plus the task path. Single throws if the entry is
        // missing or appears twice.
        async Task<JsonNode> Eintrag() =>
            (await d.Rufen("autostartListe"))["d"]!.AsArray().Single(x => (string?)x!["id"] == id)!;

        var e = await Eintrag();
        // The listed command joins Command and Arguments with a space, the origin is aufgabe, and
        // the task starts out enabled.
        Assert.Equal(("cmd.exe /c exit", "aufgabe", true), ((string?)e["befehl"], (string?)e["ort"], (bool)e["an"]!));
        D(await d.Rufen("autostartSetzen", new { id, an = false }));
        Assert.False((bool)(await Eintrag())["an"]!);
        D(await d.Rufen("autostartSetzen", new { id, an = true }));
        Assert.True((bool)(await Eintrag())["an"]!);
    }
}
