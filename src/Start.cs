using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorriRex.Kern;

/// <summary>
/// Der Start: ohne Argument die Brücke zum Bildschirm (eine JSON-Zeile je Anfrage auf stdin,
/// Antworten und Ereignisse als Zeilen auf stdout), sonst der Zeitplan-Lauf oder der Selbsttest.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Start
{
    public static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--selbsttest") return Selbsttest.Laufen(args[1]);
        var daten = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Programm.Name);
        Directory.CreateDirectory(daten);
        var dienst = new Dienst(daten, new Wirt());
        if (args.Length > 0 && args[0] == "--aufraeumen") return dienst.OhneFenster();

        var ein = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
        var aus = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        void Zeile(string z) { lock (aus) aus.WriteLine(z); }
        var beendet = new TaskCompletionSource();
        dienst.Ereignis += z =>
        {
            Zeile(z);
            if (z.StartsWith("{\"e\":\"beenden\"")) beendet.TrySetResult();
        };
        // Die Prüfung des Zeitplans läuft bei jedem Start, ohne den Bildschirm aufzuhalten.
        Task.Run(dienst.ZeitplanPruefen);

        // Anfragen laufen nebeneinander, damit "abbrechen" eine laufende Suche erreicht.
        var offen = new List<Task>();
        var lesen = Task.Run(() =>
        {
            while (ein.ReadLine() is { } z)
                if (z.Trim() != "") lock (offen) offen.Add(Task.Run(async () => Zeile(await dienst.Aufruf(z))));
        });
        Task.WaitAny(lesen, beendet.Task);
        Task[] rest;
        lock (offen) rest = offen.ToArray();
        // Nach "beenden" nur kurz auf die letzte Antwort warten.
        Task.WaitAll(rest, beendet.Task.IsCompleted ? 2000 : Timeout.Infinite);
        return 0;
    }
}

/// <summary>Was das Programm dem Dienst gibt: Shell, Autostart, Ordnerwahl, eigener Pfad, Rechte.</summary>
[SupportedOSPlatform("windows")]
public sealed class Wirt : IHost
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public void Oeffnen(string ziel) => Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true })?.Dispose();

    public void Autostart(bool an)
    {
        using var k = Registry.CurrentUser.CreateSubKey(Run);
        if (an) k.SetValue(Programm.Name, "\"" + Exe + "\"");
        else k.DeleteValue(Programm.Name, false);
    }

    public bool AutostartAn
    {
        get { using var k = Registry.CurrentUser.OpenSubKey(Run); return k?.GetValue(Programm.Name) != null; }
    }

    public string? OrdnerWaehlen(string vorschlag)
    {
        // Der Dialog braucht einen STA-Thread; die Anfragen laufen im Pool.
        string? gewaehlt = null;
        Exception? fehler = null;
        var t = new Thread(() =>
        {
            try
            {
                using var d = new FolderBrowserDialog { SelectedPath = vorschlag };
                if (d.ShowDialog() == DialogResult.OK) gewaehlt = d.SelectedPath;
            }
            catch (Exception x) { fehler = x; }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        return fehler == null ? gewaehlt : throw fehler;
    }

    public string Exe => Environment.ProcessPath ?? "";

    public bool Admin => Win.IstAdmin();
}
