using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace NorriRex.Kern;

/// <summary>
/// Prüfung und Speicherung der Lizenz.
/// </summary>
public sealed class Lizenz
{
    public const int Testtage = 14;

    // Wie lange nach einer Prüfung das gespeicherte Ergebnis noch als gültig gilt, ohne neue Prüfung.
    private const int KarenzTage = 14;

    public const string Server = "lizenzserver.example";

    private const string MasterHash = "291920c7a2a3d153a60dec8bd14a5fddd3a34f8824de5b4b59dcd9bc3f4d1ca4";

    private const string RegPfad = @"Software\LANVEDOR Tools\LANVEDOR System Cleaner";

    private readonly string datei;

    /// <summary>
    /// Ersatz für den HTTP-Aufruf, gedacht für Tests ohne Netz. Eingang (Pfad, Anfragekörper), Ergebnis
    /// (Status, Antwortobjekt, Fehler als Text).
    /// </summary>
    public static Func<string, object, Task<(int, JsonObject, string)>> Ersatz;

    private readonly object sperre = new();

    public Lizenz(string ordner)
    {
        datei = Path.Combine(ordner, "lizenz.json");
    }

    // Ersatz für die Registrierung als Dateipfad, etwa in Tests.
    public static string RegistryErsatz;

    private static readonly HttpClient Netz = new(new HttpClientHandler { AllowAutoRedirect = true })
    {
        Timeout = TimeSpan.FromSeconds(12),
    };

    /// <summary>Die Art eines Tokens: "master", "entwickler", "standard" oder "" (ungültig).</summary>
    public static string TokenArt(string token)
    {
        token = (token ?? "").Trim().ToUpperInvariant();
        // Only the prefix is inspected; the rest of the token is not validated here.
        if (token.StartsWith("GLXM-")) return "master";
        if (token.StartsWith("GLXE-")) return "entwickler";
        if (token.StartsWith("LANVEDOR-")) return "standard";
        return "";
    }

    private JsonObject Lesen()
    {
        lock (sperre)
        {
            try
            {
                // A missing, unparsable or non-object file yields an empty object. The state then
                // falls back to the trial, whose start still comes from the registry.
                return File.Exists(datei)
                    && JsonNode.Parse(File.ReadAllText(datei)) is JsonObject o
                    ? o
                    : [];
            }
            catch { return []; }
        }
    }

    private void Schreiben(JsonObject d)
    {
        lock (sperre)
        {
            // Writing to a temporary file and then moving it means a reader sees either the old or
            // the new file, never a partly written one. The lock only serialises access within
            // this instance.
            var tmp = datei + ".neu";
            File.WriteAllText(tmp, d.ToJsonString(new() { WriteIndented = true }));
            File.Move(tmp, datei, overwrite: true);
        }
    }

