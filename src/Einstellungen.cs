using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorriRex.Kern;

/// <summary>
/// Die Einstellungsdatei (einstellungen.json) mit Sicherung (.bak). Ist die Hauptdatei nicht lesbar,
/// tritt die Sicherung an ihre Stelle; ein einmal gelesener Stand wird nie wegen eines bloßen
/// Fehlversuchs verworfen.
/// </summary>
public sealed class Einstellungen
{
    private readonly string datei, sicherung;
    private readonly object sperre = new();
    private JsonObject daten = new();
    private DateTime stand = DateTime.MaxValue;   // noch nichts gelesen, auch keine fehlende Hauptdatei
    /// <summary>
    /// False means the last reload gave no reliable state. Setzen refuses to write while it is
    /// false, and the next read retries even if the time stamp is unchanged.
    /// </summary>
    private bool gelesen = true;

    public Einstellungen(string ordner)
    {
        datei = Path.Combine(ordner, "einstellungen.json");
        sicherung = datei + ".bak";
        lock (sperre) Neuladen();
    }

    // Bei gesperrter Datei einige Male kurz warten; leerer oder ungültiger Inhalt gilt als nicht lesbar.
    private static JsonObject? Lesen(string pfad, int versuche)
    {
        for (int i = 0; i < versuche; i++)
        {
            // A blank file, invalid JSON or a JSON value that is not an object all count as
            // unreadable.
            try { string txt = File.ReadAllText(pfad); return string.IsNullOrWhiteSpace(txt) ? null : JsonNode.Parse(txt) as JsonObject; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Thread.Sleep(100); }
            catch (JsonException) { return null; }
        }
        // Every attempt hit a lock. With 30 attempts that is about 3 s of waiting.
        return null;
    }

    private void Neuladen()
    {
        try
        {
            DateTime haupt = File.Exists(datei) ? File.GetLastWriteTimeUtc(datei) : DateTime.MinValue;
            // Nothing is re-read while the main file's write time is unchanged and the last read
            // succeeded.
            if (haupt == stand && gelesen) return;
            if (haupt == DateTime.MinValue)
            {
                if (File.Exists(sicherung))
                {
                    JsonObject? ausSicherung = Lesen(sicherung, 30);
                    // Eine vorhandene, aber nicht lesbare Sicherung gibt keinen verläßlichen Stand.
                    if (ausSicherung == null) { gelesen = false; return; }
                    daten = ausSicherung;
                }
                stand = haupt; gelesen = true;
                return;
            }
            // Hauptdatei nicht lesbar: dann nimmt die Sicherung ihre Stelle ein
            JsonObject? aus = Lesen(datei, gelesen ? 50 : 5);
            // The main file's write time is recorded so that the next call can skip reading.
            if (aus != null) { daten = aus; stand = haupt; gelesen = true; return; }
            if (File.Exists(sicherung))
            {
                JsonObject? ausSicherung = Lesen(sicherung, 30);
                // The backup's content is stamped with the main file's time, so an unreadable main
                // file is not retried until it changes.
                if (ausSicherung != null) { daten = ausSicherung; stand = haupt; gelesen = true; return; }
            }
            // daten keeps the last good state; only the flag drops.
            gelesen = false;
        }
        catch { gelesen = false; }
    }

    /// <summary>
    /// A deep copy keeps callers from changing the shared state outside the lock.
    /// </summary>
    public JsonObject Alle()
    { lock (sperre) { Neuladen(); return (JsonObject)daten.DeepClone(); } }

    /// <summary>
    /// A missing key, null or a value of another type gives the default.
    /// </summary>
    public bool Wahr(string s, bool vorgabe)
    { lock (sperre) { Neuladen(); return daten[s] is JsonValue v && v.TryGetValue<bool>(out bool b) ? b : vorgabe; } }

    public string Text(string s, string vorgabe)
    { lock (sperre) { Neuladen(); return daten[s] is JsonValue v && v.TryGetValue<string>(out string? t) ? t! : vorgabe; } }

    public void Setzen(string s, JsonNode? wert)
    {
        lock (sperre)
        {
            Neuladen();
            // ohne verläßlichen Stand darf nichts geschrieben werden - sonst gingen die übrigen
            // Schlüssel verloren und fielen auf die Standardwerte zurück
            if (!gelesen) throw new IOException("Die Einstellungsdatei ist gerade gesperrt. Bitte gleich noch einmal versuchen.");
            // The value is re-parsed so the stored node is new and has no parent; the caller's
            // node is never attached.
            daten[s] = wert == null ? null : JsonNode.Parse(wert.ToJsonString());
            // eindeutige Hilfsdatei je Vorgang - eine feste Datei könnte ein anderer Vorgang mitten im Schreiben überschreiben
            string neu = datei + "." + Environment.ProcessId + ".neu";
            File.WriteAllText(neu, daten.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // atomar ersetzen, die bisherige Datei wird zur Sicherung; bei Sperre kurz warten und erneut versuchen
            {
                // The limit is 60 tries of 50 ms, about 3 s. After that the error propagates and
                // the helper file is deleted.
                int warten = 0;
                while (true)
                {
                    // File.Replace needs an existing target, so the very first write moves the
                    // file instead.
                    try { if (File.Exists(datei)) File.Replace(neu, datei, sicherung, true); else File.Move(neu, datei, true); break; }
                    catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && warten < 60) { Thread.Sleep(50); warten++; }
                    catch { try { File.Delete(neu); } catch { } throw; }
                }
                // Our own write is recorded so it is not read again. If this fails, the old time
                // stays and the next call simply re-reads.
                try { stand = File.GetLastWriteTimeUtc(datei); } catch { }
            }
        }
    }
}
