// Ersatz für Windows PowerShell unter Wine: nur die drei ScheduledTasks-Skripte, die das Programm schickt
// (Get-ScheduledTask mit Get-ScheduledTaskInfo, die Anmelde-/Start-Aufgaben, Enable-/Disable-ScheduledTask).
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace NorriRex.Kern.Aufgabenplanung;

/// <summary>
/// Reads only the script passed after -EncodedCommand, as Base64 of UTF-16 text, recognizes three
/// ScheduledTasks script shapes by pattern, and answers them from the task XML files that Speicher
/// lists, printing JSON to the console. Real PowerShell runs any script with any parameters; here
/// every other argument list or script ends in Start.Fehler. Enable-/Disable-ScheduledTask only
/// sets Settings/Enabled in the stored XML, and the next run time comes from Naechster, which looks
/// only at CalendarTrigger and at most 400 days ahead.
/// </summary>
static class PowerShell
{
    public static int Laufen(string[] a)
    {
        int i = Array.FindIndex(a, x => x.Equals("-EncodedCommand", StringComparison.OrdinalIgnoreCase));
        if (i < 0 || i + 1 >= a.Length) return Start.Fehler("Nur -EncodedCommand wird verstanden.");
        var s = Encoding.Unicode.GetString(Convert.FromBase64String(a[i + 1]));
        // Wie in PowerShell gelten auch ‘ ’ ‚ ‛ als einfache Anführungszeichen; zwei stehen für das zweite.
        const string q = "'\u2018\u2019\u201A\u201B";
        string? Text(string name)
        {
            var m = Regex.Match(s, $@"-{name} [{q}]((?:[^{q}]|[{q}]{{2}})*)[{q}]");
            return m.Success ? Regex.Replace(m.Groups[1].Value, $"[{q}]([{q}])", "$1") : null;
        }
        if (Regex.IsMatch(s, @"Get-ScheduledTask -TaskName '.*\| Get-ScheduledTaskInfo") && Text("TaskName") is { } n)
            return Info(n);
        if (Regex.IsMatch(s, @"Get-ScheduledTask \| Where-Object .*'MSFT_TaskLogonTrigger','MSFT_TaskBootTrigger'"))
            return Liste();
        if (Regex.Match(s, @"(En|Dis)able-ScheduledTask -TaskPath") is { Success: true } m
            && Text("TaskPath") is { } pfad && Text("TaskName") is { } name)
            return Schalten(pfad.TrimEnd('\\') + "\\" + name, m.Groups[1].Value == "En");
        return Start.Fehler("Dieses Skript kann der PowerShell-Ersatz nicht ausführen.");
    }

    static int Info(string name)
    {
        var d = Speicher.Alle().FirstOrDefault(f =>
            Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
        if (d == null) return Start.Fehler($"Keine Aufgabe \"{name}\".");
        var x = XDocument.Load(d);
        var (letzter, ergebnis) = Speicher.Stand(d);
        Console.WriteLine(new JsonObject
        {
            ["status"] = Speicher.Status(x, ergebnis), ["naechster"] = Naechster(x), ["letzter"] = letzter,
            ["ergebnis"] = ergebnis, ["exe"] = Speicher.E(x, "Command")?.Value ?? ""
        }.ToJsonString());
        return 0;
    }

    /// <summary>Vom Beginn des Kalenderauslösers an Tag um Tag bis zum ersten passenden Termin ab jetzt.</summary>
    static string Naechster(XDocument x)
    {
        var t = Speicher.E(x, "CalendarTrigger");
        if (!Speicher.An(x) || Speicher.E(t, "Enabled")?.Value == "false"
            || Speicher.E(t, "StartBoundary") is not { } b) return "";
        var beginn = DateTime.Parse(b.Value);
        int ab = Math.Max(0, (int)(DateTime.Now - beginn).TotalDays - 1);
        for (int i = ab; i < ab + 400; i++)
        {
            var z = beginn.AddDays(i);
            bool passt = Speicher.E(t, "ScheduleByWeek") is { } w
                ? Speicher.E(w, "DaysOfWeek")!.Elements().Any(e => e.Name.LocalName == z.DayOfWeek.ToString())
                : Speicher.E(t, "ScheduleByMonth") is { } mo
                ? Speicher.E(mo, "DaysOfMonth")!.Elements().Any(e => e.Value == z.Day.ToString())
                  && Speicher.E(mo, "Months")!.Elements().Any(e => e.Name.LocalName == z.ToString("MMMM"))
                : Speicher.E(t, "ScheduleByDay") is { } d
                ? i % int.Parse(Speicher.E(d, "DaysInterval")?.Value ?? "1") == 0
                : i == 0;
            if (passt && z >= DateTime.Now) return z.ToString("s");
        }
        return "";
    }

    static int Liste()
    {
        var liste = new JsonArray();
        foreach (var d in Speicher.Alle())
        {
            var x = XDocument.Load(d);
            var r = Path.GetRelativePath(Speicher.Ordner, Path.GetDirectoryName(d)!);
            var p = r == "." ? "\\" : "\\" + r + "\\";
            if (p.StartsWith("\\Microsoft\\", StringComparison.OrdinalIgnoreCase)
                || (Speicher.E(x, "LogonTrigger") ?? Speicher.E(x, "BootTrigger")) == null) continue;
            var exec = Speicher.E(x, "Exec");
            liste.Add((JsonNode)new JsonObject
            {
                ["p"] = p, ["n"] = Path.GetFileNameWithoutExtension(d),
                ["s"] = Speicher.Status(x, Speicher.Stand(d).ergebnis),
                ["e"] = Speicher.E(exec, "Command")?.Value ?? "", ["g"] = Speicher.E(exec, "Arguments")?.Value ?? ""
            });
        }
        // Wie ConvertTo-Json: eine Aufgabe als Objekt, keine als nichts.
        if (liste.Count > 0) Console.WriteLine((liste.Count == 1 ? liste[0]! : liste).ToJsonString());
        return 0;
    }

    static int Schalten(string name, bool an)
    {
        var d = Speicher.Datei(name);
        if (!File.Exists(d)) return Start.Fehler($"Keine Aufgabe \"{name}\".");
        var x = XDocument.Load(d);
        XElement Kind(XElement e, string n)
        {
            var k = e.Elements().FirstOrDefault(c => c.Name.LocalName == n);
            if (k == null) e.Add(k = new XElement(e.Name.Namespace + n));
            return k;
        }
        Kind(Kind(x.Root!, "Settings"), "Enabled").Value = an ? "true" : "false";
        x.Save(d);
        return 0;
    }
}
