using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace NorriRex.Kern;

/// <summary>Der Start einiger Programme beim Anmelden. Nachgesehen wird,
/// was — außer Windows selbst — mitläuft: was drinsteht, von welchem Hersteller das Programm ist und
/// ob es wirklich da ist. Abgeschaltet wird nur, was der Nutzer selbst in die Schalter legt; nichts
/// wird gelöscht, der Eintrag wird lediglich ausgeschaltet.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Autostart
{
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    const string Erlaubt = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    static RegistryKey Wurzel(string w) => w == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;

    /// <summary>Aus, wenn die Autostarteinstellung in der Windows-Task-Manager-Tabelle auf aus steht.</summary>
    static bool An(RegistryKey wurzel, string unter, string name)
    {
        try
        {
            using var a = wurzel.OpenSubKey(Erlaubt + unter);
            if (a?.GetValue(name) is byte[] b && b.Length > 0)
                return (b[0] & 1) == 0;   // 2/6 = an, 3/7 = aus
        }
        catch { }
        // A missing value, missing key or read error counts as on, since only an explicit off
        // switch is recorded.
        return true;
    }

    /// <summary>Der Teil der Befehlszeile, der die Datei angibt; Anführungszeichen abgezogen und
    /// Umgebungsvariablen aufgelöst, etwa bei Zeilen wie „C:\Programme\X\a.exe" /tray.</summary>
    static string? ExeAusBefehl(string befehl)
    {
        // Unquoted path: cut right after ".exe", e.g. C:\P\a.exe -tray gives C:\P\a.exe; otherwise
        // cut at the first space.
        befehl = Environment.ExpandEnvironmentVariables(befehl.Trim());
        if (befehl.StartsWith('"'))
        {
            var e = befehl.IndexOf('"', 1);
            // Unclosed quotes or empty quotes give null, so no file is looked up.
            return e > 1 ? befehl.Substring(1, e - 1) : null;
        }
        int p = befehl.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (p > 0) return befehl.Substring(0, p + 4);
        int l = befehl.IndexOf(' ');
        return l > 0 ? befehl.Substring(0, l) : befehl;
    }

    static JsonObject Eintrag(string id, string name, string befehl, string ort, bool an)
    {
        var exe = ExeAusBefehl(befehl);
        string firma = "", info = "";
        bool vorhanden = true;
        if (exe != null)
        {
            try
            {
                var datei = exe;
                // Bare names such as a.exe are resolved against the system directory.
                if (!Path.IsPathFullyQualified(datei))
                    datei = Path.Combine(Environment.SystemDirectory, datei);
                if (File.Exists(datei))
                {
                    var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(datei);
                    firma = vi.CompanyName ?? "";
                    info = vi.FileDescription ?? "";
                }
                else if (Path.IsPathFullyQualified(exe))
                    vorhanden = false;
            }
            catch { }
        }
        return new JsonObject
        {
            ["id"] = id, ["name"] = name, ["befehl"] = befehl, ["exe"] = exe ?? "",
            ["ort"] = ort, ["an"] = an,
            ["firma"] = firma.Trim(), ["beschreibung"] = info.Trim(), ["fehlt"] = !vorhanden,
        };
    }

    public static JsonArray Liste()
    {
        var liste = new JsonArray();

        // Run-Schlüssel, für den Benutzer, für alle und in der 32-Bit-Ansicht.
        foreach (var (w, unter, name, ort) in new[] {
            ("HKCU", Run, "Run", "benutzer"), ("HKLM", Run, "Run", "alle"),
            ("HKLM", Run32, "Run32", "alle32") })
        {
            try
            {
                using var k = Wurzel(w).OpenSubKey(unter);
                if (k == null) continue;
                foreach (var n in k.GetValueNames())
                {
                    // The empty name is the key's default value, not a startup entry.
                    if (n == "") continue;
                    var befehl = k.GetValue(n)?.ToString() ?? "";
                    // Setzen reads the StartupApproved subkey from the third id part and rejoins
                    // everything after it as the value name, so names containing '|' survive.
                    liste.Add(Eintrag($"run|{w}|{name}|{n}", n, befehl, ort, An(Wurzel(w), name, n)));
                }
            }
            catch { }
        }

        // Der Autostart-Ordner des Benutzers und der aller.
        foreach (var (ordner, w, ort) in new[] {
            (Environment.GetFolderPath(Environment.SpecialFolder.Startup), "HKCU", "ordner"),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "HKLM", "ordnerAlle") })
        {
            try
            {
                if (!Directory.Exists(ordner)) continue;
                foreach (var f in Directory.GetFiles(ordner))
                {
                    var name = Path.GetFileName(f);
                    if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    var ziel = name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                        ? VerknuepfungZiel(f) ?? f : f;
                    var e = Eintrag($"ordner|{w}|StartupFolder|{name}", Path.GetFileNameWithoutExtension(name),
                        "\"" + ziel + "\"", ort, An(Wurzel(w), "StartupFolder", name));
                    e["datei"] = f;       // der tatsächliche Ordnereintrag, damit das Abschalten dieselbe Datei trifft
                    liste.Add(e);
                }
            }
            catch { }
        }

        // Aufgabenplanung: alles, was beim Anmelden oder Hochfahren startet, außer Windows selbst.
        var (code, raus) = Win.Ps(
            "Get-ScheduledTask | Where-Object { $_.TaskPath -notlike '\\Microsoft\\*' -and " +
            "($_.Triggers | Where-Object { $_.CimClass.CimClassName -in " +
            "'MSFT_TaskLogonTrigger','MSFT_TaskBootTrigger' }) } | ForEach-Object { " +
            "$a = $_.Actions | Select-Object -First 1; " +
            "[pscustomobject]@{ p = $_.TaskPath; n = $_.TaskName; s = [string]$_.State; " +
            "e = [string]$a.Execute; g = [string]$a.Arguments } } | ConvertTo-Json -Compress", 60);
        if (code == 0 && raus.Trim() != "")
        {
            try
            {
                var doc = JsonNode.Parse(raus.Trim());
                // ConvertTo-Json writes a single object instead of an array when only one task
                // matches.
                var zeilen = doc as JsonArray ?? new JsonArray { doc!.DeepClone() };
                foreach (JsonNode? z in zeilen)
                {
                    if (z is not JsonObject o) continue;
                    var pfad = (string?)o["p"] ?? "\\";
                    var name = (string?)o["n"] ?? "";
                    var exe = ((string?)o["e"] ?? "").Trim('"');
                    // Quotes paths with spaces so ExeAusBefehl does not cut them at the first
                    // space.
                    var befehl = (exe.Contains(' ') ? "\"" + exe + "\"" : exe)
                        + ((string?)o["g"] is { Length: > 0 } g ? " " + g : "");
                    // TaskPath ends in a backslash, so Setzen can split at the last one, e.g. \A\
                    // + B gives \A\B, which splits back into \A\ and B.
                    liste.Add(Eintrag($"aufgabe|{pfad}{name}", name, befehl, "aufgabe",
                        ((string?)o["s"] ?? "") != "Disabled"));
                }
            }
            catch { }
        }
        return liste;
    }

    public static void Setzen(string id, bool an)
    {
        var teile = id.Split('|');
        if (teile[0] == "aufgabe")
        {
            // „AufgabenpfadName" — der letzte Backslash trennt Pfad und Name.
            var d = id["aufgabe|".Length..];
            int p = d.LastIndexOf('\\');
            var pfad = d[..(p + 1)];
            var aufgabeName = d[(p + 1)..];
            // Single quotes are doubled because they are the escape inside PowerShell literal
            // strings; PowerShell also takes ‘ ’ ‚ ‛ as single quotes.
            const string q = "['\u2018\u2019\u201A\u201B]";
            var (code, raus) = Win.Ps($"{(an ? "Enable" : "Disable")}-ScheduledTask -TaskPath " +
                $"'{Regex.Replace(pfad, q, "$0$0")}' -TaskName '{Regex.Replace(aufgabeName, q, "$0$0")}' -ErrorAction Stop | Out-Null", 60);
            if (code != 0) throw new Exception(raus.Trim() != "" ? raus.Trim() : "Die Aufgabe ließ sich nicht ändern.");
            return;
        }

        // StartupApproved: zwölf Bytes, das erste ist der Zustand, 0x02 an, 0x03 aus,
        // beim Abschalten ab dem fünften Byte der Zeitstempel.
        if (teile.Length < 4) throw new Exception("Unbekannter Eintrag.");
        var name = string.Join("|", teile.Skip(3));
        using var k = (Wurzel(teile[1]).CreateSubKey(Erlaubt + teile[2], true))
            ?? throw new Exception("Kein Zugriff auf die Registrierung.");
        var wert = new byte[12];
        if (an) wert[0] = 0x02;
        else
        {
            wert[0] = 0x03;
            // The eight-byte FILETIME fills bytes 4 to 11 exactly.
            BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(wert, 4);
        }
        k.SetValue(name, wert, RegistryValueKind.Binary);
    }

    /// <summary>Das Ziel einer Verknüpfung, ohne COM-Verweis: WScript.Shell spät gebunden.</summary>
    static string? VerknuepfungZiel(string lnk)
    {
        try
        {
            var typ = Type.GetTypeFromProgID("WScript.Shell");
            if (typ == null) return null;
            dynamic shell = Activator.CreateInstance(typ)!;
            dynamic vk = shell.CreateShortcut(lnk);
            string ziel = (string)vk.TargetPath;
            // An empty target gives null, so the caller falls back to the .lnk file.
            return ziel == "" ? null : ziel;
        }
        catch { return null; }
    }
}