    public static string RechnerId()
    {
        var kern = string.Join("|", Environment.MachineName, Environment.UserName,
                               "lanvedor-system-cleaner",
                               Environment.ProcessorCount);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(kern));
        // The 32 hex characters are the first 16 bytes of the SHA-256. Machine name, user name and
        // processor count all feed in, so changing any of them invalidates stored signed payloads.
        return Convert.ToHexString(bytes).ToLowerInvariant()[..32];
    }

    private static bool IstMaster(string token)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim().ToUpperInvariant()))).ToLowerInvariant();
        // Both operands are 64-character hex strings, so the comparison time does not depend on
        // where they differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(hash), Encoding.UTF8.GetBytes(MasterHash));
    }

    /// <summary>
    /// Der öffentliche Schlüssel zur Prüfung der Serverantworten, RSA mit SHA256.
    /// </summary>
    private const string Schluessel = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzWaCDPOVv866BzQNHDbO
        Gahx1TBNb5w62mkbuWKedw7M5JfKOFwmO2otydehKQm71+mjmvng3JXjxICDmmNw
        6gHkPxe7dzFtFadekJK1ISGmfD1fLefKig1H2KLr6nfB7T1uyBPJLUJa1B37fbP+
        RsHLcAVlqj2FScPjTlFE2+yYflxgVtZoSaFK2yxEG1MPuSqT/ikj+WXcPNZ5BKWB
        lmDXSJMo5KO/mNR0OOyjgbHun3J23v4Brjb2IOoqIoQDJjt/lNJfNRUUTFKGkHA0
        qpPdNI7fCDjQ8Gg+lt1RYu64Tr7Umy5y4uT/LmXps4ZGXpiGB6aT7/jSNKk8dpsT
        dQIDAQAB
        -----END PUBLIC KEY-----
        """;

    /// <summary>Die Prüfung gegen den Klartext so, wie der Server ihn geschrieben hat, mit dem Schlüssel oben.</summary>
    public static bool SignaturPruefen(string nutzlast, string signatur)
    {
        if (string.IsNullOrEmpty(nutzlast) || string.IsNullOrEmpty(signatur)) return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(Schluessel);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(nutzlast), Convert.FromBase64String(signatur),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>
    /// Signatur über dem Klartext, dazu Token, Rechner, Ablauf und Produkt nachgeprüft.
    /// Gibt das Datenobjekt zurück oder null, wenn auch nur eine Prüfung scheitert.
    /// </summary>
    private static JsonObject UnterschriftGueltig(string token, string nutzlast, string signatur)
    {
        if (nutzlast is null || signatur is null || !SignaturPruefen(nutzlast, signatur)) return null;
        try
        {
            if (JsonNode.Parse(nutzlast) is not JsonObject o) return null;
            // Tokens are compared after trimming and upper-casing, so case and surrounding blanks
            // do not matter. A blank token is rejected even if the payload token is also blank.
            if (((string)o["token"] ?? "").Trim().ToUpperInvariant() != token.Trim().ToUpperInvariant() || token.Trim() == "") return null;
            if ((string)o["rechner"] != RechnerId()) return null;
            // A missing or unparsable "ablauf" leaves the payload accepted; only a readable expiry
            // that lies in the past rejects it.
            if (o["ablauf"] is { } ablauf && DateTimeOffset.TryParse((string)ablauf, out var a) && a < DateTimeOffset.Now)
                return null;
            // Eine Lizenz, die an ein anderes Produkt gebunden ist, schaltet dieses Produkt nicht frei.
            var produkt = (string)o["produkt"] ?? "";
            // An empty product counts as this product. Any other product passes only if the
            // "produkte" array lists "lanvedor-system-cleaner" as well.
            if (produkt != "" && produkt != "lanvedor-system-cleaner"
                && (o["produkte"] as JsonArray is not { } sammlung || !sammlung.Any(x => (string)x == "lanvedor-system-cleaner")))
                return null;
            return o;
        }
        catch { return null; }
    }

    /// <summary>
    /// Die Registrierung ist der äußere Ring, außerhalb des Programmordners.
    /// </summary>
    private string RegLesen()
    {
        if (RegistryErsatz is not null)
        {
            if (!File.Exists(RegistryErsatz)) return "";
            return File.ReadAllText(RegistryErsatz);
        }
        // Without Windows and without a substitute path, the trial start rests on the file alone.
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegPfad);
            return k?.GetValue("Erststart") as string ?? "";
        }
        catch { return ""; }
    }

    private void RegSchreiben(string wert)
    {
        if (RegistryErsatz is not null) { File.WriteAllText(RegistryErsatz, wert); return; }
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RegPfad);
            k.SetValue("Erststart", wert);
        }
        catch { }
    }

    /// <summary>Der früheste der beiden Stände, er wird an beide Orte zurückgeschrieben.</summary>
    private DateTimeOffset TestBeginn()
    {
        var d = Lesen();
        var stände = new List<DateTimeOffset>();
        if (DateTimeOffset.TryParse((string)d["testBeginn"], out var a))
            stände.Add(a); // aus der Datei
        if (DateTimeOffset.TryParse(RegLesen(), out var b))
            stände.Add(b); // aus der Registrierung

        DateTimeOffset früher;
        if (stände.Count == 0)
        {
            // On a first run both stores receive the same round-trip "o" timestamp.
            früher = DateTimeOffset.UtcNow;
            d["testBeginn"] = früher.ToString("o");
            Schreiben(d);
            RegSchreiben(früher.ToString("o"));
        }
        else
        {
            // The earliest start wins and is written back to both places, so deleting or resetting
            // either store alone does not restart the trial. The file is rewritten only when its
            // "o" string differs.
            früher = stände.Min();
            if ((string)d["testBeginn"] != früher.ToString("o"))
            {
                d["testBeginn"] = früher.ToString("o");
                Schreiben(d);
            }
            RegSchreiben(früher.ToString("o"));
        }
        return früher;
    }

    /// <summary>Die verbleibende Testzeit in ganzen Tagen.</summary>
    public int TestRest()
    {
        var verstrichen = (TestBeginn().AddDays(Testtage) - DateTimeOffset.UtcNow).TotalDays;
        // For example, a start 3.5 days ago gives 10.5 days left, rounded up to 11. The clamp
        // keeps the result between 0 and 14, even when the start lies in the future.
        return (int)Math.Max(0, Math.Min(Testtage, Math.Ceiling(verstrichen)));
    }

    /// <summary>
    /// Der Lizenzzustand als Grundlage für die Anzeige in der Oberfläche.
    /// </summary>
    public JsonObject Zustand()
    {
        var d = Lesen();
        var z = new JsonObject
        {
            ["produkt"] = "lanvedor-system-cleaner",
            ["rechner"] = RechnerId(),
            ["serverVersion"] = (string)d["serverVersion"] ?? "",
            ["versionHinweis"] = (string)d["versionHinweis"] ?? "",
            ["versionHinweisEn"] = (string)d["versionHinweisEn"] ?? "",
            ["abgelehnt"] = (string)d["abgelehnt"] ?? "",
        };
        var token = (string)d["token"] ?? "";
        var art = Lizenz.TokenArt(token);
        z["token"] = token;
        z["tokenArt"] = art;
        // Both the stored flag and a matching token hash are required. The flag alone does not
        // grant master status.
        if ((bool?)d["master"] == true && IstMaster(token))
        {
            z["art"] = "master"; z["darf"] = true;
            z["text"] = "Master-Lizenz, nur für den Hersteller";
            z["inhaber"] = "Alex Beispiel (Hersteller)"; z["email"] = "";
            return z;
        }
        if ((bool?)d["aktiv"] == true && DateTimeOffset.TryParse((string)d["geprueftAm"], out var geprueft))
        {
            // Ohne erneute Prüfung gilt das gespeicherte Ergebnis nicht ewig, nach Ablauf der Karenz ist es nichts mehr wert.
            var o = Lizenz.UnterschriftGueltig(token, (string)d["nutzlast"], (string)d["signatur"]);
            if (o is null)
            {
                z["art"] = "ungueltig"; z["darf"] = false;
                z["text"] = "Die gespeicherte Freischaltung ist ungültig. Bitte den Token neu eintragen.";
                return z;
            }
            var tage = (DateTimeOffset.UtcNow - geprueft).TotalDays;
            var inhaber = d["inhaber"] as JsonObject;
            var name = ((string)inhaber?["name"] ?? "").Trim();
            if (name == "") name = ((string)inhaber?["vorname"] + " " + (string)inhaber?["nachname"]).Trim();
            var mail = (string)o["email"] ?? (string)d["email"] ?? "";
            z["inhaber"] = name;
            z["email"] = mail; // die bestätigte Anschrift steht in der Unterschrift
            z["bis"] = (string)o["lizenzBis"] ?? (string)o["lizenz_bis"] ?? "";
            var laufzeit = ((string)o["art"] ?? "").ToLowerInvariant();
            z["laufzeit"] = laufzeit;
            // Grace is counted from the last signed confirmation. A check 14.5 days ago gives
            // "pruefung" and darf false until a new check succeeds.
            if (tage <= KarenzTage)
            {
                z["art"] = "lizenziert"; z["darf"] = true;
                z["text"] = "Lizenziert" + (name != "" || mail != "" ? " für " + string.Join(", ", new[] { name, mail }.Where(x => x != "")) : "");
            return z;
            }
            else
            {
                z["art"] = "pruefung"; z["darf"] = false;
                z["text"] = "Die Lizenz muss neu geprüft werden. Bitte einmal mit dem Internet verbinden.";
            }
            return z;
        }
        // Ohne Lizenz gilt die Testzeit.
        var rest = TestRest();
        z["testRest"] = rest;
        z["testTage"] = Lizenz.Testtage;
        if (rest > 0)
        {
            z["art"] = "test"; z["darf"] = true;
            z["text"] = $"Testversion: noch {rest} {(rest == 1 ? "Tag" : "Tage")}";
        }
        else
        {
            z["art"] = "abgelaufen"; z["darf"] = false;
            z["text"] = "Die Testzeit ist abgelaufen. Scannen und Vorschau bleiben möglich. Zum Aufräumen braucht es eine Lizenz.";
        }
        return z;
    }

    /// <summary>Darf aufgeräumt werden? Nur während der Testzeit oder mit gültiger Lizenz.</summary>
    public bool Darf() => Zustand()["darf"] is JsonValue v && (bool?)v == true;

    private static async Task<(int Status, JsonObject Antwort, string Fehler)> Anfrage(string pfad, object koerper)
    {
        // When set, the substitute replaces the whole HTTP exchange, including its error handling.
        if (Ersatz is not null) return await Ersatz(pfad, koerper);
        try
        {
            using var r = await Netz.PostAsJsonAsync("https://" + Server + pfad, koerper);
            var text = await r.Content.ReadAsStringAsync();
            // A body that is valid JSON but not an object yields a null object with no error text;
            // callers test for null themselves.
            try { return ((int)r.StatusCode, JsonNode.Parse(text) as JsonObject, null); }
            catch { return ((int)r.StatusCode, null, "Unlesbare Antwort vom Server."); }
        }
        catch (TaskCanceledException)
        {
            // The 12-second client timeout surfaces as TaskCanceledException.
            return (0, null, "Zeitüberschreitung, der Lizenzserver ist nicht erreichbar.");
        }
        catch (Exception e)
        {
            return (0, null, "Keine Verbindung: " + e.Message);
        }
    }

    /// <summary>Den Token prüfen und speichern.</summary>
    public async Task<(bool ok, string fehler)> Aktivieren(string token)
    {
        token = (token ?? "").Trim().ToUpperInvariant();
        if (token == "") return (false, "Kein Token eingegeben.");

        if (IstMaster(token))
        {
            var d = Lesen();
            d["token"] = token;
            d["master"] = true;
            d["aktiv"] = true;
            d["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
            Schreiben(d);
            return (true, "");
        }

        var (status, daten, netz) = await Anfrage("/wp-json/lanvedor/v1/aktivieren",
            new { token, rechner = RechnerId(), produkt = "lanvedor-system-cleaner" });
        if (netz is not null) return (false, netz);
        // An overload status, or a body without a boolean "gueltig", is reported as a retry case.
        // This runs before the check below so that an unreadable answer is never shown as an
        // invalid token.
        if (status == 429 || status >= 500 || daten?["gueltig"] is not JsonValue gerne || !gerne.TryGetValue(out bool gueltig))
            return (false, "Der Lizenzserver ist gerade ausgelastet oder nicht erreichbar. Bitte in ein paar Minuten noch einmal versuchen.");

        if (status != 200 || (bool?)daten["gueltig"] != true)
            return (false, (string)daten["grund"] ?? "Der Token ist nicht gültig.");

        var geprueft = Lizenz.UnterschriftGueltig(token, (string)daten["nutzlast"], (string)daten["signatur"]);
        if (geprueft is null)
            return (false, "Die Antwort des Servers trägt keine gültige Unterschrift. Bitte melde dich unter info@lizenzserver.example.");

        var akt = Lesen();
        // The old token is compared before it is overwritten on the next line. Reordering these
        // two lines would make every activation look like the same token.
        InhaberMerken(akt, daten, (string)akt["token"] != token); // ein neuer Token, ein neuer Inhaber
        akt["token"] = token;
        akt["email"] = (string)geprueft["email"] ?? (string)daten["email"] ?? "";
        akt["aktiv"] = true;
        akt["nutzlast"] = (string)daten["nutzlast"];
        akt["signatur"] = (string)daten["signatur"];
        akt["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
        // Clearing the rejection and the master flag makes Zustand take the signed licence path on
        // its next call.
        akt.Remove("abgelehnt");
        akt.Remove("master");
        VersionMerken(akt, daten);
        Schreiben(akt);
        return (true, "");
    }

    /// <summary>Name, E-Mail und Teilfelder des Inhabers gemerkt, in der Länge begrenzt.</summary>
    private static void InhaberMerken(JsonObject d, JsonObject daten, bool tokenNeu)
    {
        var blatt = daten["inhaber"];
        var i = blatt as JsonObject;
        // K trims a field and cuts it to l characters. It is only called after the null check on
        // i.
        string K(string n, int l) { var w = ((string)i[n] ?? "").Trim(); return w.Length > l ? w[..l] : w; }
        if (i is not null)
        {
            var name = K("name", 120); if (name == "") name = (K("vorname", 60) + " " + K("nachname", 60)).Trim();
            d["inhaber"] = new JsonObject
            {
                ["name"] = name, ["email"] = K("email", 190),
                ["vorname"] = K("vorname", 60), ["nachname"] = K("nachname", 60),
            };
        }
        else if (tokenNeu) d.Remove("inhaber"); // ein neuer Token, ein fremder Inhaber, nie erben
    }

    /// <summary>Die Versionsangaben des Servers in den Speicher übernehmen.</summary>
    private static void VersionMerken(JsonObject d, JsonObject a)
    {
        // These unsigned fields are overwritten on every answer, and missing ones become "".
        d["serverVersion"] = (string)a["version"] ?? "";
        d["versionHinweis"] = (string)a["versionHinweis"] ?? "";
        d["versionHinweisEn"] = (string)a["versionHinweisEn"] ?? "";
        d["downloadUrl"] = (string)a["downloadUrl"] ?? "";
        // Die signierte Versionsangabe nur übernehmen, wenn Nutzlast und Signatur beide mitkommen.
        if (!string.IsNullOrEmpty((string)a["versionNutzlast"]) && !string.IsNullOrEmpty((string)a["versionSignatur"]))
        {
            d["versionNutzlast"] = (string)a["versionNutzlast"];
            d["versionSignatur"] = (string)a["versionSignatur"];
        }
    }

    /// <summary>Die Versionsangabe vom Server holen, auch ohne Lizenz.</summary>
    public async Task<bool> VersionHolen()
    {
        var (status, daten, netz) = await Anfrage("/wp-json/lanvedor/v1/version",
            new { produkt = "lanvedor-system-cleaner" });
        if (netz is not null || status != 200 || daten is null) return false;
        var d = Lesen();
        VersionMerken(d, daten);
        Schreiben(d);
        return true;
    }

    /// <summary>
    /// Die Gegenprüfung beim Server.
    /// Fehlt die Netzverbindung, bleibt das gespeicherte Ergebnis bestehen bis zur Karenzzeit, dann nicht mehr.
    /// </summary>
    public async Task<JsonObject> Nachpruefen()
    {
        // Auch ohne Lizenz nachfragen, die Versionsprüfung gehört zur Gegenprüfung.
        await VersionHolen();
        var d = Lesen();
        var token = (string)d["token"] ?? "";
        // Master, empty or inactive tokens are never sent for checking, but the version fetch
        // above has already run for them.
        if ((bool?)d["master"] == true || token == "" || (bool?)d["aktiv"] != true) return Zustand();

        var (status, daten, netz) = await Anfrage("/wp-json/lanvedor/v1/pruefen",
            new { token, rechner = RechnerId(), produkt = "lanvedor-system-cleaner" });
        // Network failure, a non-200 status or an unreadable "gueltig" leave the stored state
        // untouched, so the grace period keeps running from the old geprueftAm.
        if (netz is not null || status != 200 || daten is null) return Zustand();
        if (daten["gueltig"] is not JsonValue lesbar || !lesbar.TryGetValue(out bool gueltig)) return Zustand();

        if ((bool?)daten["gueltig"] is true)
        {
            // Nur bestätigt anerkannt, nie das bloße Ja des Servers.
            var o = Lizenz.UnterschriftGueltig(token, (string)daten["nutzlast"], (string)daten["signatur"]);
            // A "gueltig" true without a valid signature changes nothing, and geprueftAm is not
            // refreshed.
            if (o is null) return Zustand();
            d["nutzlast"] = (string)daten["nutzlast"];
            d["signatur"] = (string)daten["signatur"];
            d["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
            var mail = (string)o["email"];
            if (mail is not null && mail.Length > 0) d["email"] = mail;
            InhaberMerken(d, daten, false);
            VersionMerken(d, daten);
        }
        else
        {
            // An explicit "no" deactivates at once, whatever grace remains.
            d["aktiv"] = false;
            d["abgelehnt"] = (string)daten["grund"] ?? "Token zurückgezogen.";
        }
        Schreiben(d);
        return Zustand();
    }

    /// <summary>Den Token von diesem Rechner entfernen.</summary>
    public void TokenEntfernen()
    {
        var d = Lesen();
        foreach (var schlüssel in new[] { "token", "email", "inhaber", "aktiv", "geprueftAm", "abgelehnt", "master", "nutzlast", "signatur" })
            d.Remove(schlüssel);
        Schreiben(d);
    }

    /// <summary>Die zuletzt signiert gemerkte Versionsangabe, für eine spätere Prüfung.</summary>
    public (string nutzlast, string signatur) VersionsAuskunft()
    {
        var d = Lesen();
        return ((string)d["versionNutzlast"] ?? "", (string)d["versionSignatur"] ?? "");
    }

    /// <summary>Die Kennung, der Token und der Rechner für den Updateaufruf, nur bei aktiver Lizenz.</summary>
    public (string produkt, string token, string rechner)? UpdateParameter()
    {
        var d = Lesen();
        // Master and inactive licences get no update parameters.
        if ((bool?)d["master"] == true || (bool?)d["aktiv"] != true || string.IsNullOrEmpty((string)d["token"])) return null;
        return ("lanvedor-system-cleaner", (string)d["token"], RechnerId());
    }

    internal static Task<(int, JsonObject, string)> AnfrageIntern(string pfad, object koerper) => Anfrage(pfad, koerper);
}
