/*
 * Walks a folder tree and serves two reports from it: the largest files, and groups of files with
 * identical content. The walk skips reparse points, cloud placeholders, offline files, certain
 * named system files and, unless told otherwise, certain system folders. Duplicate search narrows
 * candidates in stages: equal size, then a SHA-256 of the first 64 KB, then a SHA-256 of the whole
 * file. Both reports call the progress callback at most about every 200 ms, honour the
 * cancellation token, and return their results as a JsonObject.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace NorriRex.Kern;

/// <summary>
/// Datei-Inventar für "Gleiche Dateien finden" und "Speicherplatzanalyse".
///
/// Der Mehrstufenabgleich hier:
///   1. nach Größe gruppieren (billig)
///   2. nur die ersten 64 KB hashen
///   3. nur bei gleichem Teil-Hash den gesamten Inhalt
///
/// Für große Dateien spart das die gesamte Lesezeit bei nichtidentischen Dateien.
/// </summary>
public static class Dateisuche
{
    /// <summary>
    /// In the "vergleichen" phase the two numbers are files done and files to hash, not a file
    /// count and a byte count.
    /// </summary>
    public delegate void Melder(string phase, long dateien, long bytes, string aktuell);

    /// <summary>
    /// Matched by file name alone and case-insensitively, so a file with one of these names is
    /// dropped in any folder.
    /// </summary>
    private static readonly HashSet<string> SystemDateien = new(StringComparer.OrdinalIgnoreCase)
    {
        "pagefile.sys", "hiberfil.sys", "swapfile.sys", "DumpStack.log.tmp",
    };

    /// <summary>
    /// Returns true for a folder the walk should not descend into.
    /// </summary>
    private static bool Ausgelassen(string pfad)
    {
        // Trimming a trailing backslash lets GetFileName return the last folder name instead of an
        // empty string.
        var name = Path.GetFileName(pfad.TrimEnd('\\'));
        // The length limit restricts "Recovery" to folders near a drive root, e.g. "C:\Recovery"
        // has 11 characters; a deeper "Recovery" folder is still walked.
        if (name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("$WinREAgent", StringComparison.OrdinalIgnoreCase) ||
            (name.Equals("Recovery", StringComparison.OrdinalIgnoreCase) && pfad.Length <= 12))
            return true;

        // Windows und die Programmordner weg.
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // These checks compare whole paths, not prefixes. Skipping a folder cuts off its subtree
        // only because the walk reaches subfolders through their parent; a start folder inside one
        // of them is still walked.
        if (pfad.Equals(win, StringComparison.OrdinalIgnoreCase) ||
            pfad.Equals(Path.Combine(Path.GetPathRoot(win)!, "Windows.old"), StringComparison.OrdinalIgnoreCase) ||
            pfad.Equals(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase) ||
            pfad.Equals(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), StringComparison.OrdinalIgnoreCase) ||
            (pfad.EndsWith(@"\AppData", StringComparison.OrdinalIgnoreCase) && pfad.Length > 3) ||
            pfad.Equals(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Alle Dateien ab dort:
    /// Reparse-Punkte (Junctions, Symlinks) nicht folgen — sonst läuft die
    /// Suche in Dauerschleifen — und OneDrive-Platzhalter nicht rüberziehen.
    /// 'alles' schaltet Windows und die Programmordner mit an; die Sperrlisten
    /// gelten trotzdem.
    /// </summary>
    private static IEnumerable<FileInfo> Dateien(string start, long minGroesse, bool alles, CancellationToken abbruch)
    {
        // An explicit stack gives a depth-first walk without recursion, so deep trees cannot
        // overflow the call stack. The order of results is not sorted.
        var stapel = new Stack<string>();
        stapel.Push(start);
        while (stapel.Count > 0)
        {
            abbruch.ThrowIfCancellationRequested();
            var ordner = stapel.Pop();

            List<FileSystemInfo> eintraege;
            // ToList reads the folder completely inside the try, so errors while listing drop only
            // this folder. AttributesToSkip None also returns hidden and system entries, which the
            // default options would leave out.
            try { eintraege = new DirectoryInfo(ordner).EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None }).ToList(); }
            catch { continue; }

            foreach (var e in eintraege)
            {
                FileAttributes a;
                // Reading attributes can fail if the entry disappeared meanwhile; that entry is
                // skipped.
                try { a = e.Attributes; } catch { continue; }
                if (a.HasFlag(FileAttributes.ReparsePoint)) continue;
                if ((a & (FileAttributes)0x400000) != 0) continue;             // RECALL_ON_DATA_ACCESS (OneDrive)
                if ((a & (FileAttributes)0x40000) != 0) continue;              // RECALL_ON_OPEN
                if (a.HasFlag(FileAttributes.Offline)) continue;

                if (e is DirectoryInfo d)
                {
                    if (alles || !Ausgelassen(d.FullName)) stapel.Push(d.FullName);
                }
                else if (e is FileInfo f)
                {
                    if (SystemDateien.Contains(f.Name)) continue;
                    long b;
                    // Length can throw for a file that vanished after listing.
                    try { b = f.Length; } catch { continue; }
                    if (b < minGroesse) continue;
                    yield return f;
                }
            }
        }
    }

    /// <summary>
    /// Die größten Dateien unter einem Ordner. Absteigend nach Größe, außerdem
    /// die Gesamtzahl und Gesamtgröße aller Funde.
    /// </summary>
    public static JsonObject Grosse(string ordner, long minGroesse, int max, Melder melden, CancellationToken abbruch)
    {
        var funde = new List<(string pfad, long bytes, DateTime geaendert)>();
        long anzahl = 0, summe = 0;
        var uhr = System.Diagnostics.Stopwatch.StartNew();

        // The walk always runs with the system-folder exclusions active.
        foreach (var f in Dateien(ordner, minGroesse, false, abbruch))
        {
            // Every find is kept in memory so the whole list can be sorted afterwards. If Length
            // or LastWriteTime throws, the file is neither listed nor counted.
            try { funde.Add((f.FullName, f.Length, f.LastWriteTime)); anzahl++; summe += f.Length; } catch { }
            // The stopwatch throttles callbacks. The reported folder is the one of the current
            // file.
            if (uhr.ElapsedMilliseconds > 200) { uhr.Restart(); melden("suchen", anzahl, summe, f.DirectoryName ?? ""); }
        }

        var arr = new JsonArray();
        foreach (var (pfad, bytes, geaendert) in funde.OrderByDescending(x => x.bytes).Take(max))
        {
            arr.Add(new JsonObject
            {
                ["p"] = pfad,
                ["b"] = bytes,
                ["d"] = geaendert.ToString("yyyy-MM-ddTHH:mm:ss"),
                ["typ"] = Path.GetExtension(pfad).TrimStart('.').ToLowerInvariant(),
            });
        }
        // "mehr" signals that the list was cut. For example, 250 finds with max 100 return the 100
        // largest files, and "mehr" is true. The count and sum still cover all 250.
        return new JsonObject { ["dateien"] = arr, ["anzahl"] = anzahl, ["summe"] = summe, ["mehr"] = funde.Count > max };
    }

    /// <summary>
    /// Gleiche Inhalte unter einem Ordner finden — mehrstufig: erst nach Größe
    /// gruppieren (billig), dann Teil-Hash (64 KB), dann nur bei gleichem Teil-Hash
    /// den vollen Inhalt.
    /// </summary>
    public static JsonObject Doppelte(string ordner, long minGroesse, Melder melden, CancellationToken abbruch)
    {
        // 1. Nach Dateigröße gruppieren — nur wo mindestens zwei gleich groß sind,
        //    lohnt ein Hash. Leere Dateien sind alle "gleich", also mindestens 1 Byte.
        var nachGroesse = new Dictionary<long, List<FileInfo>>();
        long dateien = 0;
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        foreach (var f in Dateien(ordner, Math.Max(1, minGroesse), false, abbruch))
        {
            long groesse; try { groesse = f.Length; } catch { continue; }
            if (!nachGroesse.TryGetValue(groesse, out var liste)) nachGroesse[groesse] = liste = new();
            liste.Add(f);
            dateien++;
            if (uhr.ElapsedMilliseconds > 200) { uhr.Restart(); melden("suchen", dateien, 0, f.DirectoryName ?? ""); }
        }

        // This list only provides the total for progress: every file that shares its size with at
        // least one other file.
        var kandidaten = nachGroesse.Where(k => k.Value.Count > 1).SelectMany(k => k.Value).ToList();
        long erledigt = 0, noetig = kandidaten.Count;

        // 2./3. pro Größengruppe: Teil-Hash, dann vollen Hash nur bei Übereinstimmung
        var gruppen = new List<(string hash, long bytes, List<FileInfo> dateien)>();
        // Larger sizes are handled first, so the most space-relevant groups are hashed before a
        // likely cancellation.
        foreach (var (groesse, gleich) in nachGroesse.Where(k => k.Value.Count > 1).OrderByDescending(k => k.Key))
        {
            abbruch.ThrowIfCancellationRequested();
            // 2. Teil-Hash
            var teil = new Dictionary<string, List<FileInfo>>();
            foreach (var f in gleich)
            {
                // Hashes at most the first 64 KB. A null result means the file could not be read,
                // and it drops out of comparison.
                var t = Pruefsumme(f.FullName, 65536);
                erledigt++;
                if (uhr.ElapsedMilliseconds > 200) { uhr.Restart(); melden("vergleichen", erledigt, noetig, f.FullName); }
                if (t is null) continue;
                if (!teil.TryGetValue(t, out var l)) teil[t] = l = new();
                l.Add(f);
            }
            // 3. voller Hash nur innerhalb einer Teil-Hash-Gruppe
            foreach (var kl in teil.Values.Where(x => x.Count > 1))
            {
                // For files up to 64 KB the prefix hash already covers the whole content, so the
                // group is accepted without a second read. The hash is recomputed from the first
                // file only to label the group.
                if (groesse <= 65536) { gruppen.Add(("" + Pruefsumme(kl[0].FullName, 65536), groesse, kl)); continue; }
                var voll = new Dictionary<string, List<FileInfo>>();
                foreach (var f in kl)
                {
                    abbruch.ThrowIfCancellationRequested();
                    // The full read passes the token so that hashing a very large file can be
                    // cancelled.
                    var h = Pruefsumme(f.FullName, long.MaxValue, abbruch);
                    if (uhr.ElapsedMilliseconds > 200) { uhr.Restart(); melden("vergleichen", erledigt, noetig, f.FullName); }
                    if (h is null) continue;
                    if (!voll.TryGetValue(h, out var l)) voll[h] = l = new();
                    l.Add(f);
                }
                // Files whose full hash matched nothing else in the group are dropped here.
                foreach (var (hash, gl) in voll)
                    if (gl.Count > 1) gruppen.Add((hash, groesse, gl));
            }
        }

        // Absteigend nach den Kopien, die so wegfallen würden — Größe allein zeigt
        // für "Gleiche Dateien finden" nicht, was sich am meisten löschen lässt.
        var arr = new JsonArray();
        long verloren = 0;
        // Sorting uses the bytes freed by keeping one copy. Three copies of 10 MB give 20 MB and
        // rank above two copies of 15 MB, which give 15 MB.
        foreach (var g in gruppen.OrderByDescending(g => g.bytes * (g.dateien.Count - 1)))
        {
            verloren += g.bytes * (g.dateien.Count - 1);
            var liste = new JsonArray();
            // The oldest creation time comes first. Files whose time cannot be read go last.
            foreach (var f in g.dateien.OrderBy(f => { try { return f.CreationTime; } catch { return DateTime.MaxValue; } }))
            {
                DateTime geaendert;
                try { geaendert = f.LastWriteTime; } catch { geaendert = DateTime.MinValue; }
                liste.Add(new JsonObject { ["p"] = f.FullName, ["d"] = geaendert.ToString("yyyy-MM-ddTHH:mm:ss") });
            }
            // The hash is cut to 16 hex characters for display; the Min guards against a shorter
            // string.
            arr.Add(new JsonObject { ["b"] = g.bytes, ["h"] = g.hash[..Math.Min(16, g.hash.Length)], ["dateien"] = liste });
        }
        // "anzahl" counts all scanned files of at least 1 byte, not just the duplicates.
        return new JsonObject { ["gruppen"] = arr, ["anzahl"] = dateien, ["ueberzaehlig"] = verloren };
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the first 'bis' bytes, or null on any error other than
    /// cancellation. The sharing flags allow reading files that other processes hold open for
    /// writing or deletion.
    /// </summary>
    private static string? Pruefsumme(string pfad, long bis, CancellationToken abbruch = default)
    {
        try
        {
            using var quelle = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan);
            using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var puffer = new byte[65536];
            long gelesen = 0;
            int n;
            // The Min caps the last read so that exactly 'bis' bytes are hashed. The cast cannot
            // overflow because the value is at most the buffer size.
            while (gelesen < bis && (n = quelle.Read(puffer, 0, (int)Math.Min(puffer.Length, bis - gelesen))) > 0)
            {
                h.AppendData(puffer, 0, n);
                gelesen += n;
                // Cancellation is checked only when the running total lands exactly on a multiple
                // of 16 MiB, i.e. once per 256 full 64 KB reads.
                if ((gelesen & 0xFFFFFF) == 0) abbruch.ThrowIfCancellationRequested();
            }
            return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation reaches the caller instead of being turned into a null
            // hash.
            throw;
        }
        catch { return null; }
    }
}
