/*
 * Manages one Windows scheduled task that starts the given executable with --aufraeumen. Setzen
 * first removes any existing task under the current or the old name, builds a Task Scheduler XML
 * from the plan object, writes it to a temporary UTF-16 file, registers it with schtasks /Create
 * /XML, deletes the file and then checks with Vorhanden that the task exists. Info reads state and
 * run times through PowerShell and returns them as a JsonObject with a vorhanden flag. Setzen and
 * JetztStarten throw on failure; Entfernen ignores results.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;

namespace NorriRex.Kern;

/// <summary>
/// Der Zeitplan: eine Aufgabe der Windows-Aufgabenplanung, die das Programm
/// mit <c>--aufraeumen</c> startet und so regelmäßig aufräumt.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Zeitplan
{
    public const string Aufgabe = "LANVEDOR System Cleaner Aufraeumen";
    /// <summary>
    /// Entfernen deletes a task under this older name as well, so both spellings are cleared.
    /// </summary>
    private const string AlteAufgabe = "LANVEDOR System Cleaner Aufräumen"; // frühere Schreibweise mit Umlaut

    /// <summary>
    /// Index 0 is Monday; the weekly trigger clamps tag into 0–6, so 9 becomes Sunday.
    /// </summary>
    private static readonly string[] Tage =
        { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

    /// <summary>
    /// All twelve months are listed so that the monthly trigger fires every month.
    /// </summary>
    private static readonly string[] Monate =
        { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };

    /// <summary>Ist eine Aufgabe eingerichtet?</summary>
    public static bool Vorhanden() => Win.Ausfuehren("schtasks.exe", $"/Query /TN \"{Aufgabe}\"", 20).code == 0;

    /// <summary>
    /// <c>plan</c>: art (aus, taeglich, woechentlich, monatlich, anmeldung),
    /// uhrzeit "HH:MM", tag (Wochentag 0–6, Monatstag 1–28).
    /// </summary>
    public static void Setzen(JsonObject plan, string exe)
    {
        // A missing art counts as aus. Removal happens before any check, so aus only deletes, and
        // an unknown art throws after the old task is already gone.
        string art = (string?)plan["art"] ?? "aus";
        Entfernen();
        if (art == "aus") return;

        string uhrzeit = (string?)plan["uhrzeit"] ?? "12:00";
        // Anything not shaped as two digits, colon, two digits falls back to 12:00, e.g. 9:30.
        if (!System.Text.RegularExpressions.Regex.IsMatch(uhrzeit, @"^\d{2}:\d{2}$")) uhrzeit = "12:00";
        // A missing tag becomes 0. For monthly, it is clamped to 1–28, so 0 becomes day 1 and 31
        // becomes day 28, a day every month has.
        int tag = (int)(plan["tag"] ?? 0)!;

        // Beginn: heute zur eingestellten Uhrzeit.
        string beginn = DateTime.Today.ToString("yyyy-MM-dd") + "T" + uhrzeit + ":00";

        // Die Aufgabe läuft unter dem angemeldeten Nutzer.
        using var nutzer = WindowsIdentity.GetCurrent();
        // The user name is XML-escaped because it is inserted into both the logon trigger and the
        // principal, e.g. an ampersand becomes &amp;.
        string n = System.Security.SecurityElement.Escape(nutzer.Name) ?? "";

        // Je Art der passende Auslöser.
        string ausloeser = art switch
        {
            "taeglich" => $@"<CalendarTrigger><StartBoundary>{beginn}</StartBoundary><Enabled>true</Enabled><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger>",

            "woechentlich" =>
                $@"<CalendarTrigger><StartBoundary>{beginn}</StartBoundary><Enabled>true</Enabled><ScheduleByWeek><DaysOfWeek><{Tage[Math.Clamp(tag, 0, 6)]} /></DaysOfWeek><WeeksInterval>1</WeeksInterval></ScheduleByWeek></CalendarTrigger>",

            "monatlich" =>
                $@"<CalendarTrigger><StartBoundary>{beginn}</StartBoundary><Enabled>true</Enabled><ScheduleByMonth><DaysOfMonth><Day>{Math.Clamp(tag, 1, 28)}</Day></DaysOfMonth><Months>{string.Concat(Monate.Select(m => "<" + m + " />"))}</Months></ScheduleByMonth></CalendarTrigger>",

            "anmeldung" =>
                $@"<LogonTrigger><Enabled>true</Enabled><UserId>{n}</UserId><Delay>PT10M</Delay></LogonTrigger>",

            _ => throw new Exception("Unbekannter Zeitplan.")
        };

        // Die ganze Aufgabenbeschreibung als XML-Datei an schtasks /XML übergeben.
        StringBuilder xml = new();
        xml.Append($@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo><Author>LANVEDOR System Cleaner</Author><Description>Räumt nach Zeitplan auf. Einstellen in LANVEDOR System Cleaner unter Werkzeuge, Zeitplan.</Description></RegistrationInfo>
  <Triggers>{ausloeser}</Triggers>
  <Principals><Principal id=""Author""><UserId>{n}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <StartWhenAvailable>true</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>
    <AllowStartOnDemand>true</AllowStartOnDemand>
    <Enabled>true</Enabled>
    <Hidden>false</Hidden>
    <RunOnlyIfIdle>false</RunOnlyIfIdle>
    <WakeToRun>false</WakeToRun>
    <ExecutionTimeLimit>PT2H</ExecutionTimeLimit>
    <Priority>7</Priority>
  </Settings>
  <Actions Context=""Author""><Exec><Command>{System.Security.SecurityElement.Escape(exe)}</Command><Arguments>--aufraeumen</Arguments></Exec></Actions>
</Task>");

        // The process id in the file name keeps parallel instances from writing the same temporary
        // file.
        string datei = Path.Combine(Path.GetTempPath(), "lanvedor-system-cleaner-zeitplan-" + Environment.ProcessId + ".xml");
        try
        {
            File.WriteAllText(datei, xml.ToString(), Encoding.Unicode);
            // /F overwrites an existing task of the same name; schtasks output is folded into the
            // exception text on failure.
            var (code, aus) = Win.Ausfuehren("schtasks.exe",
                $"/Create /TN \"{Aufgabe}\" /XML \"{datei}\" /F", sekunden: 30);
            if (code != 0) throw new Exception("Die Aufgabe ließ sich nicht anlegen: " + aus.Trim());
        }
        finally { try { File.Delete(datei); } catch { } }

        // Exit code 0 alone is not taken as proof; the task is queried again after creation.
        if (!Vorhanden()) throw new Exception("Windows hat die Aufgabe nicht angenommen.");
    }

    public static void Entfernen()
    {
        // Exit codes are ignored, so deleting a task that does not exist causes no error.
        Win.Ausfuehren("schtasks.exe", $"/Delete /TN \"{Aufgabe}\" /F", 20);
        Win.Ausfuehren("schtasks.exe", $"/Delete /TN \"{AlteAufgabe}\" /F", 20);
    }

    public static void JetztStarten()
    {
        // Starts the registered task immediately, independent of its trigger.
        var (code, aus) = Win.Ausfuehren("schtasks.exe", $"/Run /TN \"{Aufgabe}\"", 20);
        if (code != 0) throw new Exception("Die Aufgabe ließ sich nicht starten: " + aus.Trim());
    }

    /// <summary>Wann die Aufgabe wieder läuft und wann sie zuletzt gelaufen ist.</summary>
    public static JsonObject Info()
    {
        // This object is returned unchanged, with only vorhanden false, whenever the query or the
        // parsing fails.
        var unbekannt = new JsonObject { ["vorhanden"] = false };
        // With -ErrorAction Stop, a missing task ends the script with an error, so code is
        // non-zero. A last run time from year 2000 or earlier is reported as an empty string.
        var (code, aus) = Win.Ps(
            $"$t = Get-ScheduledTask -TaskName '{Aufgabe}' -ErrorAction Stop; " +
            "$i = $t | Get-ScheduledTaskInfo; " +
            "[pscustomobject]@{ " +
              "status = \"$($t.State)\"; " +
              "naechster = $(if ($i.NextRunTime) { $i.NextRunTime.ToString('s') } else { '' }); " +
              "letzter = $(if ($i.LastRunTime -and $i.LastRunTime.Year -gt 2000) { $i.LastRunTime.ToString('s') } else { '' }); " +
              "ergebnis = [int64]$i.LastTaskResult; " +
              "exe = \"$($t.Actions[0].Execute)\" " +
            "} | ConvertTo-Json -Compress", sekunden: 30);
        if (code != 0) return unbekannt;
        try
        {
            // Die letzte Zeile, die mit "{" beginnt, ist das JSON.
            var eintrag = JsonNode.Parse(aus.Split('\n').Select(z => z.Trim()).LastOrDefault(z => z.StartsWith("{")) ?? "")
                          as JsonObject;
            // If no line starts with {, parsing the empty string throws and the catch returns the
            // base object; JSON that is not an object is caught here instead.
            if (eintrag == null) return unbekannt;
            // Each value is deep-cloned because a JsonNode can belong to only one parent; the
            // result then holds status, naechster, letzter, ergebnis, exe and vorhanden true.
            foreach (var p in eintrag.ToList()) unbekannt[p.Key] = p.Value?.DeepClone();
            unbekannt["vorhanden"] = true;
        }
        catch { }
        return unbekannt;
    }
}
