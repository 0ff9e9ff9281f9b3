/*
 * Acts as a JSON command dispatcher between a user interface and the cleaning routines. Aufruf
 * parses a request with id, m and p, Ausfuehren picks the handler by m, and the answer goes back
 * either as {id, ok, d} or as {id, ok=false, fehler}. Progress and state changes go out separately
 * through the Ereignis event as {e, d}. A scan keeps one result per area in funde under
 * fundSperre, and detail views, exclusions and the later clean-up all read that result. Long jobs
 * run one at a time through Lauf and can be cancelled, while the scheduled run OhneFenster uses
 * the same Aufraeumen path and reports to the settings and a size-capped log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace NorriRex.Kern;

[SupportedOSPlatform("windows")]
public sealed class Dienst
{
    /// <summary>
    /// Supplies the administrator state, the executable path, the autostart switch and the calls
    /// that open paths or show a folder picker.
    /// </summary>
    private readonly IHost host;
    public Einstellungen Einstellungen { get; }
    public Lizenz Lizenz { get; }
    public Aktualisierung Update { get; }

    /// <summary>
    /// Receives every JSON text built by Melden. Handlers that run on the thread pool also raise
    /// it, so subscribers can be called from worker threads.
    /// </summary>
    public event Action<string>? Ereignis;

    // Fund-Liste zwischen "suchen" und "aufraeumen" (die UI überträgt die Liste nicht noch einmal)
    private readonly Dictionary<string, Ergebnis> funde = new();
    /// <summary>
    /// Guards funde and also the cached task-scheduler info in zpInfo and zpZeit.
    /// </summary>
    private readonly object fundSperre = new();
    /// <summary>
    /// Set by "updateHolen" and required by "updateStarten", so a download must come before the
    /// start.
    /// </summary>
    private string? updateDatei;
    /// <summary>
    /// Non-null only while a Lauf job runs. It serves as the busy flag, and "abbrechen" uses it to
    /// cancel.
    /// </summary>
    private CancellationTokenSource? abbruch;
    /// <summary>
    /// Time of the last progress event that Gebremst let through. It is shared by all jobs.
    /// </summary>
    private DateTime meldung;
    private readonly string datenOrdner;

    public Dienst(string daten, IHost host)
    {
        datenOrdner = daten;
        this.host = host;
        // Lizenz must be created before Aktualisierung, because Aktualisierung is constructed with
        // it.
        Einstellungen = new Einstellungen(daten);
        Lizenz = new Lizenz(daten);
        Update = new Aktualisierung(Lizenz);
    }

    /// <summary>
    /// Returns the stored value only when key s holds a JSON boolean. A missing key or any other
    /// kind of value gives vorgabe.
    /// </summary>
    public bool Schalter(string s, bool vorgabe)
    {
        return Einstellungen.Alle()[s] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : vorgabe;
    }

    /// <summary>
    /// Wraps the event name and payload into one JSON object. For example, Melden("lizenz", z)
    /// yields {"e":"lizenz","d":{...}}. Nothing happens when no subscriber is attached.
    /// </summary>
    public void Melden(string e, object? d) => Ereignis?.Invoke(JsonSerializer.Serialize(new { e, d }));

    /// <summary>
    /// Throws the fixed text "GESPERRT", which reaches the caller in the fehler field, so every
    /// licence-bound handler fails in the same recognizable way.
    /// </summary>
    private void Sperre()
    {
        if (!Lizenz.Darf()) throw new Exception("GESPERRT");
    }

    /// <summary>
    /// Runs the work on the thread pool and refuses a second job while one is active. A
    /// cancellation becomes the message "Abgebrochen.". The finally block clears the busy flag even
    /// after a failure, so the next job can start.
    /// </summary>
    private async Task<T> Lauf<T>(Func<CancellationToken, T> arbeit)
    {
        if (abbruch != null) throw new Exception("Es läuft schon eine Suche oder ein Aufräumen. Bitte erst warten oder abbrechen.");
        abbruch = new CancellationTokenSource();
        try { return await Task.Run(() => arbeit(abbruch.Token)); }
        catch (OperationCanceledException) { throw new Exception("Abgebrochen."); }
        finally { abbruch.Dispose(); abbruch = null; }
    }

    /// <summary>
    /// Returns true when a progress event should be dropped, which keeps events to at most one per
    /// 120 ms. For example, calls at 0, 50 and 130 ms give false, true, false. The first call
    /// passes because meldung starts at DateTime.MinValue. Passing immer=true skips the check but
    /// still resets the clock.
    /// </summary>
    private bool Gebremst(bool immer = false)
    {
        var jetzt = DateTime.UtcNow;
        if (!immer && (jetzt - meldung).TotalMilliseconds < 120) return true;
        meldung = jetzt;
        return false;
    }

    // ---------------------------------------------------------------- Verteiler

    public async Task<string> Aufruf(string roh)
    {
        // Declared outside the try so that an error response still echoes the request id. If
        // parsing fails before the id is read, the response carries 0.
        long id = 0;
        try
        {
            var auftrag = JsonNode.Parse(roh)!.AsObject();
            id = (long?)auftrag["id"] ?? 0;
            // A missing or non-object p becomes an empty object, so handlers can index it without
            // null checks.
            var p = auftrag["p"] as JsonObject ?? new JsonObject();
            // A missing m becomes "", which falls through to the unknown-call exception.
            var ergebnis = await Ausfuehren((string?)auftrag["m"] ?? "", p);
            return JsonSerializer.Serialize(new { id, ok = true, d = ergebnis });
        }
        catch (Exception ex)
        {
            // Every exception, including unparsable input, ends here as ok=false with its message.
            // Aufruf therefore answers with JSON rather than throwing.
            return JsonSerializer.Serialize(new { id, ok = false, fehler = ex.Message });
        }
    }

    // Der Mailserver-Zugang hat in den Einstellungen für den Bildschirm nichts zu suchen.
    private static JsonObject OhneGeheimes(JsonObject a) { a.Remove("mailServer"); return a; }

    /// <summary>
    /// Keeps only non-empty entries of a JSON array. For example, ["a","",null] gives ["a"], and a
    /// node that is not an array gives an empty list.
    /// </summary>
    private static List<string> Texte(JsonNode? n)
        => n is JsonArray a ? a.Select(x => (string?)x ?? "").Where(x => x != "").ToList() : new();

    // Alles, was der Bildschirm braucht, in einem Aufruf: Laufwerke mit freiem Speicher, die
    // Vorgemerkten und die Zeitplan-Werte. Darum ein Weg und nicht drei.
    private JsonObject Stand()
    {
        // Besides building the view, NeustartEigene may rewrite "vorgemerkt", and
        // ZeitplanInfo(false) may start a background refresh.
        var e = Einstellungen.Alle();
        return new JsonObject
        {
            ["laufwerke"] = JsonSerializer.SerializeToNode(Win.Laufwerke()),
            ["gesamtFrei"] = (long?)e["statGesamt"] ?? 0,   // Ersparnis zählt bereits freigegebene Bytes hoch
            ["letztes"] = e["statLetztes"]?.DeepClone(),
            ["vorgemerkt"] = NeustartEigene().Count,
            ["zeitplan"] = e["zeitplan"]?.DeepClone(),
            ["zeitplanLetztes"] = e["zeitplanLetztes"]?.DeepClone(),
            ["zeitplanInfo"] = ZeitplanInfo(false).DeepClone()      // die Abfrage wartet nicht
        };
    }

    // Der Bildschirm wartet nicht auf die Windows-Abfrage: geliefert wird der Wert aus dem
    // Speicher, und ist er älter als eine Minute, wird er im Hintergrund neu geholt.
    public JsonObject ZeitplanInfo(bool frisch)
    {
        // The fresh path blocks on the Windows query and replaces the cache. The caller receives a
        // deep clone, so changes to the returned object do not reach the cached one.
        if (frisch)
        {
            var info = Zeitplan.Info();
            lock (fundSperre) { zpInfo = info; zpZeit = DateTime.Now; }
            return (JsonObject)info.DeepClone();
        }
        JsonObject alt;
        bool abgelaufen;
        // Cloning under the lock avoids reading the cache while a fresh query replaces it. Age is
        // measured in local time against zpZeit.
        lock (fundSperre) { alt = (JsonObject)zpInfo.DeepClone(); abgelaufen = (DateTime.Now - zpZeit).TotalSeconds > 60; }
        // Interlocked.Exchange lets only one background refresh run; zpLaedt goes back to 0 in the
        // finally. The new value arrives later as a "zeitplan" event, while this call returns the
        // old one. Because zpZeit starts at MinValue, the first call returns {vorhanden:false} and
        // starts a refresh.
        if (abgelaufen && Interlocked.Exchange(ref zpLaedt, 1) == 0)
            Task.Run(() => { try { Melden("zeitplan", ZeitplanInfo(true)); } catch { } finally { zpLaedt = 0; } });
        return alt;
    }

    /// <summary>
    /// Placeholder that callers see until the first query has finished.
    /// </summary>
    private JsonObject zpInfo = new() { ["vorhanden"] = false };
    private DateTime zpZeit = DateTime.MinValue;
    /// <summary>
    /// Holds 1 while a background refresh is running and 0 otherwise.
    /// </summary>
    private int zpLaedt;

    // Einmaliger Abgleich beim Start: ist eine Aufgabe eingestellt, aber anders als das Programm,
    // das gerade läuft, gehört sie neu angelegt. Das passiert nach jedem Update und nach dem
    // Verschieben des Ordners. Die Meldung geht per Ereignis; der Bildschirm fragt nicht.
    public void ZeitplanPruefen()
    {
        try
        {
            // Without a plan, with the plan switched off, or without administrator rights, only
            // the cache is refreshed, and no event is sent.
            if (Einstellungen.Alle()["zeitplan"] is not JsonObject plan) { ZeitplanInfo(true); return; }
            if ((string?)plan["art"] is null or "aus" || !host.Admin) { ZeitplanInfo(true); return; }
            var info = ZeitplanInfo(true);
            var stand = (string?)info["exe"] ?? "";
            // The registered path is compared to the running executable with surrounding quotes
            // removed and without regard to case. A missing task or any other path leads to
            // re-registration.
            if (!((bool?)info["vorhanden"] ?? false)
                || !string.Equals(stand.Trim('"'), host.Exe, StringComparison.OrdinalIgnoreCase))
            {
                Zeitplan.Setzen(plan, host.Exe);
                ZeitplanLog("Aufgabe neu angelegt (fehlte oder alter Pfad: " + stand + ")");
                info = ZeitplanInfo(true);
            }
            Melden("zeitplan", info);
        }
        catch (Exception e) { ZeitplanLog("Prüfung beim Start: " + e.Message); }
    }

    /// <summary>
    /// Fetches the server version through Lizenz and compares it with the running version. When the
    /// server returns no version, neu is false.
    /// </summary>
    public async Task<JsonObject> UpdatePruefen()
    {
        await Lizenz.VersionHolen();
        var z = Lizenz.Zustand();
        var server = (string?)z["serverVersion"] ?? "";
        return new JsonObject
        {
            ["neu"] = server != "" && Aktualisierung.Neuer(server, Programm.Version),
            ["version"] = server,
            ["hinweis"] = (string?)z["versionHinweis"] ?? "",
            ["hinweisEn"] = (string?)z["versionHinweisEn"] ?? ""
        };
    }

    /// <summary>
    /// Tries long, int, double, uint and finally decimal, in that order. A double is truncated, so
    /// 3.9 gives 3. A null or non-value node, or a failing decimal read, gives 0.
    /// </summary>
    public static long Zahl(JsonNode? n)
    {
        if (n is not JsonValue v) return 0;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<double>(out var d)) return (long)d;
        if (v.TryGetValue<uint>(out var u)) return u;
        try { return (long)v.GetValue<decimal>(); } catch { return 0; }
    }

    /// <summary>Trägt den Lauf in Protokoll ein. Der Hintergrund-Lauf schreibt sonst in die Luft:
    /// wer wissen will, was der Zeitplan wie lange tut und wann er zuletzt fertig war, hatte
    /// bisher nur "letzter Lauf". Die Datei wächst nicht endlos.</summary>
    public void ZeitplanLog(string text)
    {
        // Reads the whole file, appends one timestamped line and keeps the last 300 lines. For
        // example, 301 lines shrink to 300 by dropping the oldest. Any I/O error is swallowed, so
        // logging never breaks the caller.
        try
        {
            var weg = Path.Combine(datenOrdner, "zeitplan.log");
            var zeilen = File.Exists(weg) ? File.ReadAllLines(weg).ToList() : new List<string>();
            zeilen.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}");
            if (zeilen.Count > 300) zeilen = zeilen.Skip(zeilen.Count - 300).ToList();
            File.WriteAllLines(weg, zeilen);
        }
        catch { }
    }

    /// <summary>
    /// Each case returns the object that becomes d in the response. Failures are reported only by
    /// throwing, and Aufruf turns them into fehler.
    /// </summary>
    private async Task<object?> Ausfuehren(string m, JsonObject p)
    {
        switch (m)
        {
            // Bundles everything the screen needs at startup: settings without the mailServer
            // entry, licence state, the area catalogue with options and availability, the current
            // Stand, and the mail server in its public form.
            case "start":
                return new
                {
                    version = Programm.Version,
                    produkt = Programm.Produkt,
                    shop = "https://vendor.example/product/system-cleaner/",
                    feedback = "https://vendor.example/system-cleaner-feedback/",
                    einst = OhneGeheimes(Einstellungen.Alle()),
                    lizenz = Lizenz.Zustand(),
                    autostart = host.AutostartAn,
                    admin = host.Admin,
                    wasIstNeu = Kern.Texte.WasIstNeu,
                    stand = Stand(),
                    bereiche = Bereich.Alle.Select(b => new { id = b.Id, gruppe = b.Gruppe, standard = b.Standard, admin = b.Admin, neustart = b.Neustart, vorhanden = b.Vorhanden(Einstellungen), optionen = b.Optionen.Select(o => new { id = o.id, an = o.vorgabe }), mitAlter = b.MitAlter }),
                    mailServer = LanvedorMail.Oeffentlich(Einstellungen)
                };

            case "stand": return Stand();
            case "einstellung":
                var s = (string?)p["s"] ?? "";
                // Empty keys, statistics keys, the schedule status, the pending-deletion list and
                // the mail server cannot be written this way. The handler answers false instead of
                // throwing.
                if (s == "" || s.StartsWith("stat") || s == "zeitplanLetztes" || s == "vorgemerkt"
                    || s == "mailServer")
                    return false;   // Eigenbaustand und Geheimnisse. Der Mailserver geht über mailServer-Aufrufe.
                if (s == "optionen") lock (fundSperre) { funde.Clear(); }   // sonst zeigen die Vorschauen alte Ergebnisse
                Einstellungen.Setzen(s, p["w"]);
                return true;

            // Der Mailserver: Passwörter gehen nicht an den Bildschirm.

            case "mailServer":
                return LanvedorMail.Oeffentlich(Einstellungen);
            case "mailServerTesten":
            {
                // speichern defaults to true and unsicher to false when the request leaves them
                // out.
                var a = (string?)p["adresse"] ?? "";
                var b = (string?)p["benutzer"] ?? "";
                var k = (string?)p["kennwort"] ?? "";
                var u = (bool?)p["unsicher"] ?? false;
                var sp = (bool?)p["speichern"] ?? true;
                // Die Prüfung an die Warteschlange legen, sonst hängt der Bildschirm bis zum Zeitlimit.
                var ab = await Task.Run(() => LanvedorMail.Testen(Einstellungen, a, b, k, u, sp));
                lock (fundSperre) { funde.Remove("lanvedorMailServer"); }   // sonst steht später ein veralteter Eintrag im Ergebnis
                ab["stand"] = LanvedorMail.Oeffentlich(Einstellungen);
                return ab;
            }
            case "mailServerEntfernen":
                // Stores null under mailServer and then returns the public form, which now
                // reflects the removal.
                Einstellungen.Setzen("mailServer", null);
                lock (fundSperre) { funde.Remove("lanvedorMailServer"); }
                return LanvedorMail.Oeffentlich(Einstellungen);

            case "autostart":
                // Returns the host's actual state after the change rather than echoing the
                // requested value.
                host.Autostart((bool?)p["an"] ?? false);
                return host.AutostartAn;

            case "link":
                var url = (string?)p["url"] ?? "";
                // Only two fixed prefixes are opened, one web address and one mailto address.
                // Anything else throws before the host is involved.
                if (!url.StartsWith("https://vendor.example/") && !url.StartsWith("mailto:info@vendor.example"))
                    throw new Exception("Diese Adresse öffnet LANVEDOR System Cleaner nicht.");
                host.Oeffnen(url);
                return true;

            // Ordner hinter einem Fund im Explorer öffnen. Die Datei wird markiert, nicht gestartet.
            // Nur Pfade, die es gibt.
            case "explorer":
            {
                // The recycle-bin shell name is handled before the full-path check, because it is
                // not a file-system path. Relative paths throw. A file is selected in Explorer, a
                // folder is opened, and a path that no longer exists throws.
                var pfad = ((string?)p["pfad"] ?? "").Trim();
                if (pfad == "shell:RecycleBinFolder") { host.Oeffnen("shell:RecycleBinFolder"); return true; }
                if (!Path.IsPathFullyQualified(pfad)) throw new Exception("Ungültiger Pfad.");
                if (File.Exists(pfad)) Win.Ausfuehren("explorer.exe", $"/select,\"{pfad}\"", 5);
                else if (Directory.Exists(pfad)) host.Oeffnen(pfad);
                else throw new Exception("Diesen Ordner gibt es nicht mehr.");
                return true;
            }

            case "ordnerWaehlen":
                return host.OrdnerWaehlen((string?)p["vorschlag"] ?? "");

            case "abbrechen":
                // Does nothing when no job is running.
                abbruch?.Cancel();
                return true;

            // -------------------------------------------------------------- Suchen (löscht nichts)

            case "scannen":
                // Unknown ids are skipped, but von still counts them. For example, with
                // ["a","x","b"] and x unknown, the events carry nr 1 and 2 with von 3.
                var ids = Texte(p["ids"]);
                // Read once here and handed to every area's search inside the job.
                bool admin = host.Admin;
                return await Lauf(t =>
                {
                    var liste = new JsonArray();
                    int i = 0;
                    foreach (var id in ids)
                    {
                        var b = Bereich.Finden(id);
                        if (b == null) continue;
                        Melden("scan", new { id, phase = "start", nr = ++i, von = ids.Count, dateien = 0, bytes = 0 });
                        Ergebnis ergebnis;
                        try
                        {
                            // Progress from inside an area goes through Gebremst. The start and
                            // finish events are always sent.
                            ergebnis = b.Suchen(Einstellungen, admin, (bid, n, by) =>
                            {
                                if (!Gebremst()) Melden("scan", new { id = bid, phase = "laeuft", nr = i, von = ids.Count, dateien = n, bytes = by });
                            }, t);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception e) { ergebnis = new Ergebnis { Id = id, Hinweis = e.Message }; }

                        // Overwrites any earlier result for the area. details, ausschliessen and
                        // aufraeumen all read from here.
                        lock (fundSperre) { funde[id] = ergebnis; }
                        var je = ErgebnisJson(ergebnis);
                        liste.Add(je);
                        Melden("scan", new { id, phase = "fertig", nr = i, von = ids.Count, ergebnis = je });
                    }
                    return liste;
                });

            case "details":
            {
                var id = (string?)p["id"] ?? "";
                Ergebnis? r;
                lock (fundSperre) { funde.TryGetValue(id, out r); }
                if (r == null) throw new Exception("Bitte erst scannen.");
                // The default is 1500, and values are clamped to 10..5000. For example, 20000
                // becomes 5000 and 3 becomes 10. mehr tells the screen that the list was cut.
                int max = Math.Clamp((int?)p["max"] ?? 1500, 10, 5000);
                var liste = new JsonArray();
                foreach (var f in r.Dateien.Take(max))
                    liste.Add(new JsonObject { ["p"] = f.Pfad, ["b"] = f.Groesse, ["d"] = f.Geaendert.ToString("yyyy-MM-ddTHH:mm:ss"), ["aus"] = r.Ausgeschlossen.Contains(f.Pfad) });
                return new JsonObject
                {
                    ["dateien"] = liste,
                    ["anzahl"] = r.Anzahl,
                    ["mehr"] = r.Dateien.Count > max,
                    ["ordner"] = Bereich.Finden(id)?.Quellen(Einstellungen).Select(q => q.Ordner).FirstOrDefault(Directory.Exists) ?? ""
                };
            }

            case "ausschliessen":
            {
                var id = (string?)p["id"] ?? "";
                Ergebnis? r;
                lock (fundSperre) { funde.TryGetValue(id, out r); }
                if (r == null) throw new Exception("Bitte erst scannen.");
                // aus defaults to true, which adds the given paths to the exclusions; false
                // removes them. The returned totals are recomputed through ErgebnisJson.
                bool aus = (bool?)p["aus"] ?? true;
                lock (fundSperre)
                    foreach (var pf in Texte(p["pfade"]))
                        if (aus) r.Ausgeschlossen.Add(pf); else r.Ausgeschlossen.Remove(pf);
                return ErgebnisJson(r);
            }

            // ---------------------------------------------------------------- Aufräumen

            case "aufraeumen":
                // The licence is checked before the job starts. fenster=true marks the run as
                // interactive in statLetztes.
                Sperre();
                var zielIds = Texte(p["ids"]);
                bool vormerken = (bool?)p["vormerken"] ?? false;
                return await Lauf(t => Aufraeumen(zielIds, vormerken, t, true));

            case "neustartVormerken":
            {
                Sperre();
                // Requires both a valid licence and administrator rights, and the literal "ADMIN"
                // is the error text for the second.
                if (!host.Admin) throw new Exception("ADMIN");
                var pfade = Texte(p["pfade"]);
                return Vormerken(pfade);
            }

            case "neustartListe":
                return new JsonArray(NeustartEigene().Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());

            case "neustartZuruecknehmen":
                if (!host.Admin) throw new Exception("ADMIN");
                // Only entries this class recorded are withdrawn, and the stored list is then
                // emptied.
                var zurueck = Win.VormerkungenEntfernen(NeustartEigene());
                Einstellungen.Setzen("vorgemerkt", new JsonArray());
                return zurueck;

            // ------------------------------------------------------------ Sortieren und Suchen

            case "grosseSuchen":
            {
                string ordner = Ordner(p);
                // minMB defaults to 500 and is at least 1, then converted to bytes. For example,
                // 500 gives 524,288,000.
                long min = Math.Max(1, (long?)p["minMB"] ?? 500) * 1024 * 1024;
                return await Lauf(t => Dateisuche.Grosse(ordner, min, 500,
                    (ph, n, b, akt) => { if (!Gebremst()) Melden("suche", new { art = "gross", phase = ph, n, b, akt }); }, t));
            }

            case "doppelteSuchen":
            {
                string ordner = Ordner(p);
                // minKB defaults to 1024 and is at least 1. For example, 1024 gives 1,048,576
                // bytes.
                long min = Math.Max(1, (long?)p["minKB"] ?? 1024) * 1024;
                return await Lauf(t => Dateisuche.Doppelte(ordner, min,
                    (ph, n, b, akt) => { if (!Gebremst()) Melden("suche", new { art = "doppelt", phase = ph, n, b, akt }); }, t));
            }

            case "inPapierkorb":
            {
                // Requires a valid licence and runs as a cancellable Lauf job.
                Sperre();
                var pfade = Texte(p["pfade"]);
                return await Lauf(t =>
                {
                    long frei = 0, dat = 0;
                    var fehler = new JsonArray();
                    foreach (var pfad in pfade)
                    {
                        t.ThrowIfCancellationRequested();
                        // Relative paths and drive roots are rejected. For example, "C:\" trimmed
                        // to "C:" equals its root "C:" and goes to fehler.
                        if (!Path.IsPathFullyQualified(pfad) || Path.GetPathRoot(pfad)?.TrimEnd('\\') == pfad.TrimEnd('\\'))
                        { fehler.Add(pfad); continue; }
                        long bytes = 0;
                        try
                        {
                            // The size is measured before the move. For a folder, the sum skips
                            // reparse points and inaccessible entries. If measuring fails, bytes
                            // stays 0 and the move is still attempted.
                            bytes = File.Exists(pfad) ? new FileInfo(pfad).Length
                                : Directory.Exists(pfad) ? new DirectoryInfo(pfad).EnumerateFiles("*", new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }).Sum(f => f.Length)
                                : 0;
                        }
                        catch { }
                        // Only successful moves count toward ok and bytes. Every failed path is
                        // returned in fehler.
                        if (Win.InPapierkorb(pfad)) { dat++; frei += bytes; }
                        else fehler.Add(pfad);
                    }
                    return new JsonObject { ["ok"] = dat, ["bytes"] = frei, ["fehler"] = fehler };
                });
            }

            // --------------------------------------------------------------- Autostart-Programme

            case "autostartListe":
                // Runs directly on the thread pool, not through Lauf, so it is neither blocked by
                // nor cancellable with a running job.
                return await Task.Run(Autostart.Liste);

            case "autostartSetzen":
            {
                Sperre();
                // an defaults to true.
                var id = (string?)p["id"] ?? ""; var an = (bool?)p["an"] ?? true;
                await Task.Run(() => Autostart.Setzen(id, an));
                return true;
            }

            // ------------------------------------------------ Hinweise auf Programmreste gelöschter Programme

            case "resteSuchen":
                return await Lauf(ResteSuchen);

            // ----------------------------------------------------------------- Zeitplan

            case "zeitplanSetzen":
            {
                // A missing plan means "aus". Switching off skips the licence check, but
                // administrator rights are needed either way.
                var plan = p["plan"] as JsonObject ?? new JsonObject { ["art"] = "aus" };
                if ((string?)plan["art"] != "aus") Sperre();   // raus aus dem Plan ohne Probe geht immer
                if (!host.Admin) throw new Exception("ADMIN");
                await Task.Run(() => Zeitplan.Setzen(plan, host.Exe));
                // The plan is saved and logged before the registration is verified, so a task
                // rejected by Windows still leaves the plan in the settings.
                Einstellungen.Setzen("zeitplan", plan.DeepClone());
                ZeitplanLog("Zeitplan gespeichert: " + plan.ToJsonString());
                var neu = await Task.Run(() => ZeitplanInfo(true));
                if ((string?)plan["art"] != "aus" && !((bool?)neu["vorhanden"] ?? false))
                    throw new Exception("Windows hat die Aufgabe nicht angenommen.");
                Melden("zeitplan", neu);
                return neu;
            }

            case "zeitplanStatus":
            {
                // Always queries Windows directly instead of using the cached value.
                var info = await Task.Run(() => ZeitplanInfo(true));
                return new
                {
                    vorhanden = (bool?)info["vorhanden"] ?? false,
                    info,
                    plan = Einstellungen.Alle()["zeitplan"]?.DeepClone(),
                    letztes = Einstellungen.Alle()["zeitplanLetztes"]?.DeepClone()
                };
            }

            case "zeitplanJetzt":
                Sperre();   // Jetzt testen ist eine Bereinigung, also nur mit gültiger Zeit
                if (!host.Admin) throw new Exception("ADMIN");
                // Runs the registered task immediately and does not wait for the cleaning to
                // finish.
                await Task.Run(Zeitplan.JetztStarten);
                ZeitplanLog("Von Hand gestartet (Jetzt testen)");
                return true;

            // -------------------------------------------------------------------- Lizenz

            case "lizenz":
                return Lizenz.Zustand();

            case "lizenzAktivieren":
            {
                // A failed activation is turned into an exception so its message reaches the
                // fehler field. On success, other listeners learn of the new state through the
                // "lizenz" event.
                var (ok, meldung) = await Lizenz.Aktivieren((string?)p["token"] ?? "");
                if (!ok) throw new Exception(meldung);
                var z = Lizenz.Zustand();
                Melden("lizenz", z);
                return z;
            }

            case "lizenzEntfernen":
                Lizenz.TokenEntfernen();
                var z2 = Lizenz.Zustand();
                Melden("lizenz", z2);
                return z2;

            case "lizenzPruefen":
                // The result is sent as an event and also returned to the caller.
                var frisch = await Lizenz.Nachpruefen();
                Melden("lizenz", frisch);
                return frisch;

            // -------------------------------------------------------------- Update

            case "updatePruefen":
                return await UpdatePruefen();

            case "updateHolen":
                // Download progress is forwarded without throttling. The file path is kept for
                // "updateStarten".
                var (geladen, hinweis, datei) = await Update.Holen((a, g) => Melden("updateFortschritt", new { a, g }));
                if (!geladen) throw new Exception(hinweis);
                updateDatei = datei;
                return true;

            case "updateStarten":
                if (updateDatei == null) throw new Exception("Es wurde noch kein Update geladen.");
                // When the start succeeds, the "beenden" event tells the screen to close.
                var (go, goHinweis) = Update.Starten(updateDatei);
                if (!go) throw new Exception(goHinweis);
                Melden("beenden", null);
                return true;
        }
        // Reached for any unknown or empty m.
        throw new Exception("Unbekannter Aufruf: " + m);
    }

    // -------------------------------------------------------------------------------------------

    private static string Ordner(JsonObject p)
    {
        // A bare drive such as "D:" becomes "D:\", because "D:" alone is not fully qualified. The
        // folder must exist.
        var pfad = ((string?)p["ordner"] ?? "").Trim();
        if (pfad.Length == 2 && pfad[1] == ':') pfad += "\\";
        if (pfad == "" || !Path.IsPathFullyQualified(pfad) || !Directory.Exists(pfad))
            throw new Exception("Bitte einen vorhandenen Ordner oder ein Laufwerk wählen.");
        return pfad;
    }

    /// <summary>
    /// Subtracts excluded files from the totals, counting only exclusions that match a listed file.
    /// For example, Bytes 1000 and Anzahl 10 with one excluded 200-byte file give bytes 800 and
    /// anzahl 9.
    /// </summary>
    private static JsonObject ErgebnisJson(Ergebnis r)
    {
        long aus = 0, bytes = 0;
        if (r.Ausgeschlossen.Count > 0)
            foreach (var f in r.Dateien)
                if (r.Ausgeschlossen.Contains(f.Pfad)) { aus++; bytes += f.Groesse; }

        return new JsonObject
        {
            ["id"] = r.Id,
            ["bytes"] = r.Bytes - bytes,
            ["anzahl"] = r.Anzahl - aus,
            ["ausgeschlossen"] = aus,
            ["vorhanden"] = r.Vorhanden,
            ["adminFehlt"] = r.AdminFehlt,
            ["unbekannt"] = r.Unbekannt,
            ["hinweis"] = r.Hinweis,
            ["juenger"] = r.Juenger,
            ["zeit"] = r.Zeit.ToString("yyyy-MM-ddTHH:mm:ss")
        };
    }

    /// <summary>
    /// Shared by the interactive clean-up and the scheduled run, which pass fenster=false.
    /// Cancellation is checked before each area.
    /// </summary>
    private JsonObject Aufraeumen(List<string> ids, bool vormerken, CancellationToken t, bool fenster)
    {
        bool admin = host.Admin;
        var liste = new JsonArray();
        long frei = 0, dateien = 0, fehler = 0;
        var gesperrt = new List<Fund>();
        var uebersprungen = new List<Fund>();
        int i = 0;

        foreach (var id in ids)
        {
            t.ThrowIfCancellationRequested();
            var b = Bereich.Finden(id);
            if (b == null) continue;

            Ergebnis? r;
            lock (fundSperre) funde.TryGetValue(id, out r);
            // Vom selben Stand aufräumen, den auch die Vorschau gezeigt hat; Alter gilt seit dem Scan.
            if (r == null || (DateTime.Now - r.Zeit).TotalMinutes > 30)
            {
                var neu = b.Suchen(Einstellungen, admin, (_, _, _) => { }, t);
                // Was der Nutzer in der Vorschau ausgeschlossen hat, bleibt auch beim neuen Scan ausgeschlossen.
                lock (fundSperre) { if (r != null) neu.Ausgeschlossen.UnionWith(r.Ausgeschlossen); funde[id] = r = neu; }
            }

            Melden("reinigung", new { id, phase = "start", nr = ++i, von = ids.Count });
            var ergebnis = b.Aufraeumen(r, Einstellungen, (bid, e, g, f) =>
            {
                if (!Gebremst()) Melden("reinigung", new { id = bid, phase = "laeuft", nr = i, von = ids.Count, erledigt = e, gesamt = g, frei = f });
            }, t);

            frei += ergebnis.Frei;
            dateien += ergebnis.Dateien;
            fehler += ergebnis.Fehler;
            // Locked files are listed for deletion at restart only when the area reports Neustart.
            // Otherwise they are only counted as skipped.
            if (ergebnis.Neustart) gesperrt.AddRange(ergebnis.Gesperrt);
            else uebersprungen.AddRange(ergebnis.Gesperrt);   // ohne Administrator: gleich das richtige Fach

            var je = new JsonObject
            {
                ["id"] = id,
                ["frei"] = ergebnis.Frei,
                ["dateien"] = ergebnis.Dateien,
                ["ordner"] = ergebnis.Ordner,
                ["gesperrt"] = ergebnis.Gesperrt.Count,
                ["fehler"] = ergebnis.Fehler,
                ["hinweis"] = ergebnis.Hinweis,
                ["neustart"] = ergebnis.Neustart
            };
            liste.Add(je);
            // The result is dropped after cleaning, so the next preview or clean-up has to scan
            // again.
            lock (fundSperre) { funde.Remove(id); }
            Melden("reinigung", new { id, phase = "fertig", nr = i, von = ids.Count, ergebnis = je });
        }

        long vorgemerkt = 0;
        // Entries are added to the restart list only when requested, when running as
        // administrator, and when locked files exist.
        if (vormerken && admin && gesperrt.Count > 0)
            vorgemerkt = Vormerken(gesperrt.Select(g => g.Pfad).ToList());

        var alt = Einstellungen.Alle();
        // Adds this run's freed bytes to the running total.
        Einstellungen.Setzen("statGesamt", ((long?)alt["statGesamt"] ?? 0) + frei);
        var letztesLauf = new JsonObject
        {
            ["zeit"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
            ["frei"] = frei,
            ["dateien"] = dateien,
            ["zeitplan"] = !fenster
        };
        Einstellungen.Setzen("statLetztes", letztesLauf);

        // The locked-file list is limited to 500 entries, while gesperrtAnzahl and gesperrtBytes
        // cover all of them. Stand is rebuilt after the statistics are written.
        return new JsonObject
        {
            ["bereiche"] = liste,
            ["frei"] = frei,
            ["dateien"] = dateien,
            ["fehler"] = fehler,
            ["vorgemerkt"] = vorgemerkt,
            ["gesperrt"] = new JsonArray(gesperrt.Take(500).Select(g => (JsonNode)new JsonObject { ["p"] = g.Pfad, ["b"] = g.Groesse }).ToArray()),
            ["gesperrtAnzahl"] = gesperrt.Count,
            ["gesperrtBytes"] = gesperrt.Sum(g => g.Groesse),
            ["uebersprungen"] = uebersprungen.Count,
            ["uebersprungenBytes"] = uebersprungen.Sum(g => g.Groesse),
            ["stand"] = Stand()
        };
    }

    /// <summary>
    /// Skips relative and missing paths. n counts every successful request, while the stored list
    /// adds each path only once, ignoring case.
    /// </summary>
    private int Vormerken(List<string> pfade)
    {
        var eigene = NeustartEigene();
        int n = 0;
        foreach (var pfad in pfade)
        {
            if (!Path.IsPathFullyQualified(pfad) || !File.Exists(pfad)) continue;
            if (Win.BeimNeustartLoeschen(pfad))
            {
                n++;
                if (!eigene.Contains(pfad, StringComparer.OrdinalIgnoreCase)) eigene.Add(pfad);
            }
        }
        Einstellungen.Setzen("vorgemerkt", new JsonArray(eigene.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()));
        return n;
    }

    /// <summary>Die vormerkungen, die LANVEDOR System Cleaner selbst angelegt hat und die noch im
    /// Register stehen. Fremde bleiben unberührt.</summary>
    private List<string> NeustartEigene()
    {
        // Keeps only the stored entries that Windows still lists as pending, for example dropping
        // those already handled at the last restart. The list is written back only when something
        // was dropped.
        var a = Texte(Einstellungen.Alle()["vorgemerkt"]);
        if (a.Count == 0) return a;
        var liste = new HashSet<string>(Win.NeustartVormerkungen(), StringComparer.OrdinalIgnoreCase);
        var bleiben = a.Where(liste.Contains).ToList();
        if (bleiben.Count != a.Count)
            Einstellungen.Setzen("vorgemerkt", new JsonArray(bleiben.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()));
        return bleiben;
    }

    // ------------------------------------------------------------ Hintergrund-Lauf (Zeitplan)

    /// <summary>Der im Schedule eingetragene Lauf: kein Fenster, keine Rückfragen.</summary>
    public int OhneFenster()
    {
        // Returns 0 on success, 1 on an exception and 2 when the licence does not allow cleaning.
        // Every outcome is written to zeitplanLetztes and the log.
        var plan = Einstellungen.Alle()["zeitplan"] as JsonObject;
        var st = new JsonObject { ["zeit"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") };
        ZeitplanLog("Hintergrund-Lauf gestartet");
        try
        {
            // Ist die Zeit abgelaufen, reinigt der Lauf nicht, trägt aber den Zustand ein.
            if (!Lizenz.Darf()) { st["fehler"] = "gesperrt"; Einstellungen.Setzen("zeitplanLetztes", st); ZeitplanLog("Übersprungen: Testzeit abgelaufen"); return 2; }
            // Areas come from the plan first, then from the saved selection, then from the
            // defaults.
            var ids = Texte(plan?["bereiche"]);
            if (ids.Count == 0) ids = Texte(Einstellungen.Alle()["auswahl"]);
            if (ids.Count == 0) ids = Bereich.Alle.Where(b => b.Standard).Select(b => b.Id).ToList();
            // Always drops "komponenten". Keeps "papierkorb" only when the plan sets papierkorb to
            // true.
            ids = ids.Where(i => i != "papierkorb" && i != "komponenten" || ((bool?)plan?["papierkorb"] ?? false) && i == "papierkorb").ToList();
            bool vormerken = Schalter("gesperrtVormerken", true);
            // Runs without a token, so the scheduled run cannot be cancelled.
            var r = Aufraeumen(ids, vormerken, CancellationToken.None, false);
            // Round-tripping through JSON text gives a copy detached from the returned tree.
            LetztesErgebnis = (JsonObject)JsonNode.Parse(r.ToJsonString())!;
            // The status keeps only id, freed bytes and locked count for each area.
            st["bereiche"] = new JsonArray(((r["bereiche"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>()
                .Select(b => (JsonNode)new JsonObject { ["id"] = b["id"]?.DeepClone(), ["frei"] = b["frei"]?.DeepClone(), ["gesperrt"] = b["gesperrt"]?.DeepClone() }).ToArray());
            st["frei"] = r["frei"]?.DeepClone();
            st["dateien"] = r["dateien"]?.DeepClone();
            st["vorgemerkt"] = r["vorgemerkt"]?.DeepClone();
            Einstellungen.Setzen("zeitplanLetztes", st);
            ZeitplanLog($"Fertig: {Zahl(r["frei"])} Bytes frei, {Zahl(r["dateien"])} Dateien gelöscht ({string.Join(", ", ids)})");
            return 0;
        }
        catch (Exception ex)
        {
            st["fehler"] = ex.Message;
            // The save is guarded itself, so a second failure cannot escape and the log line is
            // still written.
            try { Einstellungen.Setzen("zeitplanLetztes", st); } catch { }
            ZeitplanLog("Fehler: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Set only by a successful OhneFenster run, and null until then.
    /// </summary>
    public JsonObject? LetztesErgebnis { get; private set; }

    // ------------------------------------------------------------ gemeinsame Hilfen

    private JsonObject ResteSuchen(CancellationToken t)
        => Programmreste.Suchen(akt => { if (!Gebremst()) Melden("suche", new { art = "reste", phase = "suchen", akt }); }, t);
}
