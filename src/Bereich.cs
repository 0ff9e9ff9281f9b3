/*
 * Defines the areas the cleaner can clean and carries out the scan and the deletion for each of
 * them. The static list Alle holds one Bereich per area. Each area's Quellen factory turns the
 * current settings into folders and file patterns. Suchen walks those sources into an Ergebnis,
 * skipping protected paths, reparse points, folders still in use and entries below the minimum
 * age. Aufraeumen then takes that Ergebnis, deletes the files that were not excluded, and removes
 * the collected empty folders innermost first, so Suchen must run before it. The recycle bin,
 * component cleanup and mail kinds bypass the file walk and hand off to helper calls instead.
 */
using System.Text.Json.Nodes;
using System.Diagnostics;
using System.Runtime.Versioning;
namespace NorriRex.Kern;

/// <summary>
/// Die Bereiche, die LANVEDOR-System-Cleaner reinigt, jeweils mit ihren Quellen.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class Bereich
{
    public string Id = "";
    public string Gruppe = "windows";
    /// <summary>
    /// Admin marks an area that needs elevation; Suchen only sets AdminFehlt and still scans.
    /// Neustart only reaches the Reinigung when the process also runs as administrator. Standard
    /// and Neustart both default to true.
    /// </summary>
    public bool Admin, Standard = true, Neustart = true, MitAlter;
    /// <summary>
    /// Process names checked by ProzessLaeuft; if any of them is running, Suchen sets the hint
    /// "browserOffen".
    /// </summary>
    public string[] Prozesse = Array.Empty<string>();
    /// <summary>
    /// Only papierkorb, komponenten, mail and mailserver get special handling in Suchen and
    /// Aufraeumen; every other value, including update and lieferopt, takes the file-scanning path.
    /// </summary>
    public string Art = "dateien";            // dateien | papierkorb | mail | update | lieferopt | komponenten | mailserver
    /// <summary>
    /// Option ids with their defaults; Opt falls back to these when the settings hold no boolean
    /// for the option.
    /// </summary>
    public (string id, bool vorgabe)[] Optionen = Array.Empty<(string, bool)>();
    /// <summary>
    /// Evaluated anew on each call with the current settings, by Vorhanden, by Suchen and again by
    /// Aufraeumen to find the source roots. The default yields an empty list.
    /// </summary>
    public Func<Einstellungen, List<Quelle>> Quellen = _ => new();

    /// <summary>
    /// Called by Suchen with running totals, at most about every 150 ms while files are found, and
    /// once at the end.
    /// </summary>
    public delegate void Melder(string id, long dateien, long bytes);
    /// <summary>
    /// Called by Aufraeumen before each file with the count done so far and the total, plus the
    /// bytes freed, and once more after the loop.
    /// </summary>
    public delegate void Fortschritt(string id, long erledigt, long gesamt, long frei);

    // -----------------------------------------------------------------
    #region Ordner

    static string Env(Environment.SpecialFolder f) => Environment.GetFolderPath(f);
    static string Lokal => Env(Environment.SpecialFolder.LocalApplicationData);
    static string Roaming => Env(Environment.SpecialFolder.ApplicationData);
    static string Windows => Env(Environment.SpecialFolder.Windows);
    static string ProgData => Env(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>
    /// Reads tempAlterStunden from the settings as hours. A missing value gives 24, and a value
    /// that cannot be read as a number also gives 24. Anything else is clamped to 0..720, so 1000
    /// becomes 720.
    /// </summary>
    static double TempAlter(Einstellungen e)
    {
        var n = e.Alle()["tempAlterStunden"];
        try { return n is null ? 24 : Math.Clamp((double)n, 0, 720); } catch { return 24; }
    }

    /// <summary>Liest ein Häkchen aus den Einstellungen; sonst gilt die Vorgabe des Bereichs.</summary>
    public static bool Opt(Einstellungen e, string bereich, string opt)
    {
        // The default comes from the area's Optionen. If the area or the option is not listed,
        // FirstOrDefault returns the default tuple, whose vorgabe is false.
        var b = Finden(bereich);
        var dflt = b is not null && b.Optionen.FirstOrDefault(o => o.id == opt).vorgabe;
        try
        {
            // Only a JSON boolean at optionen → area → option overrides the default; a number, a
            // string or a missing node falls through to dflt.
            if (e.Alle()["optionen"]?[bereich]?[opt] is JsonValue v && v.TryGetValue<bool>(out var w)) return w;
        }
        catch { }
        return dflt;
    }

    /// <summary>Mindestalter in Tagen für die Funde eines Bereichs.</summary>
    public static int Alter(Einstellungen e, string bereich)
    {
        try
        {
            // The age is read from optionen → area → "alter" and is clamped to 0..3650 days. A
            // missing or non-integer value gives 7.
            if (e.Alle()["optionen"]?[bereich]?["alter"] is JsonValue v && v.TryGetValue<int>(out var t))
                return Math.Clamp(t, 0, 3650);
        }
        catch { }
        return 7;
    }

    /// <summary>Quellen eines Chromium-Browsers, je Profil.</summary>
    static List<Quelle> Chromium(Einstellungen e, string id, string benutzerDaten)
    {
        // Builds the sources for one Chromium-style user-data folder. If that folder does not
        // exist, it returns an empty list.
        var liste = new List<Quelle>();
        if (!Directory.Exists(benutzerDaten)) return liste;
        bool cache = Opt(e, id, "cache"), cookies = Opt(e, id, "cookies"), verlauf = Opt(e, id, "verlauf"), sitzung = Opt(e, id, "sitzung");
        // These shader caches sit once at the user-data level and not inside each profile.
        if (cache) foreach (var k in new[] { "ShaderCache", "GrShaderCache", "GraphiteDawnCache" })
                liste.Add(new(Path.Combine(benutzerDaten, k), "*", true, 0, true));
        try
        {
            foreach (var prof in Directory.EnumerateDirectories(benutzerDaten))
            {
                // Only subfolders that contain a Preferences file count as profiles; the other
                // folders at that level are skipped.
                if (!File.Exists(Path.Combine(prof, "Preferences"))) continue;
                if (cache) foreach (var k in new[] { "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache",
                    "Service Worker\\CacheStorage", "Service Worker\\ScriptCache" })
                        liste.Add(new(Path.Combine(prof, k), "*", true, 0, true));
                // Cookies are searched both in the profile's Network subfolder and in the profile
                // root; the pattern Cookies* also catches the companion files next to the
                // database.
                if (cookies) { liste.Add(new(Path.Combine(prof, "Network"), "Cookies*", false, 0, false)); liste.Add(new(prof, "Cookies*", false, 0, false)); }
                // History files are matched by exact name in the profile root, without descending
                // into subfolders.
                if (verlauf) foreach (var k in new[] { "History", "History-journal", "Visited Links", "Top Sites", "Top Sites-journal", "Shortcuts", "Shortcuts-journal" })
                        liste.Add(new(prof, k, false, 0, false));
                if (sitzung)
                {
                    liste.Add(new(Path.Combine(prof, "Sessions"), "*", true, 0, true));
                    foreach (var k in new[] { "Current Session", "Current Tabs", "Last Session", "Last Tabs" })
                        liste.Add(new(prof, k, false, 0, false));
                }
            }
        }
        catch { }
        // When no option produced a source, one entry for the user-data folder is added with a
        // fixed pattern. The list is then never empty, and Vorhanden still sees whether the folder
        // exists.
        if (liste.Count == 0) liste.Add(new(benutzerDaten, "\u0001nie", false, 0, false));
        return liste;
    }

    static List<Quelle> Firefox(Einstellungen e)
    {
        var liste = new List<Quelle>();
        bool cache = Opt(e, "browserFirefox", "cache"), cookies = Opt(e, "browserFirefox", "cookies"),
             sitzung = Opt(e, "browserFirefox", "sitzung"), form = Opt(e, "browserFirefox", "formular");
        // Cache folders are taken from the profiles under the local app-data path; cookies,
        // sessions and form data come from the profiles under the roaming path.
        var lokal = Path.Combine(Lokal, "Mozilla\\Firefox\\Profiles");
        var roam = Path.Combine(Roaming, "Mozilla\\Firefox\\Profiles");
        try
        {
            // Every local subfolder is treated as a profile, with no marker-file check.
            if (cache && Directory.Exists(lokal))
                foreach (var prof in Directory.EnumerateDirectories(lokal))
                    foreach (var k in new[] { "cache2", "startupCache", "thumbnails", "jumpListCache" })
                        liste.Add(new(Path.Combine(prof, k), "*", true, 0, true));
        }
        catch { }
        try
        {
            if (Directory.Exists(roam))
                foreach (var prof in Directory.EnumerateDirectories(roam))
                {
                    // A roaming folder counts as a profile only if it holds prefs.js or
                    // places.sqlite.
                    if (!File.Exists(Path.Combine(prof, "prefs.js")) && !File.Exists(Path.Combine(prof, "places.sqlite"))) continue;
                    // History is not a source here; Suchen adds the places.sqlite files separately
                    // when the verlauf option is set.
                    if (cookies) liste.Add(new(prof, "cookies.sqlite*", false, 0, false));
                    if (sitzung)
                    {
                        liste.Add(new(prof, "sessionstore.jsonlz4", false, 0, false));
                        liste.Add(new(Path.Combine(prof, "sessionstore-backups"), "*", true, 0, true));
                    }
                    if (form) liste.Add(new(prof, "formhistory.sqlite*", false, 0, false));
                }
        }
        catch { }
        // The fallback entry points at the local profiles folder if it exists, otherwise at the
        // roaming one.
        if (liste.Count == 0) liste.Add(new(Directory.Exists(lokal) ? lokal : roam, "\u0001nie", false, 0, false));
        return liste;
    }

    /// <summary>Die places.sqlite je Profil – der Verlauf steht dort.</summary>
    public static List<string> FirefoxPlaces()
    {
        // Collects the places.sqlite file of each roaming profile. Suchen marks these files as
        // history to be cleared rather than files to be deleted.
        var ziel = new List<string>();
        var roam = Path.Combine(Roaming, "Mozilla\\Firefox\\Profiles");
        try
        {
            if (Directory.Exists(roam))
                foreach (var prof in Directory.EnumerateDirectories(roam))
                {
                    var p = Path.Combine(prof, "places.sqlite");
                    if (File.Exists(p)) ziel.Add(p);
                }
        }
        catch { }
        return ziel;
    }
    #endregion

    // -----------------------------------------------------------------
    public static Bereich? Finden(string id) => Alle.FirstOrDefault(b => b.Id == id);

    /// <summary>
    /// Returns true if any listed process name has a running instance. A lookup that throws counts
    /// as not running.
    /// </summary>
    public bool ProzessLaeuft()
    {
        return Prozesse.Any(p =>
        {
            try { return Process.GetProcessesByName(p).Length > 0; } catch { return false; }
        });
    }

    public bool Vorhanden(Einstellungen e)
    {
        // Papierkorb, Komponenten und die Mailserver-Warteschlangen liegen immer vor
        if (Art is "papierkorb" or "komponenten" or "mailserver") return true;
        // A mail area with no accounts falls through to Quellen, which is empty by default, so the
        // area is then reported as absent.
        if (Art == "mail" && LanvedorMail.Konten().Count > 0) return true;
        // For file areas, the area exists if at least one source folder exists.
        return Quellen(e).Any(q => Directory.Exists(q.Ordner));
    }

    // -----------------------------------------------------------------
    #region Schutz

    /// <summary>Ausnahmen des Nutzers und die eigenen Ordner – immer tabu.</summary>
    public static List<string> Schutz(Einstellungen e)
    {
        // Always protects the program's own folders under roaming and local app data. User
        // exceptions longer than two characters are added with trailing backslashes removed. For
        // example, "C:\" becomes "C:" and then protects every path starting with "C:\".
        var liste = new List<string>
        {
            Path.Combine(Roaming, Programm.Name),
            Path.Combine(Lokal,   Programm.Name),
        };
        if (e.Alle()["ausnahmen"] is JsonArray a) foreach (var n in a)
            { var s = (string?)n; if (s?.Length > 2) liste.Add(s.TrimEnd('\\')); }
        return liste;
    }

    /// <summary>
    /// A path counts as protected when it equals an entry or lies below it after a backslash, so
    /// "C:\Temp" protects "C:\Temp\a" but not "C:\Temp2".
    /// </summary>
    static bool Geschuetzt(string pfad, List<string> schutz) =>
        schutz.Any(s => pfad.Equals(s, StringComparison.OrdinalIgnoreCase)
                     || pfad.StartsWith(s + "\\", StringComparison.OrdinalIgnoreCase));
    #endregion

    // -----------------------------------------------------------------
    #region Suchen und Löschen

    /// <summary>Vorgang noch in Arbeit – nie löschen.</summary>
    /// <remarks>
    /// Ein glxbuild-Ordner jünger als sechs Stunden gilt als in Arbeit, ebenso ein Ordner mit
    /// Prüfdatei, deren Prozess noch läuft oder die jünger als zwei Stunden ist.
    /// </remarks>
    public static bool InArbeit(string ordner)
    {
        // Any failure, such as access denied on the folder, returns false.
        try
        {
            var di = new DirectoryInfo(ordner);
            if (!di.Exists) return false;
            var jetzt = DateTime.Now;
            // The age uses the later of creation and last-write time. A folder created 10 hours
            // ago but written 1 hour ago is therefore 1 hour old.
            var alt = (jetzt - Neuer(di.CreationTime, di.LastWriteTime)).TotalHours;
            if (di.Name.StartsWith("glxbuild", StringComparison.OrdinalIgnoreCase) && alt < 6) return true;

            // versteckte Prüfdatei des Vorgangs
            var marke = Path.Combine(ordner, ".lanvedor-in-arbeit");
            // Apart from the glxbuild case, only a folder holding the marker file can count as in
            // progress.
            if (!File.Exists(marke)) return false;
            var mAlt = (jetzt - Neuer(File.GetCreationTime(marke), File.GetLastWriteTime(marke))).TotalHours;

            // stale-Erkennung: Prozess-ID aus der Datei lesen, prüfen ob er läuft
            try
            {
                var inhalt = File.ReadAllText(marke);
                var treffer = System.Text.RegularExpressions.Regex.Match(inhalt, @"(?i)pid""?\s*[:=]\s*""?(\d+)");
                if (!treffer.Success) treffer = System.Text.RegularExpressions.Regex.Match(inhalt, @"^\s*(\d+)");
                if (treffer.Success && int.TryParse(treffer.Groups[1].Value, out var pid))
                {
                    try
                    {
                        using var proz = Process.GetProcessById(pid);
                        // A live process with that id keeps the folder. If the process is gone,
                        // the decision falls to the marker's age below.
                        if (!proz.HasExited) return true; // läuft noch
                    }
                    catch { /* Prozess nicht mehr da – stale */ }
                }
            }
            catch { return true; } // im Zweifel in Ruhe lassen

            // sonst entscheidet das Alter der Prüfdatei
            return mAlt < 2;
        }
        catch { return false; }
    }

    /// <summary>Der spätere der beiden Zeitpunkte.</summary>
    public static DateTime Neuer(DateTime a, DateTime b) => a > b ? a : b;

    /// <summary>Liegt die Datei in einem Ordner, an dem noch gearbeitet wird?</summary>
    static bool InArbeitPfad(string datei, Dictionary<string, bool> merk)
    {
        // Walks up to 40 ancestor folders of the file. Each answer is cached in merk, which
        // Aufraeumen shares across all files of one run.
        var dir = Path.GetDirectoryName(datei);
        for (int t = 0; dir is not null && t < 40; t++, dir = Path.GetDirectoryName(dir))
        {
            if (!merk.TryGetValue(dir, out var v)) merk[dir] = v = InArbeit(dir);
            if (v) return true;
        }
        return false;
    }

    /// <summary>Was der Lauf fand.</summary>
    public Ergebnis Suchen(Einstellungen e, bool admin, Melder melden, CancellationToken abbruch)
    {
        // Dispatches on Art: the special kinds return early, and every other kind walks its
        // sources.
        var erg = new Ergebnis { Id = Id };
        // Missing elevation is only flagged; the scan still runs with whatever access the process
        // has.
        if (Admin && !admin) { erg.AdminFehlt = true; }

        switch (Art)
        {
            case "papierkorb":
                // The recycle bin reports only its totals; no file list is built, and Aufraeumen
                // empties it as a whole.
                var (bytes, anzahl) = Win.PapierkorbStand();
                erg.Bytes = bytes; erg.Anzahl = anzahl;
                return erg;
            case "komponenten":
                // For component cleanup the size cannot be known in advance, so only Unbekannt is
                // set.
                erg.Unbekannt = true;
                return erg;
            case "mail":
            case "mailserver":
                LanvedorMail.Suchen(this, erg, e, abbruch);
                melden(Id, erg.Anzahl, erg.Bytes);
                return erg;
        }

        var quellen = Quellen(e);
        // If none of the source folders exists, the result is marked as not present and stays
        // empty.
        if (!quellen.Any(q => Directory.Exists(q.Ordner))) { erg.Vorhanden = false; return erg; }

        var schutz = Schutz(e);
        var jetzt = DateTime.Now;
        // Sources of one area can overlap, so each file path is counted once, compared
        // case-insensitively.
        var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var uhr = Stopwatch.StartNew();

        foreach (var q in quellen)
        {
            abbruch.ThrowIfCancellationRequested();
            // Missing or protected sources and sources that are reparse points are skipped, and so
            // is any source whose attributes cannot be read.
            if (!Directory.Exists(q.Ordner) || Geschuetzt(q.Ordner, schutz)) continue;
            try { if (new DirectoryInfo(q.Ordner).Attributes.HasFlag(FileAttributes.ReparsePoint)) continue; }
            catch { continue; }

            // Each source is walked with an explicit stack instead of recursion. leere collects
            // every subfolder the walk entered, together with its creation time.
            var folge = new Stack<string>();
            folge.Push(q.Ordner);
            var leere = new List<(string pfad, DateTime alt)>();
            while (folge.Count > 0)
            {
                abbruch.ThrowIfCancellationRequested();
                var dir = folge.Pop();
                IEnumerable<FileSystemInfo> eintraege;
                // AttributesToSkip is set to None because the default would skip hidden and system
                // files. Folders that cannot be listed are skipped.
                try { eintraege = new DirectoryInfo(dir).EnumerateFileSystemInfos("*",
                        new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None, RecurseSubdirectories = false, ReturnSpecialDirectories = false }); }
                catch { continue; }

                try
                {
                    foreach (var eintrag in eintraege)
                    {
                        FileAttributes attr;
                        try { attr = eintrag.Attributes; } catch { continue; }
                        // Junctions and symbolic links are neither followed nor reported, so the
                        // walk stays inside the source.
                        if (attr.HasFlag(FileAttributes.ReparsePoint)) continue;

                        if (eintrag is DirectoryInfo d)
                        {
                            // Subfolders are only entered when the source allows them and they are
                            // neither protected nor in progress.
                            if (!q.Unterordner || Geschuetzt(d.FullName, schutz) || InArbeit(d.FullName)) continue;
                            // A subfolder younger than the source's minimum age, judged by its
                            // creation time, is skipped together with everything inside it.
                            try { if (q.MinAlterStunden > 0 && (DateTime.Now - d.CreationTime).TotalHours < q.MinAlterStunden) continue; }
                            catch { continue; }
                            folge.Push(d.FullName);
                            try { leere.Add((d.FullName, d.CreationTime)); } catch { }
                        }
                        else if (eintrag is FileInfo f
                            && System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(q.Muster, f.Name)
                            && !Geschuetzt(f.FullName, schutz))
                        {
                            DateTime alt, ct; long groesse;
                            try { alt = f.LastWriteTime; groesse = f.Length; } catch { continue; }
                            try { ct = f.CreationTime; } catch { ct = alt; }
                            // The age uses the later of write and creation time. With a 24-hour
                            // minimum, a file written 30 hours ago but created 3 hours ago counts
                            // as 3 hours old and is skipped.
                            if (q.MinAlterStunden > 0 && (jetzt - Neuer(alt, ct)).TotalHours < q.MinAlterStunden) continue;
                            if (!gesehen.Add(f.FullName)) continue;
                            erg.Dateien.Add(new Fund(f.FullName, groesse, Neuer(alt, ct)));
                            erg.Bytes += groesse; erg.Anzahl++;
                            // Progress is reported at most every 150 ms so that large folders do
                            // not flood the caller.
                            if (uhr.ElapsedMilliseconds > 150) { uhr.Restart(); melden(Id, erg.Anzahl, erg.Bytes); }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }

            // Empty-folder candidates keep their source's minimum age, so that Aufraeumen can
            // check the age again before deleting.
            if (q.LeereOrdnerWeg) foreach (var (pfad, alt) in leere) erg.Ordner.Add((pfad, alt, q.MinAlterStunden));
        }

        // längste Pfade zuerst – innen vor außen
        erg.Ordner = erg.Ordner.OrderByDescending(o => o.pfad.Count(c => c == '\\')).ToList();
        // The found files are ordered largest first.
        erg.Dateien.Sort((a, b) => b.Groesse.CompareTo(a.Groesse));

        // places.sqlite is listed with size 0 and recorded in Verlauf, so that Aufraeumen clears
        // the history inside it instead of deleting the database.
        if (Id == "browserFirefox" && Opt(e, Id, "verlauf"))
        {
            foreach (var pfad in FirefoxPlaces())
            {
                erg.Verlauf.Add(pfad);
                erg.Dateien.Add(new Fund(pfad, 0, File.GetLastWriteTime(pfad)));
                erg.Anzahl++;
            }
        }
        if (Prozesse.Length > 0 && ProzessLaeuft()) erg.Hinweis = "browserOffen";

        melden(Id, erg.Anzahl, erg.Bytes);
        return erg;
    }

    /// <summary>Löscht, was Suchen fand und nicht ausgeschlossen ist.</summary>
    public Reinigung Aufraeumen(Ergebnis r, Einstellungen e, Fortschritt melden, CancellationToken abbruch)
    {
        // Ohne Administrator lässt sich nichts für den Neustart vormerken.
        var z = new Reinigung { Id = Id, Neustart = Neustart && Win.IstAdmin() };
        switch (Art)
        {
            case "papierkorb":
                // Success reports the bytes and count measured by Suchen; nothing is measured
                // again afterwards.
                if (Win.PapierkorbLeeren()) { z.Frei = r.Bytes; z.Dateien = r.Anzahl; }
                else z.Fehler++;
                return z;
            case "mail":
            case "mailserver":
                LanvedorMail.Aufraeumen(this, r, z, e, abbruch);
                return z;
            case "komponenten":
                // The freed space is measured as the change in free space on the system drive,
                // with a floor of 0. The hint is the trimmed output of the command, or the exit
                // code when there is no output.
                var laufwerk = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
                long vorher = laufwerk.AvailableFreeSpace;
                var (code, aus) = Win.Ausfuehren("dism.exe", "/Online /Cleanup-Image /StartComponentCleanup", 3 * 3600);
                if (code != 0) z.Hinweis = aus.Trim() != "" ? aus.Trim() : "dism.exe: " + code;
                z.Frei = Math.Max(0, laufwerk.AvailableFreeSpace - vorher);
                return z;
        }

        var schutz = Schutz(e);
        // The cache of in-progress answers for folders lives only for this call.
        var merk = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Paths the user excluded from the scan result are dropped, and the total for progress
        // reporting is the count that remains.
        var liste = r.Dateien.Where(f => !r.Ausgeschlossen.Contains(f.Pfad)).ToList();
        long erledigt = 0;
        foreach (var f in liste)
        {
            abbruch.ThrowIfCancellationRequested();
            // Reported before the file is handled, so erledigt equals the number of files handled
            // so far.
            melden(Id, erledigt++, liste.Count, z.Frei);
            // Der Firefox-Verlauf wird geleert, die Datenbank bleibt.
            if (r.Verlauf.Contains(f.Pfad))
            {
                // The history helper reports the bytes it freed; any failure counts as one error.
                try { z.Frei += FirefoxVerlauf.Leeren(f.Pfad).Bytes; } catch { z.Fehler++; }
                continue;
            }
            // Protection and in-progress state are checked again at delete time, because folders
            // may have become busy since the scan.
            if (Geschuetzt(f.Pfad, schutz) || InArbeitPfad(f.Pfad, merk)) continue;
            try
            {
                var datei = new FileInfo(f.Pfad);
                if (!datei.Exists) continue;
                // The read-only flag is cleared first, since deleting a read-only file fails.
                if (datei.IsReadOnly) datei.IsReadOnly = false;
                // The size is read again just before deleting, so the freed amount reflects the
                // file as it is now.
                long groesse = datei.Length;
                datei.Delete();
                z.Frei += groesse; z.Dateien++;
            }
            // 32 und 33: Freigabe- oder Sperrverletzung, ein anderes Programm hält die Datei.
            catch (IOException x) when ((x.HResult & 0xFFFF) is 32 or 33) { z.Gesperrt.Add(f); }
            catch { z.Fehler++; }
        }
        melden(Id, erledigt, liste.Count, z.Frei);

        // Leere Ordner, innen vor außen; die Quellordner selbst bleiben.
        var quellen = Quellen(e).Select(q => q.Ordner.TrimEnd('\\')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (pfad, alt, stunden) in r.Ordner)
        {
            abbruch.ThrowIfCancellationRequested();
            try
            {
                var d = new DirectoryInfo(pfad);
                // A folder is only deleted if it still exists, is not a source root or a reparse
                // point, has reached its source's minimum age by its recorded creation time, and
                // is now empty.
                if (!d.Exists || quellen.Contains(pfad.TrimEnd('\\')) || d.Attributes.HasFlag(FileAttributes.ReparsePoint)
                    || (DateTime.Now - alt).TotalHours < stunden || d.EnumerateFileSystemInfos().Any()) continue;
                d.Delete();
                z.Ordner++;
            }
            catch { }
        }
        return z;
    }

    #endregion

    // -----------------------------------------------------------------
    static readonly (string id, bool vorgabe)[] BrowserOpt = { ("cache",true),("cookies",false),("verlauf",false),("sitzung",false) };

    /// <summary>
    /// The catalog of all areas, searched by Id in Finden.
    /// </summary>
    public static readonly List<Bereich> Alle = new()
    {
        new Bereich { Id = "benutzerTemp",  Quellen = e => new() { new(Path.GetTempPath(), "*", true, TempAlter(e), true) } },
        new Bereich { Id = "windowsTemp",   Admin = true, Quellen = e => new() { new(Path.Combine(Windows,"Temp"), "*", true, TempAlter(e), true) } },
        new Bereich { Id = "papierkorb",    Art = "papierkorb", Neustart = false },
        new Bereich { Id = "miniaturen",    Quellen = _ => new()
        {
            new(Path.Combine(Lokal,"Microsoft\\Windows\\Explorer"), "thumbcache_*.db", false, 0, true),
            new(Path.Combine(Lokal,"Microsoft\\Windows\\Explorer"), "iconcache_*.db",  false, 0, true),
        } },
        new Bereich { Id = "internetCache", Optionen = new[] { ("cache",true),("cookies",false),("verlauf",false) }, Quellen = e =>
            {
                var l = new List<Quelle>();
                // Each Internet cache source uses 1 as its minimum-age value.
                if (Opt(e, "internetCache", "cache"))   l.Add(new(Path.Combine(Lokal,"Microsoft\\Windows\\INetCache"), "*", true, 1, true));
                if (Opt(e, "internetCache", "cookies")) l.Add(new(Path.Combine(Lokal,"Microsoft\\Windows\\INetCookies"), "*", true, 1, true));
                if (Opt(e, "internetCache", "verlauf")) l.Add(new(Path.Combine(Lokal,"Microsoft\\Windows\\History"), "*", true, 1, true));
                // Same fallback as in Chromium: one entry that keeps the list non-empty when every
                // option is off.
                if (l.Count == 0) l.Add(new(Path.Combine(Lokal,"Microsoft\\Windows\\INetCache"), "\u0001nie", false, 0, false));
                return l;
            } },
        new Bereich { Id = "windowsUpdate", Admin = true, Art = "update", Quellen = _ => new() { new(Path.Combine(Windows,"SoftwareDistribution\\Download"), "*", true, 0, true) } },
        new Bereich { Id = "lieferopt",     Admin = true, Art = "lieferopt", Neustart = false, Quellen = _ =>
            { var p = Path.Combine(Windows, "ServiceProfiles\\NetworkService\\AppData\\Local\\Microsoft\\Windows\\DeliveryOptimization\\Cache"); return new() { new(p, "*", true, 0, true) }; } },
        new Bereich { Id = "protokolle",    Gruppe = "system", Admin = true, Quellen = _ => new()
        {
            new(Path.Combine(Windows,"Logs"), "*.log", true, 168, false),
            new(Path.Combine(Windows,"Logs"), "*.cab", true, 168, false),
            new(Path.Combine(Windows,"debug"), "*.log", false, 168, false),
            new(Path.Combine(Windows,"System32\\LogFiles\\setupcln"), "*", true, 168, true),
        } },
        new Bereich { Id = "fehlerberichte", Gruppe = "system", Quellen = _ => new()
        {
            new(Path.Combine(ProgData,"Microsoft\\Windows\\WER\\ReportArchive"), "*", true, 0, true),
            new(Path.Combine(ProgData,"Microsoft\\Windows\\WER\\ReportQueue"),   "*", true, 0, true),
            new(Path.Combine(ProgData,"Microsoft\\Windows\\WER\\Temp"),          "*", true, 0, true),
            new(Path.Combine(Lokal,"Microsoft\\Windows\\WER\\ReportArchive"),    "*", true, 0, true),
            new(Path.Combine(Lokal,"Microsoft\\Windows\\WER\\ReportQueue"),      "*", true, 0, true),
        } },
        new Bereich { Id = "speicherabbilder", Gruppe = "system", Admin = true, Quellen = _ => new()
        {
            new(Windows, "MEMORY.DMP", false, 0, true),
            new(Path.Combine(Windows,"Minidump"), "*.dmp", false, 0, true),
            new(Path.Combine(Windows,"LiveKernelReports"), "*.dmp", true, 0, false),
            new(Path.Combine(Lokal,"CrashDumps"),     "*.dmp", false, 0, true),
        } },
        new Bereich { Id = "prefetch",      Gruppe = "system", Admin = true, Standard = false, Neustart = false,
            Quellen = _ => new() { new(Path.Combine(Windows,"Prefetch"), "*.pf", false, 0, true) } },
        new Bereich { Id = "shader",        Gruppe = "system", Standard = false, Neustart = false, Quellen = _ => new()
        {
            new(Path.Combine(Lokal,"D3DSCache"), "*", true, 0, true), new(Path.Combine(Lokal,"NVIDIA\\DXCache"), "*", true, 0, true),
            new(Path.Combine(Lokal,"NVIDIA\\GLCache"), "*", true, 0, true), new(Path.Combine(Lokal,"AMD\\DxCache"), "*", true, 0, true),
            new(Path.Combine(Lokal,"AMD\\DxcCache"), "*", true, 0, true), new(Path.Combine(Lokal,"AMD\\GLCache"), "*", true, 0, true),
            new(Path.Combine(Lokal,"AMD\\VkCache"), "*", true, 0, true), new(Path.Combine(Lokal,"Intel\\ShaderCache"), "*", true, 0, true),
        } },
        new Bereich { Id = "komponenten",   Gruppe = "system", Admin = true, Standard = false, Neustart = false, Art = "komponenten" },
        new Bereich { Id = "browserEdge",     Gruppe = "browser", Neustart = false, Prozesse = new[] { "msedge" },
            Optionen = BrowserOpt,
            Quellen = e => Chromium(e, "browserEdge",     Path.Combine(Lokal,"Microsoft\\Edge\\User Data")) },
        new Bereich { Id = "browserChrome",   Gruppe = "browser", Neustart = false, Prozesse = new[] { "chrome" },
            Optionen = BrowserOpt,
            Quellen = e => Chromium(e, "browserChrome",   Path.Combine(Lokal,"Google\\Chrome\\User Data")) },
        new Bereich { Id = "browserBrave",    Gruppe = "browser", Neustart = false, Prozesse = new[] { "brave" },
            Optionen = BrowserOpt,
            Quellen = e => Chromium(e, "browserBrave",    Path.Combine(Lokal,"BraveSoftware\\Brave-Browser\\User Data")) },
        new Bereich { Id = "browserVivaldi",  Gruppe = "browser", Neustart = false, Prozesse = new[] { "vivaldi" },
            Optionen = BrowserOpt,
            Quellen = e => Chromium(e, "browserVivaldi",  Path.Combine(Lokal,"Vivaldi\\User Data")) },
        new Bereich { Id = "browserOpera",    Gruppe = "browser", Neustart = false, Prozesse = new[] { "opera" },
            Optionen = BrowserOpt,
            Quellen = e => { var l = new List<Quelle>();
                // Reads the four browser options once and then applies them to both installation
                // folders.
                bool c = Opt(e, "browserOpera","cache"), k = Opt(e, "browserOpera","cookies"),
                     v = Opt(e, "browserOpera","verlauf"), s = Opt(e, "browserOpera","sitzung");
                foreach (var ordner in new[] { "Opera Stable", "Opera GX Stable" })
                {
                    // The main Cache folder sits under the local path; all other data comes from
                    // the roaming path.
                    var o = Path.Combine(Lokal, "Opera Software", ordner);
                    var b = Path.Combine(Roaming, "Opera Software", ordner);
                    // An installation folder is skipped only when it is missing under both paths.
                    if (!Directory.Exists(o) && !Directory.Exists(b)) continue;
                    if (c) { l.Add(new(Path.Combine(o,"Cache"), "*", true, 0, true)); foreach (var k2 in new[] { "Code Cache","GPUCache","ShaderCache","GrShaderCache" }) l.Add(new(Path.Combine(b,k2), "*", true, 0, true)); }
                    if (k) { l.Add(new(Path.Combine(b,"Network"), "Cookies*", false, 0, false)); l.Add(new(b, "Cookies*", false, 0, false)); }
                    if (v) foreach (var k2 in new[] { "History","History-journal","Visited Links","Top Sites","Top Sites-journal","Shortcuts","Shortcuts-journal" }) l.Add(new(b, k2, false, 0, false));
                    if (s) { l.Add(new(Path.Combine(b,"Sessions"), "*", true, 0, true)); foreach (var k2 in new[] { "Current Session","Current Tabs","Last Session","Last Tabs" }) l.Add(new(b, k2, false, 0, false)); }
                    // The list is shared by both installation folders, so the fallback entry is
                    // only added while nothing has been collected yet.
                    if (l.Count == 0) l.Add(new(b, "\u0001nie", false, 0, false)); }
                return l; } },
        new Bereich { Id = "browserFirefox",  Gruppe = "browser", Neustart = false, Prozesse = new[] { "firefox" },
            Optionen = new[] { ("cache",true),("cookies",false),("verlauf",false),("sitzung",false),("formular",false) },
            Quellen = Firefox },
        new Bereich { Id = "lanvedorMail",         Gruppe = "browser", Art = "mail", Standard = false, Neustart = false, MitAlter = true,
            Optionen = new[] { ("spam",true),("papierkorb",true) } },
        new Bereich { Id = "lanvedorMailServer",   Gruppe = "browser", Art = "mailserver", Standard = false, Neustart = false, MitAlter = true,
            Optionen = new[] { ("spam",true),("papierkorb",true) } },
    };
}
