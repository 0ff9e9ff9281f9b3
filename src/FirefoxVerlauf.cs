/*
 * Empties the browsing history in a Firefox places.sqlite database and reports how many bytes the
 * database and its WAL shrank and how many visit rows there were. Leeren opens the file without
 * creating it, tests the write lock, writes a backup copy, then registers placeholder SQL
 * functions so that triggers can run during the deletes. All deletes run in one transaction;
 * VACUUM and a WAL checkpoint follow afterwards. The small helpers check tables and columns first,
 * so older or newer schemas only skip the steps they cannot support.
 */
using Microsoft.Data.Sqlite;

namespace NorriRex.Kern;

public static class FirefoxVerlauf
{
    // eingebaute SQLite-Funktionen und Schlüsselwörter; alles andere, was in Auslösern aufgerufen
    // wird, bekommt vor dem Löschen eine Ersatzfunktion
    private static readonly HashSet<string> Eingebaut = new(StringComparer.OrdinalIgnoreCase)
    { "abs","changes","char","coalesce","glob","hex","ifnull","iif","instr","length","like","likelihood",
      "likely","lower","ltrim","max","min","nullif","printf","quote","random","randomblob","replace",
      "round","rtrim","substr","substring","trim","typeof","unicode","unlikely","upper","zeroblob",
      "count","sum","total","avg","group_concat","date","time","datetime","julianday","strftime",
      "unixepoch","json","json_extract","exists","in","values","select","insert","update","delete",
      "where","and","or","not","on","when","then","case","else","end","begin","as","from","into",
      "set","cast","raise","trigger","table","if" };

    /// <summary>
    /// Looks the name up in sqlite_master with a bound parameter, so only real tables count; views
    /// and triggers of the same name return false.
    /// </summary>
    private static bool Tabelle(SqliteConnection c, string name)
    { using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$n"; cmd.Parameters.AddWithValue("$n", name); return Convert.ToInt64(cmd.ExecuteScalar()) > 0; }

    private static bool Spalte(SqliteConnection c, string tabelle, string spalte)
    { using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info($t) WHERE name=$s"; cmd.Parameters.AddWithValue("$t", tabelle); cmd.Parameters.AddWithValue("$s", spalte); return Convert.ToInt64(cmd.ExecuteScalar()) > 0; }

    /// <summary>
    /// A NULL scalar result becomes 0 rather than an exception from Convert.
    /// </summary>
    private static long Zahl(SqliteConnection c, string sql)
    { using var cmd = c.CreateCommand(); cmd.CommandText = sql; return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L); }

    private static void Tun(SqliteConnection c, string sql, SqliteTransaction? tr = null)
    { using var cmd = c.CreateCommand(); cmd.CommandText = sql; cmd.Transaction = tr; cmd.ExecuteNonQuery(); }

    /// <summary>
    /// Adds the main file and its -wal file; a missing or unreadable file counts as zero bytes.
    /// </summary>
    private static long Groesse(string pfad)
    {
        long gesamt = 0;
        foreach (string datei in new[] { pfad, pfad + "-wal" })
        {
            try { if (File.Exists(datei)) gesamt += new FileInfo(datei).Length; } catch { }
        }
        return gesamt;
    }

    /// <summary>
    /// The byte result is clamped at zero: with 5 MB before and 6 MB after, it returns 0 rather
    /// than a negative number.
    /// </summary>
    public static (long Bytes, long Besuche) Leeren(string places)
    {
        // Größe vorher messen (Datenbank und WAL)
        long vorher = Groesse(places);
        // die Verbindung öffnet ohne Anlegen; fehlende Datei ist eine Ausnahme (keine leere Datei anlegen)
        var csb = new SqliteConnectionStringBuilder { DataSource = places, Mode = SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 5 };
        // Counted before the transaction so the number reflects the visits that were removed.
        long besuche;
        using (var db = new SqliteConnection(csb.ToString()))
        {
            db.Open();
            // The busy timeout makes SQLite wait up to 3000 ms for a lock before reporting it as
            // busy.
            Tun(db, "PRAGMA busy_timeout=3000");
            // BEGIN IMMEDIATE + ROLLBACK als Gesperrtheitsprüfung (räumt die Schreibsperre danach auf)
            Tun(db, "BEGIN IMMEDIATE");
            // If another process holds the write lock, BEGIN IMMEDIATE throws here, before any
            // backup or delete has happened.
            Tun(db, "ROLLBACK");

            // Sicherungskopie vor dem Leeren; misslingt sie ohne Datenbankfehler, wird trotzdem geleert
            try
            {
                string sicherung = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Programm.Name, "sicherung");
                Directory.CreateDirectory(sicherung);
                // The parent folder name keeps backups of different profiles apart: for a profile
                // folder named "abc.default" the backup is "firefox-abc.default-places.sqlite".
                string kennung = new DirectoryInfo(Path.GetDirectoryName(places)!).Name;
                string dateiname = Path.Combine(sicherung, "firefox-" + kennung + "-places.sqlite");
                // The old backup is removed so the new backup starts from an empty file.
                if (File.Exists(dateiname)) File.Delete(dateiname);
                var zielcsb = new SqliteConnectionStringBuilder { DataSource = dateiname, Pooling = false };
                using (var ziel = new SqliteConnection(zielcsb.ToString()))
                { ziel.Open(); db.BackupDatabase(ziel); }
            }
            catch (SqliteException) { throw; }
            catch { }

            // in Auslösern aufgerufene, nicht eingebaute Funktionen als Ersatz registrieren
            var fremd = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type='trigger' AND sql IS NOT NULL";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Any identifier followed by "(" that is not in Eingebaut counts as a function
                    // call, for example "my_fn(" inside a trigger body.
                    foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(r.GetString(0), @"\b([A-Za-z_][A-Za-z0-9_]*)\s*\("))
                        if (!Eingebaut.Contains(m.Groups[1].Value)) fremd.Add(m.Groups[1].Value);
                }
            }
            // Without these do-nothing functions returning NULL, a trigger that fires on DELETE
            // would fail with an unknown function and abort the transaction.
            foreach (string f in fremd) db.CreateFunction<object?>(f, (object?[]? _) => null);
            besuche = Tabelle(db, "moz_historyvisits") ? Zahl(db, "SELECT COUNT(*) FROM moz_historyvisits") : 0L;

