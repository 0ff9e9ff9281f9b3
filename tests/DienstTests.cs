/*
 * Calls one service request per test through Umgebung.Neu().Rufen and checks the JSON answer, its
 * d part on success and fehler on refusal, plus real effects in the registry, settings files, temp
 * folders and logs. The tests that call Start.Main run the background cleanup and the self test as
 * the command line would. OrdnerWahlTests answers the real folder dialog by posting OK to this
 * process's visible windows until the request returns.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace NorriRex.Kern.Tests;

/// <summary>Je Aufgabe des Dienstes ein kurzer Test, über Dienst.Aufruf mit dem echten Wirt.</summary>
public sealed class DienstTests
{
    [Fact]
    public async Task StartNenntVersionBereicheUndTestzeit()
    {
        var a = (await Umgebung.Neu().Rufen("start"))["d"]!;
        Assert.Equal("0.2.7", (string?)a["version"]);
        // The areas must come in the same order as Bereich.Alle.
        Assert.Equal(Bereich.Alle.Select(b => b.Id), a["bereiche"]!.AsArray().Select(b => (string?)b!["id"]));
        Assert.Equal("test", (string?)a["lizenz"]!["art"]);
    }

    [Fact]
    public async Task StandNenntLaufwerke()
    {
        var l = (await Umgebung.Neu().Rufen("stand"))["d"]!["laufwerke"]!.AsArray();
        Assert.Contains(l, x => (bool)x!["system"]! && (long)x["gesamt"]! > 0);
    }

    [Fact]
    public async Task EinstellungSpeichertAberNichtStatistikUndMailServer()
    {
        var d = Umgebung.Neu();
        Assert.True((bool)(await d.Rufen("einstellung", new { s = "design", w = "dunkel" }))["d"]!);
        Assert.Equal("dunkel", (string?)new Einstellungen(Umgebung.Daten).Alle()["design"]);
        // Writing design returns true and lands in the settings file; statGesamt and mailServer
        // are refused with false.
        Assert.False((bool)(await d.Rufen("einstellung", new { s = "statGesamt", w = 1 }))["d"]!);
        Assert.False((bool)(await d.Rufen("einstellung", new { s = "mailServer", w = "x" }))["d"]!);
    }

    [Fact]
    public async Task EinstellungSchreibtNichtOhneLesbareSicherung()
    {
        var daten = Umgebung.Ordner();
        var bak = Path.Combine(daten, "einstellungen.json.bak");
        File.WriteAllText(bak, """{"design":"dunkel","sprache":"en"}""");
        JsonObject a;
        // The backup is locked with FileShare.None and can't be read; with the main file missing,
        // the service must refuse to write rather than create einstellungen.json without the
        // backup's values.
        using (new FileStream(bak, FileMode.Open, FileAccess.Read, FileShare.None))
            a = await Umgebung.Neu(daten).Rufen("einstellung", new { s = "design", w = "hell" });
        Assert.False((bool?)a["ok"], a.ToJsonString());
        Assert.False(File.Exists(Path.Combine(daten, "einstellungen.json")));
        // Lesbar tritt die Sicherung an die Stelle der fehlenden Hauptdatei.
        Umgebung.D(await Umgebung.Neu(daten).Rufen("einstellung", new { s = "design", w = "hell" }));
        // sprache en exists only in the backup, so finding it proves the backup was taken as the
        // base for the new file.
        Assert.Equal("en", (string?)new Einstellungen(daten).Alle()["sprache"]);
    }

    [Fact]
    public async Task LinkUndExplorerLehnenFremdesAb()
    {
        var d = Umgebung.Neu();
        Assert.Equal("Diese Adresse öffnet LANVEDOR System Cleaner nicht.", (string?)(await d.Rufen("link", new { url = "https://example.org/" }))["fehler"]);
        Assert.Equal("Ungültiger Pfad.", (string?)(await d.Rufen("explorer", new { pfad = @"a\b" }))["fehler"]);
        Assert.Equal("Diesen Ordner gibt es nicht mehr.", (string?)(await d.Rufen("explorer", new { pfad = @"C:\gibt\es\nicht" }))["fehler"]);
    }

    [Fact]
    public async Task ScannenDetailsAusschliessen()
    {
        var tmp = Umgebung.Ordner();
        // gross.tmp and klein.tmp get the 48 that jung.tmp lacks; the scan must count only those
        // two, 2 files and 1000 + 500 = 1500 bytes.
        var gross = Umgebung.Datei(Path.Combine(tmp, "gross.tmp"), 1000, 48);
        Umgebung.Datei(Path.Combine(tmp, "klein.tmp"), 500, 48);
        Umgebung.Datei(Path.Combine(tmp, "jung.tmp"), 300);
        Environment.SetEnvironmentVariable("TMP", tmp);
        var d = Umgebung.Neu();

        var s = (await d.Rufen("scannen", new { ids = new[] { "benutzerTemp" } }))["d"]![0]!;
        Assert.Equal((2L, 1500L), ((long)s["anzahl"]!, (long)s["bytes"]!));
        var det = (await d.Rufen("details", new { id = "benutzerTemp" }))["d"]!;
        // details must list gross.tmp, the larger file, first.
        Assert.Equal(gross, (string?)det["dateien"]![0]!["p"]);
        var aus = (await d.Rufen("ausschliessen", new { id = "benutzerTemp", pfade = new[] { gross } }))["d"]!;
        // Excluding gross.tmp leaves 1 file of 500 bytes and 1 excluded path.
        Assert.Equal((1L, 500L, 1L), ((long)aus["anzahl"]!, (long)aus["bytes"]!, (long)aus["ausgeschlossen"]!));
    }

    [Fact]
    public async Task GrosseUndDoppelteSuchen()
    {
        var o = Umgebung.Ordner();
        // 2 << 20 is 2,097,152 bytes, so all three files pass minMB = 1; the duplicate search must
        // return exactly one group with two of them.
        Umgebung.Datei(Path.Combine(o, "gross.bin"), 2 << 20);
        Umgebung.Datei(Path.Combine(o, "a", "kopie.bin"), 2 << 20);
        File.WriteAllBytes(Path.Combine(o, "anders.bin"), Enumerable.Repeat((byte)1, 2 << 20).ToArray());
        var d = Umgebung.Neu();

        var g = (await d.Rufen("grosseSuchen", new { ordner = o, minMB = 1 }))["d"]!;
        Assert.Equal(3, g["dateien"]!.AsArray().Count);
        var dp = (await d.Rufen("doppelteSuchen", new { ordner = o, minKB = 1 }))["d"]!["gruppen"]!.AsArray();
        Assert.Equal(2, Assert.Single(dp)!["dateien"]!.AsArray().Count);
    }

    [Fact]
    public async Task AbbrechenStopptDieSuche()
    {
        var d = Umgebung.Neu();
        // The search over C:\windows is not awaited, so abbrechen arrives while it runs; the
        // search then ends with the error Abgebrochen.
        var suche = d.Rufen("doppelteSuchen", new { ordner = @"C:\windows", minKB = 1 });
        Assert.True((bool)(await d.Rufen("abbrechen"))["d"]!);
        Assert.Equal("Abgebrochen.", (string?)(await suche)["fehler"]);
    }

    [Fact]
    public async Task InPapierkorb()
    {
        var datei = Umgebung.Datei(Path.Combine(Umgebung.Ordner(), "weg.txt"), 4096);
        var d = Umgebung.Neu();
        Assert.Equal(1L, (long)(await d.Rufen("inPapierkorb", new { pfade = new[] { datei } }))["d"]!["ok"]!);
        Assert.False(File.Exists(datei));
        var s = (await d.Rufen("scannen", new { ids = new[] { "papierkorb" } }))["d"]![0]!;
        // The checks use at least, because the recycle bin may already hold other items.
        Assert.True((long)s["anzahl"]! >= 1 && (long)s["bytes"]! >= 4096);
    }

    [Fact]
    public async Task NeustartVormerkenListeZuruecknehmen()
    {
        var datei = Umgebung.Datei(Path.Combine(Umgebung.Ordner(), "spaeter.tmp"), 10);
        var d = Umgebung.Neu();
        // Each step returns a count: one path marked for deletion at restart, then one taken back,
        // leaving the list empty.
        Assert.Equal(1, (int)(await d.Rufen("neustartVormerken", new { pfade = new[] { datei } }))["d"]!);
        Assert.Contains(datei, (await d.Rufen("neustartListe"))["d"]!.AsArray().Select(x => (string?)x));
        Assert.Equal(1, (int)(await d.Rufen("neustartZuruecknehmen"))["d"]!);
        Assert.Empty((await d.Rufen("neustartListe"))["d"]!.AsArray());
    }

    [Fact]
    public async Task AutostartDesProgramms()
    {
        var d = Umgebung.Neu();
        Assert.True((bool)(await d.Rufen("autostart", new { an = true }))["d"]!);
        // The Run value under Programm.Name must hold the process path in quotes; the answer
        // mirrors the requested state, false when switched off.
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal("\"" + Environment.ProcessPath + "\"", k!.GetValue(Programm.Name));
        Assert.False((bool)(await d.Rufen("autostart", new { an = false }))["d"]!);
    }

    [Fact]
    public async Task AutostartListeUndSetzen()
    {
        // A Run entry whose program does not exist must be listed as switched on and as missing.
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            k.SetValue("LvtProbe", @"C:\probe\probe.exe /leise");
        var d = Umgebung.Neu();
        var e = (await d.Rufen("autostartListe"))["d"]!.AsArray().Single(x => (string?)x!["name"] == "LvtProbe")!;
        Assert.True((bool)e["an"]! && (bool)e["fehlt"]!);
        byte Zustand()
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run");
            return ((byte[])k!.GetValue("LvtProbe")!)[0];
        }
        // autostartSetzen writes the StartupApproved\Run value, whose first byte must be 3 when
        // off and 2 when on.
        await d.Rufen("autostartSetzen", new { id = (string?)e["id"], an = false });
        Assert.Equal(3, Zustand());
        await d.Rufen("autostartSetzen", new { id = (string?)e["id"], an = true });
        Assert.Equal(2, Zustand());
    }

    [Fact]
    public async Task ResteSuchenFindetVerwaistenOrdner()
    {
        var rest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Vergessenes Werkzeug");
        // The only file in the left-over folder has 2048 bytes, which must be the folder's
        // reported size b.
        Umgebung.Datei(Path.Combine(rest, "daten.bin"), 2048, 40 * 24);
        var r = (await Umgebung.Neu().Rufen("resteSuchen"))["d"]!["reste"]!.AsArray();
        Assert.Equal(2048L, (long)r.Single(x => (string?)x!["p"] == rest)!["b"]!);
    }

    [Fact]
    public async Task LizenzBleibtOhneServerInDerTestzeit()
    {
        var d = Umgebung.Neu();
        Assert.Equal("test", (string?)(await d.Rufen("lizenz"))["d"]!["art"]);
        // A made-up token is refused, and removing and re-checking leave the art at test.
        Assert.Equal("Der Token ist nicht gültig.", (string?)(await d.Rufen("lizenzAktivieren", new { token = "LANVEDOR-1234" }))["fehler"]);
        Assert.Equal("", (string?)(await d.Rufen("lizenzEntfernen"))["d"]!["token"]);
        Assert.Equal("test", (string?)(await d.Rufen("lizenzPruefen"))["d"]!["art"]);
    }

    [Fact]
    public async Task HintergrundLaufSchreibtStandUndProtokoll()
    {
        // Stores a schedule with art aus that still names benutzerTemp; the --aufraeumen run must
        // then exit 0, record freed bytes in zeitplanLetztes and log its start to zeitplan.log.
        await Umgebung.Neu().Rufen("einstellung", new { s = "zeitplan", w = new JsonObject { ["art"] = "aus", ["bereiche"] = new JsonArray("benutzerTemp") } });
        Environment.SetEnvironmentVariable("TMP", Umgebung.Ordner());
        Assert.Equal(0, Start.Main(["--aufraeumen"]));
        Assert.NotNull(new Einstellungen(Umgebung.Daten).Alle()["zeitplanLetztes"]!["frei"]);
        Assert.Contains("Hintergrund-Lauf gestartet", File.ReadAllText(Path.Combine(Umgebung.Daten, "zeitplan.log")));
    }

    [Fact]
    public void SelbsttestBestehtBisAufDieJunctions()
    {
        var o = Umgebung.Ordner();
        // Exit code 1 goes with the two junction failures, the only FEHLER lines allowed in the
        // log named after version 0.2.7.
        Assert.Equal(1, Start.Main(["--selbsttest", o]));
        var fehler = File.ReadAllLines(Path.Combine(o, "NorriRex-Selbsttest-0.2.7.log")).Where(z => z.StartsWith("FEHLER"));
        Assert.Equal(["FEHLER Junction angelegt", "FEHLER Junction selbst nicht gelöscht"], fehler);
    }
}

/// <summary>Die Ordnerwahl zeigt unter Xvfb den echten Dialog; der Test bestätigt ihn mit OK.</summary>
public sealed class OrdnerWahlTests
{
    delegate bool Fenster(nint h, nint l);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool EnumWindows(Fenster f, nint l);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint h);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool PostMessage(nint h, uint m, nint w, nint l);

    [Fact]
    public async Task OrdnerWaehlenGibtDenGewaehltenOrdner()
    {
        var o = Umgebung.Ordner();
        // Runs the request on a pool thread, since the dialog blocks it until closed, while this
        // loop looks for the window.
        var wahl = Task.Run(() => Umgebung.Neu().Rufen("ordnerWaehlen", new { vorschlag = o }));
        // Tries every 200 ms, at most 100 times, about 20 seconds, and stops once the request has
        // finished.
        for (int i = 0; i < 100 && !wahl.IsCompleted; i++)
        {
            await Task.Delay(200);
            EnumWindows((h, _) =>
            {
                GetWindowThreadProcessId(h, out var pid);
                if (pid == Environment.ProcessId && IsWindowVisible(h)) PostMessage(h, 0x0111, 1, 0);   // WM_COMMAND, IDOK
                return true;
            }, 0);
        }
        // Confirming with OK must return the folder passed as vorschlag.
        Assert.Equal(o, (string?)(await wahl)["d"]);
    }
}
