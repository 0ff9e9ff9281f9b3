/*
 * Wraps Windows calls behind static methods: recycle-bin size, emptying and moving items via
 * shell32, delete-on-reboot via kernel32 MoveFileEx, reading and pruning the
 * PendingFileRenameOperations registry value, running console programs with captured output,
 * PowerShell scripts, an admin check and a drive list. Ps is built on Ausfuehren.
 * NeustartVormerkungen and VormerkungenEntfernen both strip the NT prefix through OhnePraefix, so
 * paths read by one match paths passed to the other. Most methods turn failures into return values
 * (false, an empty list, or code -1 or -2). VormerkungenEntfernen has no catch, so registry errors
 * reach its caller.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;

namespace NorriRex.Kern;

/// <summary>
/// Windows-Helfer: Papierkorb, Neustart-Vormerkungen, Programme starten,
/// Administratorrechte prüfen.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Win
{
    // MoveFileEx: die Datei erst beim nächsten Neustart löschen.
    private const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;

    /// <summary>
    /// These three flags are combined in PapierkorbLeeren so that emptying shows no confirmation,
    /// no progress window and plays no sound.
    /// </summary>
    private const uint SHERB_NOCONFIRMATION = 0x1, SHERB_NOPROGRESSUI = 0x2, SHERB_NOSOUND = 0x4;

    private const string SitzungsSchluessel =
        @"SYSTEM\CurrentControlSet\Control\Session Manager";

    private struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? root, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? root, uint flags);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd; public uint wFunc; public string? pFrom; public string? pTo;
        public ushort fFlags; public bool fAnyOperationsAborted;
        public nint hNameMappings; public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string von, string? nach, int flags);

    public static (long groesse, long anzahl) PapierkorbStand()
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        // Return code 0 means success; a successful result with size and count both zero is not
        // trusted either, so an empty bin also runs the per-drive loop and ends as (0, 0).
        if (SHQueryRecycleBin(null, ref info) == 0
            && (info.i64Size > 0 || info.i64NumItems > 0))
            return (info.i64Size, info.i64NumItems);

        // Meldet die Gesamtabfrage nichts, je Laufwerk einzeln nachzählen.
        long groesse = 0, anzahl = 0;
        foreach (var lw in DriveInfo.GetDrives())
        {
            try
            {
                // Only drives that are ready and fixed or removable are counted; an exception on
                // one drive is swallowed, so the loop goes on with the next.
                if (!lw.IsReady || !(lw.DriveType == DriveType.Fixed || lw.DriveType == DriveType.Removable))
                    continue;
                var info2 = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
                if (SHQueryRecycleBin(lw.RootDirectory.FullName, ref info2) == 0)
                {
                    groesse += info2.i64Size;
                    anzahl += info2.i64NumItems;
                }
            }
            catch { }
        }
        return (groesse, anzahl);
    }

    public static bool PapierkorbLeeren()
    {
        int rc = SHEmptyRecycleBin(nint.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
        // Any other HRESULT makes the method report failure.
        return rc == 0 || rc == unchecked((int)0x8000FFFF); // 0x8000FFFF: Papierkorb war schon leer
    }

    /// <summary>Legt eine Datei oder einen Ordner in den Papierkorb.</summary>
    public static bool InPapierkorb(string pfad)
    {
        // A path that does not exist returns false before the shell is called.
        if (!File.Exists(pfad) && !Directory.Exists(pfad)) return false;

        // pFrom is a list of null-separated paths that ends with an empty entry, so the single
        // full path gets two terminating nulls.
        var fo = new SHFILEOPSTRUCT {
            wFunc = 0x3 /* FO_DELETE */, pFrom = Path.GetFullPath(pfad) + "\0\0",
            fFlags = 0x4454, // FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI | FOF_WANTNUKEWARNING
        };
        // Success needs three things: return code 0, no aborted operation, and the path gone
        // afterwards. A cancelled or partial delete therefore counts as false.
        return SHFileOperation(ref fo) == 0 && !fo.fAnyOperationsAborted
            && !File.Exists(pfad) && !Directory.Exists(pfad);
    }

    /// <summary>Merkt eine Datei zum Löschen beim nächsten Neustart vor.</summary>
    public static bool BeimNeustartLoeschen(string pfad) => MoveFileEx(pfad, null, MOVEFILE_DELAY_UNTIL_REBOOT);

    /// <summary>
    /// Welche Dateien in PendingFileRenameOperations zum Löschen beim
    /// Neustart vorgemerkt sind.
    /// </summary>
    public static List<string> NeustartVormerkungen()
    {
        var liste = new List<string>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(SitzungsSchluessel);
            // A missing key, a missing value or a value that is not a multi-string gives an empty
            // list; the i + 1 < Length bound skips a trailing unpaired entry.
            if (key?.GetValue("PendingFileRenameOperations") is not string[] eintraege) return liste;
            // Format: Abfolge von (Quelle, Ziel), Ziel darf leer sein = Löschen
            for (int i = 0; i + 1 < eintraege.Length; i += 2)
                if (eintraege[i + 1] == "") liste.Add(OhnePraefix(eintraege[i]));
        }
        catch { }
        return liste;
    }

    /// <summary>Nimmt die Lösch-Vormerkungen der angegebenen Pfade heraus und gibt ihre Anzahl zurück.</summary>
    public static int VormerkungenEntfernen(ICollection<string> pfade)
    {
        // Matching ignores case, so C:\Temp\a.tmp passed in matches a stored \??\c:\temp\A.TMP
        // after the prefix is stripped.
        var zieldaten = new HashSet<string>(pfade, StringComparer.OrdinalIgnoreCase);
        // Opening for writing under LocalMachine can throw without sufficient rights; nothing here
        // catches it.
        using var key = Registry.LocalMachine.OpenSubKey(SitzungsSchluessel, writable: true);
        if (key?.GetValue("PendingFileRenameOperations") is not string[] alt) return 0;
        var neu = new List<string>();
        int geloescht = 0;
        for (int i = 0; i + 1 < alt.Length; i += 2)
        {
            // Only delete pairs (empty target) whose source is in the set are dropped; rename
            // pairs are kept even when their source matches.
            bool loeschen = alt[i + 1] == "" && zieldaten.Contains(OhnePraefix(alt[i]));
            if (loeschen) { geloescht++; continue; } // genau diesen Eintrag weglassen
            neu.Add(alt[i]); neu.Add(alt[i + 1]);
        }
        // If nothing matched, the registry value is left untouched.
        if (geloescht == 0) return 0;
        // When every pair was removed, the value is deleted instead of being written back as an
        // empty multi-string.
        if (neu.Count == 0) key.DeleteValue("PendingFileRenameOperations", throwOnMissingValue: false);
        else key.SetValue("PendingFileRenameOperations", neu.ToArray(), RegistryValueKind.MultiString);
        return geloescht;
    }

    /// <summary>
    /// Stored entries carry a \??\ prefix; removing it lets them compare with plain paths, e.g.
    /// \??\C:\x.tmp becomes C:\x.tmp.
    /// </summary>
    private static string OhnePraefix(string s) =>
        s.StartsWith(@"\??\", StringComparison.Ordinal) ? s[4..] : s;

    /// <summary>Startet ein Programm lautlos und wartet auf sein Ende.</summary>
    public static (int code, string ausgabe) Ausfuehren(string exe, string argumente, int sekunden = 120)
    {
        try
        {
            // Standard output and standard error are both redirected and collected in one buffer,
            // so the returned text mixes the two streams.
            using var p = Process.Start(new ProcessStartInfo(exe, argumente)
            {
                CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
            })!;
            var aus = new System.Text.StringBuilder();
            // The two handlers can run at the same time on different threads, so every append and
            // the final read lock the shared builder; lines from the two streams may interleave.
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (aus) aus.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (aus) aus.AppendLine(e.Data); };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            // The limit is given in seconds, so the default of 120 waits 120000 ms. On timeout,
            // the whole process tree is killed and -2 is returned; a failed start lands in the
            // catch as -1.
            if (!p.WaitForExit(sekunden * 1000)) { try { p.Kill(true); } catch { } return (-2, "Zeitüberschreitung"); }
            p.WaitForExit(); // OutputDataReceived kann dem ExitCode nachlaufen
            lock (aus) return (p.ExitCode, aus.ToString());
        }
        catch (Exception e) { return (-1, e.Message); }
    }

    /// <summary>PowerShell-Skript lautlos ausführen (nicht interaktiv).</summary>
    public static (int code, string ausgabe) Ps(string befehl, int sekunden = 120)
    {
        // In Base64: kein Zitieren, kein Escapen, und Umlaute kommen
        // unversehrt an. Die Ausgabe kommt als UTF-8 zurück.
        var kode = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(
            "[Console]::OutputEncoding=[Text.Encoding]::UTF8; " + befehl));
        // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is used
        // above; the timeout is passed on to Ausfuehren unchanged.
        return Ausfuehren("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + kode, sekunden);
    }

    /// <summary>
    /// Checks the token of the current process for membership in the built-in Administrators role.
    /// </summary>
    public static bool IstAdmin()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Bereite feste und Wechsel-Laufwerke mit freiem und gesamtem Platz.</summary>
    public static List<object> Laufwerke()
    {
        // Entries are anonymous objects with lower-case fields. For a drive named C:\ on the
        // Windows system drive, buchstabe is C and system is true, because its root equals the
        // root of the system directory.
        var liste = new List<object>();
        foreach (var lw in DriveInfo.GetDrives())
        {
            try
            {
                if (!lw.IsReady || !(lw.DriveType == DriveType.Fixed || lw.DriveType == DriveType.Removable))
                    continue;
                liste.Add(new
                {
                    buchstabe = lw.Name[..1], name = lw.VolumeLabel, frei = lw.AvailableFreeSpace, gesamt = lw.TotalSize,
                    system = string.Equals(lw.Name, Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase),
                    art = lw.DriveType == DriveType.Removable ? "wechsel" : "fest"
                });
            }
            catch { }
        }
        return liste;
    }
}