            // alle Löschungen in einer Transaktion
            using (var tr = db.BeginTransaction())
            {
                if (Tabelle(db, "moz_historyvisits")) Tun(db, "DELETE FROM moz_historyvisits", tr);
                if (Tabelle(db, "moz_historyvisits_extra")) Tun(db, "DELETE FROM moz_historyvisits_extra", tr);
                if (Tabelle(db, "moz_inputhistory")) Tun(db, "DELETE FROM moz_inputhistory", tr);
                if (Tabelle(db, "moz_annos") && Tabelle(db, "moz_anno_attributes"))
                    Tun(db, "DELETE FROM moz_annos WHERE anno_attribute_id IN (SELECT id FROM moz_anno_attributes WHERE name LIKE 'downloads/%')", tr);
                if (Tabelle(db, "moz_places"))
                {
                    // With a foreign_count column, only places with a count of zero are deleted;
                    // otherwise places referenced by moz_bookmarks.fk, or by moz_keywords.place_id
                    // where that column exists, are kept.
                    string ohne = Spalte(db, "moz_places", "foreign_count") ? "foreign_count = 0"
                        : "id NOT IN (SELECT fk FROM moz_bookmarks WHERE fk IS NOT NULL)" +
                          (Tabelle(db, "moz_keywords") && Spalte(db, "moz_keywords", "place_id")
                            ? " AND id NOT IN (SELECT place_id FROM moz_keywords WHERE place_id IS NOT NULL)" : "");
                    Tun(db, "DELETE FROM moz_places WHERE " + ohne, tr);
                    var sets = new List<string>();
                    if (Spalte(db, "moz_places", "visit_count")) sets.Add("visit_count = 0");
                    if (Spalte(db, "moz_places", "last_visit_date")) sets.Add("last_visit_date = NULL");
                    // Places that remain are reset to unvisited, but only the columns present in
                    // this schema are touched.
                    if (sets.Count > 0) Tun(db, "UPDATE moz_places SET " + string.Join(", ", sets), tr);
                    foreach (var (tab, feld) in new[] { ("moz_annos", "place_id"), ("moz_places_metadata", "place_id"),
                        ("moz_places_extra", "place_id"), ("moz_previews_tombstones", "") })
                    {
                        // Removes rows whose place no longer exists after the delete above; an
                        // entry with an empty column name is skipped.
                        if (feld != "" && Tabelle(db, tab) && Spalte(db, tab, feld))
                            Tun(db, $"DELETE FROM {tab} WHERE {feld} NOT IN (SELECT id FROM moz_places)", tr);
                    }
                    // Keeps only the origins that a remaining place still points to.
                    if (Tabelle(db, "moz_origins") && Spalte(db, "moz_places", "origin_id"))
                        Tun(db, "DELETE FROM moz_origins WHERE id NOT IN (SELECT origin_id FROM moz_places WHERE origin_id IS NOT NULL)", tr);
                }
                tr.Commit();
            }
            // VACUUM cannot run inside a transaction, so it runs after the commit, and a failure
            // there leaves the committed deletes in place.
            try { Tun(db, "VACUUM"); } catch { }
            // TRUNCATE resets the WAL file to zero bytes, which is what the size measured
            // afterwards includes.
            try { Tun(db, "PRAGMA wal_checkpoint(TRUNCATE)"); } catch { }
        }
        // Pooling is off, but clearing the pools makes sure no pooled handle still keeps the files
        // open before they are measured.
        SqliteConnection.ClearAllPools();
        return (Math.Max(0, vorher - Groesse(places)), besuche);
    }
}
