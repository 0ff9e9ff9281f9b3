/*
 * Runs an end-to-end self-test of the cleaner in a scratch folder and returns an exit code: 0 when
 * every check passed, 1 on any failure, 3 when a drive root was given. Laufen builds a data tree
 * with old, young, locked and read-only files plus a junction. It then runs a Bereich search and
 * cleanup, a settings exclusion, optional marking for deletion at reboot, the duplicate and
 * large-file searches and a recycle-bin move. Every check goes through Pruefe, which counts it and
 * logs an OK or FEHLER line. The finally block removes the test data and settings file, and the
 * log is then saved and printed.
 */
namespace NorriRex.Kern;

using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

/// <summary>
/// Prüft das Suchen und Aufräumen, die Ausnahmen, das Vormerken für den
/// Neustart, die Suche nach doppelten und großen Dateien und den Papierkorb
/// gegen einen Testordner.
///
/// Der Testordner wird im angegebenen Ordner angelegt, nie im Wurzelverzeichnis
/// eines Laufwerks, und am Ende wieder entfernt.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Selbsttest
{
    public static int Laufen(string ordner)
    {
        var log = new StringBuilder();
        int ok = 0, fehler = 0;
        // Pruefe increments either ok or fehler and appends one aligned line, adding info in
        // parentheses only when it is not empty.
        void Pruefe(string name, bool bed, string info = "") { if (bed) ok++; else fehler++; log.AppendLine((bed ? "OK     " : "FEHLER ") + name + (info != "" ? "  (" + info + ")" : "")); }

        ordner = Path.GetFullPath(ordner.Trim());
        // The path is made absolute first; for D:\ both sides trim to D:, so the run returns 3
        // before anything is created or deleted.
        if (Path.GetPathRoot(ordner)!.TrimEnd('\\') == ordner.TrimEnd('\\'))
        {
            Console.Error.WriteLine("Bitte einen Unterordner angeben, nicht das ganze Laufwerk.");
            return 3;
        }
        string daten = Path.Combine(ordner, "daten");
        string protokoll = Path.Combine(ordner, $"NorriRex-Selbsttest-{Programm.Version}.log");

        log.AppendLine($"LANVEDOR System Cleaner {Programm.Version} Selbsttest {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
        log.AppendLine($"Ordner: {ordner}   Admin: {Win.IstAdmin()}");
        FileStream? sperre = null;
        try
        {
            // A daten folder left from a previous run is removed, so the expected counts below
            // start from a known state.
            if (Directory.Exists(daten)) Directory.Delete(daten, true);
            string muell = Path.Combine(daten, "muell");
            string tief = Path.Combine(muell, "a", "b");
            string ziel = Path.Combine(daten, "ziel_nicht_loeschen");
            Directory.CreateDirectory(tief);
            Directory.CreateDirectory(ziel);
            // Files stamped with alt are the ones the search should find; neu.tmp keeps the
            // current time and must stay out of the results.
            var alt = DateTime.Now.AddDays(-3);

            // Vier alte Dateien, eine junge, eine gesperrte, eine schreibgeschützte.
            static void Datei(string p, int kb, DateTime? zeit = null) { File.WriteAllBytes(p, Enumerable.Repeat((byte)(p.Length % 251), kb * 1024).ToArray()); if (zeit is { } z) { File.SetLastWriteTime(p, z); File.SetCreationTime(p, z); } }
            Datei(Path.Combine(muell, "alt1.tmp"), 100, alt);
            Datei(Path.Combine(muell, "alt2.log"), 50, alt);
            Datei(Path.Combine(tief, "alt3.tmp"), 30, alt);
            Datei(Path.Combine(muell, "neu.tmp"), 20);
            Datei(Path.Combine(muell, "gesperrt.tmp"), 10, alt);
            string nurlesen = Path.Combine(muell, "nurlesen.tmp");
            Datei(nurlesen, 5, alt);
            File.SetAttributes(nurlesen, FileAttributes.ReadOnly);
            Datei(Path.Combine(ziel, "wichtig.txt"), 5, alt);
            Directory.SetCreationTime(Path.Combine(muell, "a"), alt);
            Directory.SetCreationTime(tief, alt);
            // Wine hält keine Erstellzeit und meldet dafür die Änderungszeit.
            Directory.SetLastWriteTime(Path.Combine(muell, "a"), alt);
            Directory.SetLastWriteTime(tief, alt);

            // Eine Junction auf einen Ordner, der nicht gelöscht werden darf.
            string junction = Path.Combine(muell, "verknuepfung");
            // The junction points at ziel, whose wichtig.txt must never appear in results or be
            // deleted.
            Win.Ausfuehren("cmd.exe", $"/c mklink /J \"{junction}\" \"{ziel}\"", 20);
            Pruefe("Junction angelegt", Directory.Exists(junction), "");

            // Held with FileShare.None through the cleanup so that file must end up in Gesperrt.
            // It is released after the marking check, or in finally after an exception.
            sperre = new FileStream(Path.Combine(muell, "gesperrt.tmp"),
                FileMode.Open, FileAccess.ReadWrite, FileShare.None);

            // --- Suchen ---------------------------------------------------
            var e = new Einstellungen(ordner);
            // A Bereich with a single Quelle rooted at muell, so only that tree is searched.
            var bereich = new Bereich
            {
                Id = "test",
                Quellen = _ => new() { new Quelle(muell, "*", true, 24, true) }
            };
            var erg = bereich.Suchen(e, true, (b, d, i) => { }, CancellationToken.None);
            // Five expected: alt1, alt2, alt3, gesperrt and nurlesen; neu.tmp is too young and
            // wichtig.txt lies behind the junction.
            Pruefe("Suchen findet alte Dateien", erg.Anzahl == 5, $"gefunden {erg.Anzahl}, erwartet 5");
            Pruefe("Jüngere Datei nicht in der Liste", !erg.Dateien.Any(f => f.Pfad.EndsWith("neu.tmp")));
            Pruefe("Junction nicht verfolgt", !erg.Dateien.Any(f => f.Pfad.Contains("wichtig.txt")));
            // 100 + 50 + 30 + 10 + 5 KB gives 195 KB, which is 199,680 bytes.
            Pruefe("Größe stimmt", erg.Bytes == (100 + 50 + 30 + 10 + 5) * 1024, erg.Bytes.ToString());

            // --- Aufräumen ------------------------------------------------
            erg.Ausgeschlossen.Add(Path.Combine(muell, "alt2.log"));
            // Runs with alt2.log in the result's exclusion list while sperre still blocks
            // gesperrt.tmp.
            var rueck = bereich.Aufraeumen(erg, e, (b, g, r, o) => { }, CancellationToken.None);

            Pruefe("Aufräumen löscht", !File.Exists(Path.Combine(muell, "alt1.tmp"))
                && !File.Exists(Path.Combine(tief, "alt3.tmp")));
            Pruefe("Schreibgeschützte Datei gelöscht", !File.Exists(nurlesen));
            Pruefe("Ausgeschlossene Datei bleibt", File.Exists(Path.Combine(muell, "alt2.log")));
            Pruefe("Junge Datei bleibt", File.Exists(Path.Combine(muell, "neu.tmp")));
            // Exactly one locked entry is expected, the file held open by sperre.
            Pruefe("Gesperrte Datei erkannt", rueck.Gesperrt.Count == 1 && rueck.Gesperrt[0].Pfad.EndsWith("gesperrt.tmp"), rueck.Gesperrt.Count.ToString());
            Pruefe("Ziel der Junction unversehrt", File.Exists(Path.Combine(ziel, "wichtig.txt")));
            Pruefe("Junction selbst nicht gelöscht", Directory.Exists(junction));
            // a\b becomes empty once alt3.tmp is deleted and must be removed, while muell itself,
            // the area root, must remain.
            Pruefe("Leere Unterordner entfernt", !Directory.Exists(tief));
            Pruefe("Wurzel des Bereichs bleibt", Directory.Exists(muell));
            // Only deleted files count: alt1 100 + alt3 30 + nurlesen 5 gives 135 KB, which is
            // 138,240 bytes; alt2 is excluded and gesperrt is locked.
            Pruefe("Freigegeben gezählt", rueck.Frei == (100 + 30 + 5) * 1024, rueck.Frei.ToString());

            // Eine Ausnahme in den Einstellungen schließt den Bereich aus.
            e.Setzen("ausnahmen", new JsonArray { muell });
            // With muell listed under ausnahmen, the same search must find nothing; the list is
            // emptied again right after.
            var zweit = bereich.Suchen(e, true, (b, d, i) => { }, CancellationToken.None);
            Pruefe("Ausnahme aus den Einstellungen greift", zweit.Anzahl == 0, zweit.Anzahl.ToString());
            e.Setzen("ausnahmen", new JsonArray());

            // Vormerken und sofort wieder zurücknehmen, ohne einen Neustart.
            string vorgemerkt = Path.Combine(muell, "gesperrt.tmp");
            // Reboot marking needs administrator rights. The mark is confirmed in the pending list
            // and then taken back, so nothing is deleted at the next start.
            if (Win.IstAdmin())
            {
                bool vor = Win.BeimNeustartLoeschen(vorgemerkt);
                Pruefe("Für den Neustart vorgemerkt", vor && Win.NeustartVormerkungen().Contains(vorgemerkt, StringComparer.OrdinalIgnoreCase));
                int zurueck = Win.VormerkungenEntfernen(new[] { vorgemerkt });
                Pruefe("Vormerkung zurückgenommen", zurueck == 1 && !Win.NeustartVormerkungen().Contains(vorgemerkt, StringComparer.OrdinalIgnoreCase), zurueck.ToString());
            }
            else log.AppendLine("--     Vormerken übersprungen (ohne Administratorrechte)");

            // Setting sperre to null keeps the dispose in finally from acting on it again.
            sperre.Dispose();
            sperre = null;

            // --- Doppelte, große, Papierkorb -----------------------------
            string dop = Path.Combine(daten, "doppelt");
            Directory.CreateDirectory(Path.Combine(dop, "x"));
            var bild = new byte[300 * 1024];
            // The fixed seed 7 gives the same 300 KB content on every run.
            new Random(7).NextBytes(bild);
            // Zwei dateien mit gleichem Inhalt und gleicher Endung.
            File.WriteAllBytes(Path.Combine(dop, "foto.jpg"), bild);
            File.WriteAllBytes(Path.Combine(dop, "x", "foto-kopie.jpg"), bild);
            // Ähnlich, aber am Ende verändert: der Schnellschlüssel trifft,
            // der Hash nicht; darf nicht als doppelt gelten.
            var fast = (byte[])bild.Clone();
            // Inverts the last byte only, so the copy differs from the original solely at its end.
            fast[^1] ^= 0xff;
            File.WriteAllBytes(Path.Combine(dop, "fast-gleich.jpg"), fast);
            File.WriteAllBytes(Path.Combine(dop, "gross.bin"), new byte[3 * 1024 * 1024]);

            var dp = Dateisuche.Doppelte(dop, 1024, (a, b, c, d) => { }, CancellationToken.None);
            var gruppen = dp["gruppen"] as JsonArray;
            // Expects one group that holds exactly the two identical jpg files.
            Pruefe("Doppelte gefunden", gruppen?.Count == 1 && (gruppen[0]!)["dateien"] is JsonArray tr && tr.Count == 2, gruppen?.Count.ToString() ?? "-");
            Pruefe("Fast gleiche Datei nicht als doppelt", !(gruppen?.ToJsonString().Contains("fast-gleich") ?? true));

            // Große Dateien.
            var gr = Dateisuche.Grosse(dop, 2L * 1024 * 1024, 10, (a, b, c, d) => { }, CancellationToken.None);
            // Only gross.bin, at 3 MiB, is expected among the results; each jpg is 300 KB.
            Pruefe("Große Datei gefunden", (gr["dateien"] as JsonArray)?.Count == 1 && ((string)gr["dateien"]![0]!["p"]!).EndsWith("gross.bin"));

            // Papierkorb einzeln.
            string nurDie = Path.Combine(dop, "fast-gleich.jpg");
            // The file must be gone from its folder after the move to the recycle bin.
            Pruefe("In den Papierkorb verschoben", Win.InPapierkorb(nurDie) && !File.Exists(nurDie));
        }
        catch (Exception ex) { fehler++; log.AppendLine("FEHLER Abbruch: " + ex); }
        finally
        {
            // The lock is released first so the recursive delete can remove gesperrt.tmp.
            sperre?.Dispose();
            // Junction zuerst getrennt, damit die Löschung das Ziel nicht erwischt.
            try
            {
                string junction = Path.Combine(daten, "muell", "verknuepfung");
                if (Directory.Exists(junction)) Directory.Delete(junction, false);
                if (Directory.Exists(daten)) Directory.Delete(daten, true);
                // Einstellungsdatei, die der Lauf angelegt hat.
                try { File.Delete(Path.Combine(ordner, "einstellungen.json")); } catch { }
            }
            catch (Exception ex) { log.AppendLine("Hinweis: Testdaten ließen sich nicht ganz entfernen: " + ex.Message); }
        }

        log.AppendLine($"Ergebnis: {ok} OK, {fehler} FEHLER");
        // The log is saved as UTF-8 with a byte order mark; a failed write is ignored, and the log
        // is still printed.
        try { File.WriteAllText(protokoll, log.ToString(), new UTF8Encoding(true)); } catch { }
        Console.WriteLine(log.ToString());
        // Any failed check or an aborted run gives exit code 1.
        return fehler == 0 ? 0 : 1;
    }
}
