/*
 * Finds top-level folders under the program, program-data and application-data roots that match no
 * software listed in the registry as installed, and reports each one with its size. Suchen first
 * gathers display names, publishers and path traces from the three Uninstall keys through
 * Installiert and Pfad. It also gathers executable paths of running processes, services and
 * autostart entries through InBenutzung. A candidate folder is skipped when its name is known or
 * matches a program name, when a trace or used executable lies inside it, or when any file in it
 * changed within 30 days. The remaining folders are measured by Groesse, checked by HatProgramm,
 * and returned sorted by size with a byte total.
 */
namespace NorriRex.Kern;

using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// Ordner, die zu keinem installierten Programm gehören. Wer ein Programm
/// deinstalliert, lässt oft einen großen Ordner mit Modellen, Caches und
/// Kurzwahlen liegen. Hier wird gefragt, welche Programme Windows kennt, und
/// alles weggelassen, was sich nicht zuordnen lässt.
///
/// Das ist der riskanteste Teil des Werkzeugs, darum gelten hier die
/// schärfsten Sicherungen: keine laufenden Programme, keine Dienste, nichts
/// im Autostart, nichts, was in den letzten 30 Tagen geändert wurde.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Programmreste
{
    // Ein Ordner, dessen Name nach einem dieser Wörter klingt, gehört
    // vermutlich zu einem Programm, auch wenn der Uninstall-Eintrag ihn nicht
    // kennt. Lieber nichts als etwas Falsches melden.
    private static readonly HashSet<string> Bekannt = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Windows", "Common Files", "Package Cache", "Packages",
        "Temp", "Microsoft.NET", "dotnet", "Internet Explorer", "WindowsApps",
        "ModifiableWindowsApps", "Reference Assemblies", "MSBuild",
        "Uninstall Information", "PackageManagement", "WindowsPowerShell",
        "Windows Defender", "Windows Defender Advanced Threat Protection",
        "Windows Mail", "Windows Media Player", "Windows NT", "Windows Photo Viewer",
        "Windows Portable Devices", "Windows Security", "Windows Sidebar",
        "Windows Kits", "Microsoft Office", "Microsoft Update Health Tools",
        "Microsoft Visual Studio", "Microsoft SDKs", "Microsoft Analysis Services",
        "Microsoft SQL Server", "Microsoft OneDrive", "OneDrive",
        "Application Data", "Desktop", "Documents", "Start Menu", "Templates",
        "regid.1991-06.com.microsoft", "ssh", "USOPrivate", "USOShared",
        "VsTelemetry", "Comms", "ConnectedDevicesPlatform", "D3DSCache", "CrashDumps",
        "PeerDistRepub", "Programs", "SoftwareDistribution",
        "Adobe", "Intel", "NVIDIA", "NVIDIA Corporation", "AMD", "ATI", "Realtek",
        "Google", "Mozilla", "Package Cache", "Downloaded Installations",
        "Installer", "IsolatedStorage", "History", "Publishers", "Sun",
        "Oracle", "Java", "npm", "npm-cache", "pip", "Python", "Programs",
        "Squirrel", "Squirrel Temp", "SquirrelTemp", "Diagnostics", "Apps",
        "assembly", "deploy", "fontconfig", "LANVEDOR Tools", "Claude", "AnthropicClaude",
        "Steam", "Origin", "Epic", "EpicGamesLauncher", "UnrealEngine", "Battle.net",
        "Blizzard Entertainment", "WinGet", "Docker", "DockerDesktop", "VirtualBox",
        "Hyper-V", "Spotify", "Discord", "Zoom", "Teams", "Package Store",
        "PlaceholderTileLogoFolder", "Ssh", "WindowsHolographicDevices",
        "MicrosoftEdge", "Edge", "EdgeUpdate", "EdgeCore", "EdgeWebView",
        "chocolatey", "scoop", "NuGet", ".NET", "Git"
    };

    /// <summary>
    /// Lowercases the string and drops every character outside a-z and 0-9, so "Foo Bar-Tools" and
    /// "foobartools" compare equal; umlauts and other non-ASCII letters are dropped as well.
    /// </summary>
    private static string Norm(string s) =>
        System.Text.RegularExpressions.Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]", "");

    // --- was Windows kennt -------------------------------------------------

    private static (List<string> namen, List<string> spuren) Installiert()
    {
        // namen collects DisplayName and Publisher strings for name matching, while spuren
        // collects file system paths taken from the install, icon, uninstall and source values.
        var namen = new List<string>();
        var spuren = new List<string>();

        // The native and the WOW6432Node machine views are both read, plus the current user's key;
        // a missing key is skipped by the null check.
        foreach (var (basis, pfad) in new[]
        {
            (Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall")
        })
        {
            try
            {
                using var familie = basis.OpenSubKey(pfad);
                if (familie is null) continue;
                foreach (var einer in familie.GetSubKeyNames())
                {
                    // Each subkey has its own catch, so one unreadable entry drops only that entry
                    // and not the rest of its key.
                    try
                    {
                        using var k = familie.OpenSubKey(einer);
                        if (k is null) continue;
                        // Blank strings and values that are not strings are ignored.
                        foreach (var n in new[] { "DisplayName", "Publisher" })
                            if (k.GetValue(n) is string s && s.Trim() != "") namen.Add(s);
                        // A value is kept only if Pfad can reduce it to a fully qualified path.
                        foreach (var sp in new[] { "InstallLocation", "DisplayIcon", "UninstallString", "InstallSource" })
                            if (k.GetValue(sp) is string s && Pfad(s) is { } p) spuren.Add(p);
                    }
                    catch { }
                }
            }
            catch { }
        }
        return (namen, spuren);
    }

    // Pfade stehen in Registrierungswerten mal in Anführungszeichen, mal mit
    // Argumenten. Den ersten brauchbaren herauslösen.
    private static string? Pfad(string v)
    {
        // Variables such as %ProgramFiles% are expanded before the path is parsed.
        v = Environment.ExpandEnvironmentVariables(v.Trim());
        // Erst die Anführungszeichen entfernen.
        if (v.StartsWith('"'))
        {
            // For "C:\App\run.exe" /x, written with the quotes, the closing quote sits at index
            // 15, which yields C:\App\run.exe; with no closing quote, only the quote characters
            // are stripped.
            int ende = v.IndexOf('"', 1);
            v = ende > 1 ? v.Substring(1, ende - 1) : v.Trim('"');
        }
        // A comma after index 2 cuts off an icon index, so C:\App\app.exe,0 becomes
        // C:\App\app.exe.
        int ko = v.IndexOf(',');
        if (ko > 2) v = v.Substring(0, ko);
        // Hinter einem Programm kommen meist Argumente.
        int exe = v.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Everything after the first ".exe" counts as arguments, so C:\Program Files\App\setup.exe
        // /uninstall becomes C:\Program Files\App\setup.exe.
        if (exe > 0) v = v.Substring(0, exe + 4);
        // Results of three characters or fewer, such as C:\, and paths that are not fully
        // qualified return null. The trailing backslash is trimmed so the equality and prefix
        // tests in Suchen compare bare folder paths.
        return v.Length <= 3 || !Path.IsPathFullyQualified(v) ? null : v.TrimEnd('\\');
    }

    // --- was gerade läuft oder installiert wird ----------------------------

    private static List<string> InBenutzung()
    {
        // Holds full executable paths; Suchen uses them only to test whether one lies beneath a
        // candidate folder.
        var pfade = new List<string>();
        // Reading MainModule throws for processes this account cannot open, so those are skipped,
        // and each Process is disposed either way.
        foreach (var p in Process.GetProcesses())
            try { if (p.MainModule?.FileName is { } f) pfade.Add(f); }
            catch { }
            finally { p.Dispose(); }

        // Dienste.
        try
        {
            // Service ImagePath values go through Pfad, which expands variables and strips quotes
            // and arguments.
            using var dienste = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            if (dienste is not null)
                foreach (var einer in dienste.GetSubKeyNames())
                    try
                    {
                        using var k = dienste.OpenSubKey(einer);
                        if (k?.GetValue("ImagePath") is string s && Pfad(s) is { } p) pfade.Add(p);
                    }
                    catch { }
        }
        catch { }

        // Und der Autostart: der liegt oft nicht im Programmordner.
        try
        {
            foreach (var e in Autostart.Liste())
            {
                // Only the "exe" value of each autostart entry is used, and values of three
                // characters or fewer are ignored.
                string? exe = (string?)e?["exe"];
                if (exe is { Length: > 3 }) pfade.Add(exe);
            }
        }
        catch { }

        return pfade;
    }

    /// <summary>
    /// Sums file sizes recursively and reports the newest last-write time and the file count;
    /// juengste stays DateTime.MinValue when no file could be read.
    /// </summary>
    private static long Groesse(string ordner, out DateTime juengste, out int dateien)
    {
        long summe = 0; juengste = DateTime.MinValue; dateien = 0;
        try
        {
            // Reparse points are skipped, so junctions and symbolic links are not followed out of
            // the folder, and inaccessible entries are passed over instead of throwing.
            foreach (var datei in new DirectoryInfo(ordner).EnumerateFiles("*",
                new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                try
                {
                    summe += datei.Length; dateien++;
                    if (datei.LastWriteTime > juengste) juengste = datei.LastWriteTime;
                }
                catch { }
                // The walk stops once the count passes 200,000, so size and newest date then cover
                // only the files seen so far.
                if (dateien > 200_000) break;
            }
        }
        catch { }
        return summe;
    }

    /// <param name="melden">Welcher Ordner gerade geprüft wird.</param>
    public static JsonObject Suchen(Action<string>? melden, CancellationToken abbruch)
    {
        var (namen, spuren) = Installiert();
        // Names shorter than three normalized characters are dropped, and duplicates are removed
        // before matching.
        var normierteNamen = namen.Select(Norm).Where(n => n.Length >= 3).Distinct().ToList();
        var inBenutzung = InBenutzung();
        // Cutoff for the 30-day rule, in local time like the LastWriteTime values it is compared
        // with.
        var vor = DateTime.Now.AddDays(-30);

        var ergebnis = new JsonArray();
        // Eine Wurzel kann mehrfach auftauchen, etwa wenn zwei Systemordner
        // auf denselben Pfad zeigen.
        var wurzeln = new[] { (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "programme"),
                              (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "programme"),
                              (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "programdata"),
                              (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "appdata"),
                              (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "appdata") }
            .DistinctBy(w => w.Item1.ToLowerInvariant());
        // art labels each result with the kind of root it came from; "appdata" also switches on
        // the empty-folder rule below.
        foreach (var (grund, art) in wurzeln)
        {
            // GetFolderPath returns an empty string for a special folder that does not exist on
            // this system, so such a root is skipped.
            if (grund == "" || !Directory.Exists(grund)) continue;
            IEnumerable<DirectoryInfo> unter;
            try
            {
                // Only direct subfolders are candidates. ToList runs the enumeration inside the
                // try, so an error while listing skips the whole root.
                unter = new DirectoryInfo(grund).EnumerateDirectories("*",
                    new EnumerationOptions { IgnoreInaccessible = true }).ToList();
            }
            catch { continue; }

            foreach (var o in unter)
            {
                // Cancellation is checked once per folder and ends the search, while any other
                // error only skips that folder.
                abbruch.ThrowIfCancellationRequested();
                melden?.Invoke(o.FullName);
                try
                {
                    // Links and folders with the System attribute are never reported.
                    if (o.Attributes.HasFlag(FileAttributes.ReparsePoint)
                        || o.Attributes.HasFlag(FileAttributes.System)) continue;
                    string name = o.Name;
                    // Known names are skipped, along with names starting with a dot, "Microsoft",
                    // "Windows" or a brace.
                    if (Bekannt.Contains(name) || name.StartsWith('.')
                        || name.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Windows", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("{")) continue;
                    string n = Norm(name);
                    if (n.Length < 3) continue;
                    // A folder belongs to a program when its normalized name occurs in any program
                    // name, or when both names have at least five characters and the program name
                    // occurs in the folder name. For example, folder "Foo" matches "Foo Player",
                    // and "fooplayer-data" matches "FooPlayer".
                    if (normierteNamen.Any(x => x.Contains(n)
                        || (n.Length >= 5 && n.Contains(x) && x.Length >= 5))) continue; // zu einem Programm gehörig

                    string voll = o.FullName;
                    // Appending a backslash keeps C:\App from matching a trace under C:\AppTwo,
                    // while the equality test covers a trace that is the folder itself.
                    if (spuren.Any(s => s.StartsWith(voll + "\\", StringComparison.OrdinalIgnoreCase)
                        || s.Equals(voll, StringComparison.OrdinalIgnoreCase))) continue;
                    if (inBenutzung.Any(b => b.StartsWith(voll + "\\", StringComparison.OrdinalIgnoreCase))) continue;

                    // The full tree walk runs only for folders that passed every name and path
                    // test.
                    long bytes = Groesse(voll, out var juengste, out var dateien);
                    // Etwas, das in den letzten 30 Tagen geändert wurde, ist
                    // kein Rest.
                    if (juengste > vor) continue;
                    // Leere Ordner in AppData nicht melden.
                    if (bytes == 0 && dateien == 0 && art == "appdata") continue;

                    // d is the newest file time, or the folder's own write time when no file was
                    // read; exe shows whether HatProgramm found an executable.
                    ergebnis.Add(new JsonObject
                    {
                        ["p"] = voll,
                        ["name"] = name,
                        ["art"] = art,
                        ["b"] = bytes,
                        ["dateien"] = dateien,
                        ["d"] = (juengste == DateTime.MinValue ? o.LastWriteTime : juengste).ToString("yyyy-MM-ddTHH:mm:ss"),
                        ["exe"] = HatProgramm(voll)
                    });
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }
        }

        // Each node is deep-cloned because it already belongs to ergebnis, and System.Text.Json
        // does not allow a node with a parent to be added to a second array.
        var absteigend = new JsonArray(ergebnis.OrderByDescending(x => (long)x!["b"]!).Select(x => x!.DeepClone()).ToArray());
        return new JsonObject
        {
            ["reste"] = absteigend,
            ["summe"] = absteigend.Sum(x => (long)x!["b"]!)
        };
    }

    // Hat der Ordner selbst noch etwas Ausführbares?
    private static bool HatProgramm(string ordner)
    {
        // Looks for any .exe in the folder and its subfolders up to MaxRecursionDepth 2; any error
        // counts as no executable.
        try { return Directory.EnumerateFiles(ordner, "*.exe", new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, MaxRecursionDepth = 2 }).Any(); }
        catch { return false; }
    }
}
