// Stand-in for the LANVEDOR Mail server's web API (/api/index.php), for tests only.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace NorriRex.MailServer;

/// <summary>Aufruf: MailServer &lt;port&gt; &lt;datei&gt;. Die Datei hält benutzer[] (name, kennwort,
/// admin, konten[] mit id, adresse, ordner[] mit name, rolle, mails[] mit uid, datum, groesse).
/// Ein datum ≤ 0 zählt in Sekunden vom Start zurück (-86400 = vor einem Tag).</summary>
static class Programm
{
    /// <summary>
    /// Serves a JSON test API on the loopback port from args[0], with the data loaded once from the
    /// file in args[1]. Connections are handled one at a time: Bedienen reads one HTTP request with
    /// its Content-Length body, Antworten routes POST /api/index.php by the aktion field, and the
    /// reply closes the connection. anmelden stores a random 32-hex-digit token in sitzungen and
    /// sets it as the glxmail cookie, which every other aktion requires; endgueltig removes mails
    /// only in memory, as nothing writes the file back.
    /// </summary>
    static JsonArray benutzer = new();
    static readonly Dictionary<string, JsonObject> sitzungen = new();

    static IEnumerable<JsonObject> Liste(JsonNode? n, string s) => (n?[s] as JsonArray ?? new()).OfType<JsonObject>();

    static void Main(string[] args)
    {
        benutzer = JsonNode.Parse(File.ReadAllText(args[1]))!["benutzer"]!.AsArray();
        long jetzt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var m in benutzer.SelectMany(b => Liste(b, "konten")).SelectMany(k => Liste(k, "ordner")).SelectMany(o => Liste(o, "mails")))
            if ((long)m["datum"]! <= 0) m["datum"] = jetzt + (long)m["datum"]!;
        var l = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        l.Start();
        Console.WriteLine("MailServer: http://127.0.0.1:" + args[0]);
        while (true) // eine Verbindung nach der anderen, jede mit Connection: close
        {
            using var c = l.AcceptTcpClient();
            c.ReceiveTimeout = 10000;
            try { Bedienen(c.GetStream()); } catch (Exception x) { Console.Error.WriteLine(x.Message); }
        }
    }

    static string Zeile(Stream s)
    {
        var z = new List<byte>();
        for (int b; (b = s.ReadByte()) >= 0 && b != '\n';) z.Add((byte)b);
        return Encoding.ASCII.GetString(z.ToArray()).TrimEnd('\r');
    }

    static void Bedienen(Stream s)
    {
        string[] start = Zeile(s).Split(' ');
        if (start.Length < 2) return;
        var kopf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (string z; (z = Zeile(s)) != "";)
            if (z.IndexOf(':') is > 0 and var i) kopf[z[..i]] = z[(i + 1)..].Trim();
        var rumpf = new byte[int.Parse(kopf.GetValueOrDefault("Content-Length", "0"))];
        s.ReadExactly(rumpf);
        var (code, antwort, sitzung) = Antworten(start[0], start[1], kopf, rumpf);
        byte[] inhalt = Encoding.UTF8.GetBytes(antwort?.ToJsonString() ?? "Nicht gefunden");
        s.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {(HttpStatusCode)code}\r\n" +
            $"Content-Type: {(antwort == null ? "text/plain" : "application/json")}; charset=utf-8\r\n" +
            $"Content-Length: {inhalt.Length}\r\nConnection: close\r\n" +
            (sitzung != null ? $"Set-Cookie: glxmail={sitzung}; Path=/; HttpOnly\r\n" : "") + "\r\n"));
        s.Write(inhalt);
    }

    static JsonObject Fehler(string text) => new() { ["ok"] = false, ["angemeldet"] = false, ["fehler"] = text };

    static JsonObject Info(JsonObject b) => new()
    {
        ["ok"] = true, ["angemeldet"] = true, ["version"] = "Attrappe 1",
        ["benutzer"] = new JsonObject { ["name"] = (string?)b["name"], ["admin"] = (bool?)b["admin"] ?? false },
        ["konten"] = new JsonArray(Liste(b, "konten").Select(k => (JsonNode)new JsonObject
            { ["id"] = (string?)k["id"], ["adresse"] = (string?)k["adresse"] }).ToArray()),
    };

    static (int, JsonObject?, string?) Antworten(string methode, string pfad, Dictionary<string, string> kopf, byte[] rumpf)
    {
        if (methode != "POST" || pfad.Split('?')[0] != "/api/index.php") return (404, null, null);
        if (kopf.GetValueOrDefault("X-LANVEDOR-Mail") != "1") return (403, Fehler("Anfrage ohne X-LANVEDOR-Mail abgelehnt."), null);
        var p = JsonNode.Parse(rumpf) as JsonObject ?? new();
        string aktion = (string?)p["aktion"] ?? "";
        if (aktion == "anmelden")
        {
            var b = benutzer.OfType<JsonObject>().FirstOrDefault(x =>
                (string?)x["name"] == (string?)p["name"] && (string?)x["kennwort"] == (string?)p["kennwort"]);
            if (b == null) return (200, Fehler("Benutzername oder Kennwort ist falsch."), null);
            string neu = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            sitzungen[neu] = b;
            return (200, Info(b), neu);
        }
        string? t = kopf.GetValueOrDefault("Cookie", "").Split(';').Select(x => x.Trim())
            .FirstOrDefault(x => x.StartsWith("glxmail="))?[8..];
        if (t == null || !sitzungen.TryGetValue(t, out var ben)) return (401, Fehler("Nicht angemeldet."), null);
        if (aktion == "info") return (200, Info(ben), null);
        var konto = Liste(ben, "konten").FirstOrDefault(k => (string?)k["id"] == (string?)p["konto"]);
        if (konto == null) return (200, Fehler("Konto nicht gefunden."), null);
        var ok = (string name, IEnumerable<JsonNode> liste) => (200, (JsonObject?)new JsonObject
            { ["ok"] = true, [name] = new JsonArray(liste.ToArray()) }, (string?)null);
        if (aktion == "ordner")
            return ok("ordner", Liste(konto, "ordner").Select(o => new JsonObject
                { ["name"] = (string?)o["name"], ["rolle"] = (string?)o["rolle"], ["anzahl"] = Liste(o, "mails").Count() }));
        var ordner = Liste(konto, "ordner").FirstOrDefault(o => (string?)o["name"] == (string?)p["ordner"]);
        if (ordner == null) return (200, Fehler("Ordner nicht gefunden."), null);
        var mails = ordner["mails"] as JsonArray ?? new();
        var uids = (p["uids"] as JsonArray ?? new()).Select(u => (long?)u).ToHashSet();
        var gewaehlt = mails.OfType<JsonObject>().Where(m => uids.Contains((long?)m["uid"])).ToList();
        switch (aktion)
        {
            case "stand": return ok("stand", mails.Select(m => new JsonArray((long?)m!["uid"], (long?)m["datum"])));
            case "koepfe": return ok("mails", gewaehlt.Select(m => m.DeepClone()));
            case "endgueltig":
                foreach (var m in gewaehlt) mails.Remove(m);
                return ok("geloescht", gewaehlt.Select(m => JsonValue.Create((long?)m["uid"])!));
        }
        return (400, Fehler("Unbekannte Aktion: " + aktion), null);
    }
}
