using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using UniqueId = MailKit.UniqueId;

namespace NorriRex.Kern;

/// <summary>Spam und Papierkorb von LANVEDOR Mail: über die eigenen IMAP-Konten
/// des Nutzers oder über die Web-API eines LANVEDOR-Mail-Servers.</summary>
/// <remarks>
/// <para>
/// LANVEDOR Mail legt seine Daten unter <c>%APPDATA%\LANVEDOR Mail</c> ab.
/// </para>
/// <para>
/// Der Dienst arbeitet <b>nicht</b> auf der Datenbank des LANVEDOR-Mail-Servers,
/// sondern spricht dessen Schnittstelle (<c>/api/index.php</c>) an.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class LanvedorMail
{

    /// <summary>Datenordner von LANVEDOR Mail: die Umgebungsvariable
    /// <c>GLXMAIL_DATEN</c>, sonst <c>%APPDATA%\LANVEDOR Mail</c>.</summary>
    public static string DatenOrdner { get {
        string daten = Environment.GetEnvironmentVariable("GLXMAIL_DATEN");
        return(daten != null && daten.Length > 0) ? daten : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LANVEDOR Mail");
    } }

    // ─── E-Mail: eigene Konten des Nutzers ───

    /// <summary>Eingerichtete IMAP-Konten aus der Datenkonfiguration
    /// von LANVEDOR Mail (Ablageort siehe {DatenOrdner}).</summary>
    public static List<Konto> Konten()
    {
        List<Konto> ergebnis = new List<Konto>();
        try
        {
            string datei = Path.Combine(DatenOrdner, "konten.json");
            if(!File.Exists(datei)) return ergebnis;
            if(JsonNode.Parse(File.ReadAllText(datei)) is not JsonArray ka) return ergebnis;
            foreach(JsonObject k in ka.OfType<JsonObject>())
            {
                string art = (string)k["art"] ?? "imap";
                if(art != "imap") continue; // Exchange-Konten löscht ein IMAP-Tool nicht
                JsonObject? eingang = k["eingang"] as JsonObject;
                string host = (string)eingang?["host"] ?? "";
                if(host == "") continue;
                ergebnis.Add(new Konto(
                    (string)k["id"] ?? "",
                    (string)k["name"] ?? "",
                    (string)k["adresse"] ?? "",
                    host,
                    (int?)eingang?["port"] ?? 993,
                    (string)eingang?["sicher"] ?? "ssl",
                    (string)eingang?["benutzer"] ?? "",
                    (string)k["kennwort"] ?? ""));
            }
        }
        catch { /* keine lesbare Konfiguration → keine Konten */ }
        return ergebnis;
    }

    public sealed record Konto(
        string Id,
        string Name,
        string Adresse,
        string Host,
        int Port,
        string Sicher,
        string Benutzer,
        string Kennwort);

    static readonly byte[] MailZusatz = Encoding.UTF8.GetBytes("LANVEDOR Mail Kennwort");

    /// <summary>LANVEDOR-Mail-Kennwörter ("dpapi:…", auf dem gleichen Rechner
    /// benutzergebunden geschützt) bzw. Testschutz ("test:…").</summary>
    static string MailKennwort(string? g)
    {
        var s = g ?? "";
        try
        {
            if(s.StartsWith("dpapi:") && OperatingSystem.IsWindows())
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(s[6..]), MailZusatz,
                    DataProtectionScope.CurrentUser));
            if(s.StartsWith("test:"))
                return Encoding.UTF8.GetString(Convert.FromBase64String(s[5..]));
        }
        catch { /* falscher Benutzer / Maschine → kein Zugang */ }
        return "";
    }

    static SecureSocketOptions Sicherheit(string s) => s switch
    {
        "ssl" => SecureSocketOptions.SslOnConnect,
        "starttls" => SecureSocketOptions.StartTls,
        _ => SecureSocketOptions.None,
    };

    /// <summary>Ordner-Rolle nach IMAP-Sonderattribut oder, falls sie fehlen,
    /// nach den üblichen deutschen/englischen Namen.</summary>
    static string Rolle(IMailFolder f)
    {
        FolderAttributes a = f.Attributes;
        if(a.HasFlag(FolderAttributes.Inbox) || f.FullName.Equals("INBOX",
           StringComparison.OrdinalIgnoreCase)) return "posteingang";
        if(a.HasFlag(FolderAttributes.Sent)) return "gesendet";
        if(a.HasFlag(FolderAttributes.Drafts)) return "entwuerfe";
        if(a.HasFlag(FolderAttributes.Trash)) return "papierkorb";
        if(a.HasFlag(FolderAttributes.Junk)) return "spam";
        if(a.HasFlag(FolderAttributes.Archive)) return "archiv"; // niemals löschen!
        return f.Name.ToLowerInvariant() switch
        {
            "trash" or "papierkorb" or "deleted" or "deleted items"
                or "gelöscht" or "gelöschte elemente" or "gelöschte objekte" => "papierkorb",
            "junk" or "spam" or "junk-e-mail" or "junk e-mail" or "spamverdacht" => "spam",
            _ => "",
        };
    }

    static ImapClient Verbinden(Konto k, CancellationToken t)
    {
        string kennwort = MailKennwort(k.Kennwort);
        if(kennwort == "") throw new Exception("Kein Kennwort gespeichert");
        ImapClient c = new ImapClient { Timeout = 30000 };
        try
        {
            c.Connect(k.Host, k.Port, Sicherheit(k.Sicher), t);
            c.Authenticate(k.Benutzer != "" ? k.Benutzer : k.Adresse, kennwort, t);
            return c;
        }
        catch { c.Dispose(); throw; }
    }

    /// <summary>Die zu bereinigenden Ordner je nach Auswahl: je Rolle ein
    /// Ordner, bevorzugt der mit dem passenden IMAP-Sonderattribut.</summary>
    static List<(IMailFolder Ordner, string Rolle)> Ordner(
        ImapClient c, bool spam, bool papierkorb, CancellationToken t)
    {
        FolderNamespace fn = c.PersonalNamespaces.Count > 0
            ? c.PersonalNamespaces[0]
            : new FolderNamespace('/', "");
        var alle = c.GetFolders(fn, StatusItems.None, false, t);
        List<(IMailFolder Ordner, string Rolle)> treffer = new();
        foreach(string rolle in new[] { "spam", "papierkorb" })
        {
            if(rolle == "spam" && !spam) continue;
            if(rolle == "papierkorb" && !papierkorb) continue;
            List<IMailFolder> mit = alle.Where(f =>
                !f.Attributes.HasFlag(FolderAttributes.NonExistent) &&
                !f.Attributes.HasFlag(FolderAttributes.NoSelect) &&
                Rolle(f) == rolle).ToList();
            // Zuerst der Ordner mit dem Sonderattribut, sonst der erste
            // nach Namen erkannte.
            IMailFolder? k =
                mit.FirstOrDefault(x => x.Attributes.HasFlag(
                    rolle == "spam" ? FolderAttributes.Junk : FolderAttributes.Trash)) ??
                mit.FirstOrDefault();
            if(k != null) treffer.Add((k, rolle));
        }
        return treffer;
    }

    /// <summary>Sucht die Mails in Spam und Papierkorb, die älter als die
    /// eingestellte Altersgrenze sind.</summary>
    public static void Suchen(Bereich b, Ergebnis r, Einstellungen e, CancellationToken t)
    {
        bool spam = Bereich.Opt(e, b.Id, "spam");
        bool papierkorb = Bereich.Opt(e, b.Id, "papierkorb");
        int alter = Bereich.Alter(e, b.Id);
        DateTime? grenze = alter > 0 ? DateTime.Now.Date.AddDays(-alter) : null;
        if(!spam && !papierkorb) { r.Hinweis = "keineOption"; return; }
        List<string> fehler = new();
        if(b.Art == "mail")
        {
            List<Konto> konten = Konten();
            if(konten.Count == 0) { r.Vorhanden = false; return; }
            foreach(Konto k in konten)
            {
                t.ThrowIfCancellationRequested();
                try
                {
                    using ImapClient c = Verbinden(k, t);
                    foreach(var (f, rolle) in Ordner(c, spam, papierkorb, t))
                    {
                        f.Open(FolderAccess.ReadOnly, t);
                        IList<UniqueId> uids = grenze == null
                            ? f.Search(SearchQuery.All, t)
                            : f.Search(SearchQuery.DeliveredBefore(grenze.Value), t);
                        if(grenze != null)
                            r.Juenger += Math.Max(0, f.Count - uids.Count);
                        MailOrdner mo = new MailOrdner{ Konto = k.Id,
                            Adresse = k.Adresse, Ordner = f.FullName, Rolle = rolle };
                        DateTime neueste = DateTime.MinValue;
                        for(int i = 0; i < uids.Count; i += 1000)
                        {
                            t.ThrowIfCancellationRequested();
                            foreach(IMessageSummary msg in f.Fetch(
                                uids.Skip(i).Take(1000).ToList(),
                                MessageSummaryItems.UniqueId |
                                MessageSummaryItems.Size |
                                MessageSummaryItems.InternalDate, t))
                            {
                                mo.Uids.Add(msg.UniqueId.Id);
                                mo.Bytes += msg.Size ?? 0;
                                if(msg.InternalDate is { } d && d.LocalDateTime > neueste)
                                    neueste = d.LocalDateTime;
                            }
                        }
                        f.Close(false, t);
                        Eintragen(r, mo, f.Name, neueste);
                    }
                    c.Disconnect(true, t);
                }
                catch(OperationCanceledException) { throw; }
                catch(Exception x)
                {
                    fehler.Add((k.Adresse != "" ? k.Adresse : k.Name) + ": " + Kurz(x));
                }
            }
        }
        else
        {
            // Mail-Server: über dessen Web-API.
            Zugang? z = Zugang.Laden(e);
            if(z == null) { r.Hinweis = "nichtEingerichtet"; return; }
            try
            {
                using Sitzung s = new Sitzung(z, e);
                foreach(JsonObject kj in s.Konten(t))
                {
                    t.ThrowIfCancellationRequested();
                    string konto = (string)kj["id"] ?? "";
                    string adresse = (string)kj["adresse"] ?? "";
                    try
                    {
                        JsonArray ordnerj = s.Rufen("ordner",
                            new JsonObject { ["konto"] = konto }, t)["ordner"] as JsonArray
                            ?? new JsonArray();
                        foreach(string rolle in new[] { "spam", "papierkorb" })
                        {
                            if(rolle == "spam" && !spam) continue;
                            if(rolle == "papierkorb" && !papierkorb) continue;
                            JsonObject? o = ordnerj.OfType<JsonObject>()
                                .FirstOrDefault(x => (string)x["rolle"] == rolle);
                            if(o == null || ((long?)o["anzahl"] ?? 0) == 0) continue;
                            string name = (string)o["name"] ?? "";
                            JsonArray stand = s.Rufen("stand", new JsonObject
                                { ["konto"] = konto, ["ordner"] = name }, t)["stand"]
                                as JsonArray ?? new JsonArray();
                            List<long> uids = stand
                                .Select(x => (long?)((x as JsonArray)?[0] ?? 0)).Where(u => u > 0)
                                .Cast<long>().ToList();
                            MailOrdner mo = new MailOrdner { Konto = konto, Adresse = adresse,
                                Ordner = name, Rolle = rolle };
                            DateTime neueste = DateTime.MinValue;
                            for(int i = 0; i < uids.Count; i += 500)
                            {
                                t.ThrowIfCancellationRequested();
                                JsonArray koepfe = s.Rufen("koepfe", new JsonObject
                                {
                                    ["konto"] = konto, ["ordner"] = name,
                                    ["rolle"] = "gesendet",
                                    ["uids"] = new JsonArray(uids.Skip(i).Take(500)
                                        .Select(u => (JsonNode)JsonValue.Create(u)!).ToArray()),
                                }, t)["mails"] as JsonArray ?? new JsonArray();
                                foreach(JsonObject m in koepfe.OfType<JsonObject>())
                                {
                                    DateTime d = DateTimeOffset.FromUnixTimeSeconds(
                                        (long?)m["datum"] ?? 0).LocalDateTime;
                                    if(grenze != null && d >= grenze)
                                    { r.Juenger++; continue; }
                                    mo.Uids.Add((uint)((long?)m["uid"] ?? 0));
                                    mo.Bytes += (long?)m["groesse"] ?? 0;
                                    if(d > neueste) neueste = d;
                                }
                            }
                            Eintragen(r, mo, name, neueste);
                        }
                    }
                    catch(OperationCanceledException) { throw; }
                    catch(Exception x)
                    {
                        fehler.Add((adresse != "" ? adresse : konto) + ": " + Kurz(x));
                    }
                }
            }
            catch(OperationCanceledException) { throw; }
            catch(Exception x) { fehler.Add(Kurz(x)); }
        }
        r.Dateien.Sort((a, b2) => b2.Groesse.CompareTo(a.Groesse));
        if(fehler.Count > 0) r.Hinweis = string.Join("\n", fehler.Take(5));
    }

    /// <summary>Ein Ordner wird nur gelistet, wenn er tatsächlich Mails hat.</summary>
    static void Eintragen(Ergebnis r, MailOrdner mo, string anzeige, DateTime neueste)
    {
        if(mo.Uids.Count == 0) return;
        string schluessel = mo.Adresse + " › " + anzeige;
        r.Mails[schluessel] = mo;
        r.Dateien.Add(new Fund(schluessel, mo.Bytes,
            neueste == DateTime.MinValue ? DateTime.Now : neueste));
        r.Bytes += mo.Bytes;
        r.Anzahl += mo.Uids.Count;
    }

    static string Kurz(Exception x) => x switch
    {
        AuthenticationException => "Anmeldung abgelehnt",
        System.Net.Sockets.SocketException or IOException => "Server nicht erreichbar",
        _ => x.Message.Split('\n')[0],
    };

    /// <summary>Löscht die gefundenen, nicht ausgeschlossenen Mails aus Spam
    /// und Papierkorb endgültig.</summary>
    public static void Aufraeumen(Bereich b, Ergebnis r, Reinigung z,
        Einstellungen e, CancellationToken t)
    {
        List<MailOrdner> ordner = r.Mails.Where(m =>
            !r.Ausgeschlossen.Contains(m.Key))
            .Select(m => m.Value).ToList();
        if(ordner.Count == 0) return;
        List<string> fehler = new List<string>();
        if(b.Art == "mail")
        {
            List<Konto> konten = Konten();
            foreach(var gruppe in ordner.GroupBy(m => m.Konto))
            {
                t.ThrowIfCancellationRequested();
                Konto? k = konten.FirstOrDefault(x => x.Id == gruppe.Key);
                if(k == null) { z.Fehler++; continue; }
                try
                {
                    using ImapClient c = Verbinden(k, t);
                    foreach(MailOrdner m in gruppe)
                    {
                        IMailFolder f = c.GetFolder(m.Ordner, t);
                        string rolle = Rolle(f);
                        if(rolle != "spam" && rolle != "papierkorb")
                        { z.Fehler++; continue; }
                        f.Open(FolderAccess.ReadWrite, t);
                        List<UniqueId> uids = m.Uids.Select(u => new UniqueId(u)).ToList();
                        for(int i = 0; i < uids.Count; i += 1000)
                        {
                            List<UniqueId> teil = uids.Skip(i).Take(1000).ToList();
                            f.AddFlags(teil, MessageFlags.Deleted, true, t);
                            if(c.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                                f.Expunge(teil, t);
                        }
                        if(!c.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                            f.Expunge(t);
                        f.Close(false, t);
                        z.Frei += m.Bytes;
                        z.Dateien += m.Uids.Count;
                    }
                    c.Disconnect(true, t);
                }
                catch(OperationCanceledException) { throw; }
                catch(Exception x)
                {
                    z.Fehler++;
                    fehler.Add((k.Adresse != "" ? k.Adresse : k.Name) + ": " + Kurz(x));
                }
            }
        }
        else
        {
            // Mail-Server: über dessen Web-API endgültig löschen.
            Zugang? z2 = Zugang.Laden(e);
            if(z2 == null) { z.Hinweis = "nichtEingerichtet"; return; }
            try
            {
                using Sitzung s = new Sitzung(z2, e);
                foreach(MailOrdner m in ordner)
                {
                    t.ThrowIfCancellationRequested();
                    string rolle = m.Rolle;
                    if(rolle != "spam" && rolle != "papierkorb") continue;
                    try
                    {
                        for(int i = 0; i < m.Uids.Count; i += 500)
                            s.Rufen("endgueltig", new JsonObject
                            {
                                ["konto"] = m.Konto, ["ordner"] = m.Ordner,
                                ["uids"] = new JsonArray(m.Uids.Skip(i).Take(500)
                                    .Select(u => (JsonNode)JsonValue.Create(u)!).ToArray()),
                            }, t);
                        z.Frei += m.Bytes;
                        z.Dateien += m.Uids.Count;
                    }
                    catch(OperationCanceledException) { throw; }
                    catch(Exception x)
                    {
                        z.Fehler++;
                        fehler.Add(m.Adresse + ": " + Kurz(x));
                    }
                }
            }
            catch(OperationCanceledException) { throw; }
            catch(Exception x) { z.Fehler++; fehler.Add(Kurz(x)); }
        }
        if(fehler.Count > 0) z.Hinweis = string.Join("\n", fehler.Take(5));
    }

    // ─── Mail-Server verbinden ───
    // Kennwort und Sitzungsschlüssel liegen nur geschützt ("dpapi:…",
    // benutzergebunden) in den Einstellungen.

    static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("LANVEDOR System Cleaner Mail-Server");

    static string Schuetzen(string klar)
    {
        if(klar == "") return "";
        if(OperatingSystem.IsWindows())
            return "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(klar), Zusatz, DataProtectionScope.CurrentUser));
        return "test:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(klar));
    }

    static string Lesen(string g)
    {
        try
        {
            if(g.StartsWith("dpapi:") && OperatingSystem.IsWindows())
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(g[6..]), Zusatz, DataProtectionScope.CurrentUser));
            if(g.StartsWith("test:") && !OperatingSystem.IsWindows())
                return Encoding.UTF8.GetString(Convert.FromBase64String(g[5..]));
        }
        catch { /* falscher Benutzer / Rechner → kein Zugang */ }
        return "";
    }

    /// <summary>Die Zugangsdaten, öffentlich (ohne Passworter und Schlüssel).</summary>
    public static JsonObject Oeffentlich(Einstellungen e)
    {
        JsonObject? s = e.Alle()["mailServer"] as JsonObject;
        return new JsonObject
        {
            ["eingerichtet"] = Zugang.Laden(e) != null,
            ["adresse"] = (string?)s?["adresse"] ?? "",
            ["benutzer"] = (string?)s?["benutzer"] ?? "",
            ["unsicher"] = (bool?)s?["unsicher"] ?? false,
            ["geprueft"] = (string?)s?["geprueft"] ?? "",
            ["kennwort"] = s != null && ((string?)s["kennwort"] ?? "") != "", // nur ob
        };
    }

    /// <summary>Bereinigt die Server-Adresse: ohne abschließenden Schrägstrich
    /// und ohne API- oder Seitenpfad.</summary>
    public static string AdresseNormal(string a)
    {
        a = a.Trim().TrimEnd('/');
        foreach(string s in new[] { "/api/index.php", "/api", "/index.html", "/install.html" })
            if(a.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                a = a[..^s.Length].TrimEnd('/');
        return a;
    }

    /// <summary>Prüft die Zugangsdaten gegen den Server über die Web-API
    /// von LANVEDOR Mail und antwortet mit dessen Antwort. Gespeichert wird
    /// <b>erst</b> nach einer bestätigten Anmeldung.</summary>
    public static JsonObject Testen(Einstellungen e, string adresse,
        string benutzer, string kennwort, bool unsicher, bool speichern)
    {
        Zugang? gesp = Zugang.Laden(e);
        if(kennwort == "" && gesp != null && gesp.Benutzer == benutzer)
            kennwort = gesp.Kennwort; // ohne neu eingetippt: das gespeicherte prüfen
        adresse = AdresseNormal(adresse);
        if(adresse == "" || benutzer.Trim() == "" || kennwort == "")
            throw new Exception("Bitte Adresse, Benutzer und Passwort eintragen.");
        Zugang z = new Zugang { Adresse = adresse, Benutzer = benutzer.Trim(),
            Kennwort = kennwort, Unsicher = unsicher };
        using Sitzung s = new Sitzung(z, null); // nicht von selbst speichern
        JsonObject a = s.Anmelden(CancellationToken.None);
        if(speichern)
        {
            z.Adresse = s.Basis;
            z.SitzungsToken = s.Token;
            z.Speichern(e);
        }
        return new JsonObject
        {
            ["ok"] = true,
            ["adresse"] = s.Basis,
            ["version"] = (string?)a["version"] ?? "",
            ["admin"] = (bool?)a["benutzer"]?["admin"] ?? false,
            ["konten"] = new JsonArray(a["konten"] is JsonArray ka
                ? ka.OfType<JsonObject>().Select(k =>
                      (JsonNode)JsonValue.Create((string?)k["adresse"] ?? "")!).ToArray()
                : new JsonNode?[] { })!,
        };
    }

    /// <summary>Die eingerichteten Zugangsdaten der <c>mailServer</c>-Gruppe.</summary>
    public sealed class Zugang
    {
        public string Adresse = "", Benutzer = "", Kennwort = "", SitzungsToken = "";
        public bool Unsicher;

        public static Zugang? Laden(Einstellungen e)
        {
            JsonObject? s = e.Alle()["mailServer"] as JsonObject;
            if(s == null) return null;
            Zugang z = new Zugang
            {
                Adresse = (string?)s["adresse"] ?? "",
                Benutzer = (string?)s["benutzer"] ?? "",
                Kennwort = Lesen((string?)s["kennwort"] ?? ""),
                SitzungsToken = Lesen((string?)s["sitzung"] ?? ""),
                Unsicher = (bool?)s["unsicher"] ?? false,
            };
            return z.Adresse != "" && z.Benutzer != "" && z.Kennwort != "" ? z : null;
        }

        public void Speichern(Einstellungen e) => e.Setzen("mailServer", new JsonObject
        {
            ["adresse"] = Adresse, ["benutzer"] = Benutzer,
            ["kennwort"] = Schuetzen(Kennwort),
            ["sitzung"] = Schuetzen(SitzungsToken),
            ["unsicher"] = Unsicher,
            ["geprueft"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
        });
    }

    /// <summary>Eine Sitzung an der Web-API des Mail-Servers.</summary>
    private sealed class Sitzung : IDisposable
    {
        readonly Zugang z;
        readonly Einstellungen? e;
        readonly HttpClient http;
        public string Basis, Token;
        readonly bool ohneSchema;

        public Sitzung(Zugang z, Einstellungen? e)
        {
            this.z = z;
            this.e = e;
            ohneSchema = !z.Adresse.Contains("://");
            Basis = ohneSchema ? "https://" + z.Adresse : z.Adresse;
            Token = z.SitzungsToken;
            HttpClientHandler h = new HttpClientHandler { UseCookies = false,
                AllowAutoRedirect = false }; // eine Weiterleitung ist KEINE Antwort!
            if(z.Unsicher) // auf Wunsch: Zertifikat nicht prüfen (selbstsigniert)
                h.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
            http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(60) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"LANVEDOR-System-Cleaner/{Programm.Version} (Windows)");
        }

        public void Dispose() => http.Dispose();

        (System.Net.HttpStatusCode Code, JsonObject Antwort) Post(string aktion, JsonObject p,
            CancellationToken t)
        {
            p["aktion"] = aktion;
            using HttpRequestMessage m = new HttpRequestMessage(HttpMethod.Post, Basis + "/api/index.php");
            m.Content = new StringContent(p.ToJsonString(), Encoding.UTF8, "application/json");
            m.Headers.Add("X-LANVEDOR-Mail", "1"); // Schutz vor forgery ohne Browserseite
            if(Token != "") m.Headers.Add("Cookie", "glxmail=" + Token);
            HttpResponseMessage resp;
            try { resp = http.Send(m, t); }
            catch(HttpRequestException x)
            { throw new Exception("Server nicht erreichbar: " +
                  (x.InnerException?.Message ?? x.Message)); }
            catch(TaskCanceledException) when (!t.IsCancellationRequested)
            { throw new Exception("Der Server antwortet nicht (Zeitüberschreitung)."); }
            using(resp)
            {
                if(resp.Headers.TryGetValues("Set-Cookie", out var cs))
                    foreach(string c in cs)
                        if(c.StartsWith("glxmail=" ))
                        {
                            string neu = c["glxmail=".Length..].Split(';')[0];
                            if(neu != "" && neu != "deleted") Token = neu;
                        }
                if((int)resp.StatusCode is >= 300 and < 400)
                    // Eine Weiterleitung war keine Antwort: nun den Anlaufpfad ändern
                    throw new Exception("Unter dieser Adresse antwortet kein LANVEDOR Mail Server " +
                        "(Weiterleitung). Bitte die Adresse der Web-App eintragen, z. B. https://mail.beispiel.de");
                string inhalt = resp.Content.ReadAsStringAsync(t).GetAwaiter().GetResult();
                JsonObject? r = null;
                try { r = JsonNode.Parse(inhalt) as JsonObject; } catch { }
                if(r == null) throw new Exception(resp.StatusCode == System.Net.HttpStatusCode.NotFound
                    ? "Unter dieser Adresse gibt es keinen LANVEDOR Mail Server."
                    : "Unter dieser Adresse antwortet kein LANVEDOR Mail Server.");
                return (resp.StatusCode, r);
            }
        }

        public JsonObject Anmelden(CancellationToken t)
        {
            Token = "";
            var a = Post("anmelden", new JsonObject
                { ["name"] = z.Benutzer, ["kennwort"] = z.Kennwort }, t);
            if((bool?)a.Antwort["ok"] != true || (bool?)a.Antwort["angemeldet"] != true)
            {
                if((bool?)a.Antwort["puzzle"] == true)
                    throw new Exception("Zu viele Fehlversuche. Bitte einmal im Browser " +
                        "in LANVEDOR Mail anmelden und dann hier erneut testen.");
                throw new Exception((string?)a.Antwort["fehler"]
                    ?? $"Anmeldung fehlgeschlagen ({(int)a.Code}).");
            }
            Merken();
            return a.Antwort;
        }

        void Merken() // der Sitzungsschlüssel von LANVEDOR Mail lässt die nächste Anmeldung entfallen
        {
            if(e == null) return;
            try
            {
                z.SitzungsToken = Token;
                z.Adresse = Basis;
                z.Speichern(e);
            }
            catch { }
        }

        public JsonObject Rufen(string aktion, JsonObject p, CancellationToken t)
        {
            var a = Post(aktion, (JsonObject)p.DeepClone(), t);
            if(a.Code == System.Net.HttpStatusCode.Unauthorized)
            {
                Anmelden(t);
                a = Post(aktion, (JsonObject)p.DeepClone(), t);
            }
            if((bool?)a.Antwort["ok"] != true)
                throw new Exception((string?)a.Antwort["fehler"] ?? $"Fehler {(int)a.Code}");
            return a.Antwort;
        }

        /// <summary>Die Konten des angemeldeten Benutzers; neu angemeldet wird
        /// nur, wenn keine gültige Sitzung besteht.</summary>
        public List<JsonObject> Konten(CancellationToken t)
        {
            JsonObject a;
            if(Token == "") a = Anmelden(t);
            else
            {
                var i = Post("info", new JsonObject(), t).Antwort;
                a = (bool?)i["angemeldet"] == true ? i : Anmelden(t);
            }
            return (a["konten"] as JsonArray)?.OfType<JsonObject>().ToList()
                ?? new List<JsonObject>();
        }
    }
}
