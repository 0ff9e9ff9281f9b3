// Ersatz für Windows' schtasks.exe unter Wine: /Create /XML, /Query, /Delete und /Run mit /TN.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace NorriRex.Kern.Aufgabenplanung;

/// <summary>
/// Handles /Create, /Query, /Delete and /Run on task XML files named by /TN, plus /Warten, which
/// real schtasks.exe lacks: /Run records the task as running, starts this executable again with
/// /Warten and returns at once, and that process runs the Exec command, waits for it and stores its
/// exit code as the last result.
/// </summary>
static class Schtasks
{
    [DllImport("kernel32.dll")] static extern nint GetStdHandle(int n);
    [DllImport("kernel32.dll")] static extern bool SetHandleInformation(nint h, int maske, int wert);

    public static int Laufen(string[] a)
    {
        string? Wert(string o)
        {
            int i = Array.FindIndex(a, x => x.Equals(o, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }
        var tn = Wert("/TN") ?? throw new Exception("/TN fehlt.");
        var datei = Speicher.Datei(tn);
        var was = a[0].ToLowerInvariant();
        if (was == "/create")
        {
            if (File.Exists(datei) && !a.Contains("/F", StringComparer.OrdinalIgnoreCase))
                return Start.Fehler($"Die Aufgabe \"{tn}\" gibt es schon.");
            var neu = XDocument.Load(Wert("/XML") ?? throw new Exception("/XML fehlt."));
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            neu.Save(datei);
            File.Delete(Speicher.Lauf(datei));
            Console.WriteLine($"ERFOLGREICH: Die Aufgabe \"{tn}\" wurde angelegt.");
            return 0;
        }
        if (!File.Exists(datei)) return Start.Fehler($"Die Aufgabe \"{tn}\" gibt es nicht.");
        var x = XDocument.Load(datei);
        switch (was)
        {
            case "/query":
                Console.WriteLine($"{tn}  {Speicher.Status(x, Speicher.Stand(datei).ergebnis)}");
                return 0;
            case "/delete":
                File.Delete(datei);
                File.Delete(Speicher.Lauf(datei));
                Console.WriteLine($"ERFOLGREICH: Die Aufgabe \"{tn}\" wurde gelöscht.");
                return 0;
            case "/run":
                if (!Speicher.An(x)) return Start.Fehler($"Die Aufgabe \"{tn}\" ist ausgeschaltet.");
                Speicher.Merken(datei, DateTime.Now.ToString("s"), Speicher.Laeuft);
                // Die Rohre des Aufrufers nicht an den Wächter vererben, sonst wartet der Aufrufer auf sein Ende.
                foreach (var n in new[] { -10, -11, -12 }) SetHandleInformation(GetStdHandle(n), 1, 0);
                Process.Start(new ProcessStartInfo(Environment.ProcessPath!, ["/Warten", "/TN", tn])
                    { UseShellExecute = false, CreateNoWindow = true })!.Dispose();
                Console.WriteLine($"ERFOLGREICH: Die Aufgabe \"{tn}\" wurde gestartet.");
                return 0;
            case "/warten":
                // Der Wächter startet den Befehl der Aufgabe und trägt dessen Rückgabewert ein.
                var exec = Speicher.E(x, "Exec");
                long code;
                try
                {
                    using var p = Process.Start(new ProcessStartInfo(
                        Environment.ExpandEnvironmentVariables(Speicher.E(exec, "Command")!.Value.Trim().Trim('"')),
                        Speicher.E(exec, "Arguments")?.Value ?? "")
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        WorkingDirectory = Speicher.E(exec, "WorkingDirectory")?.Value ?? ""
                    })!;
                    p.WaitForExit();
                    code = (uint)p.ExitCode;
                }
                catch { code = 0x80070002; }   // Datei nicht gefunden
                Speicher.Merken(datei, Speicher.Stand(datei).letzter, code);
                return 0;
        }
        return Start.Fehler("Nicht unterstützt: " + string.Join(' ', a));
    }
}
