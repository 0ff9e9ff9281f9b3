/*
 * Declares the host contract that the core uses for opening targets, autostart, folder choice,
 * executable path and admin state, plus fixed constants for the program's version, name, product
 * key and web addresses, and the release-notes text shown to the user.
 */
namespace NorriRex.Kern;

/// <summary>
/// Only the contract is shown here; a folder choice may come back null, so callers have to handle a
/// result of no folder.
/// </summary>
public interface IHost
{
    void Oeffnen(string ziel);
    void Autostart(bool an);
    bool AutostartAn { get; }
    string? OrdnerWaehlen(string vorschlag);
    string Exe { get; }
    bool Admin { get; }
}

public static class Programm
{
    /// <summary>
    /// The same version number also appears inside Texte.WasIstNeu as literal text, so changing it
    /// here does not update the release notes.
    /// </summary>
    public const string Version = "0.2.7";
    public const string Name = "LANVEDOR System Cleaner";
    public const string Produkt = "lanvedor-system-cleaner";
    public const string Shop = "https://shop.example/product/lanvedor-system-cleaner/";
    public const string Feedback = "https://shop.example/lanvedor-system-cleaner-feedback/";
    public const string Ordner = "https://shop.example/wp-content/uploads/lanvedor-ftp/Programme/Windows-Anwendungen/LANVEDOR-System-Cleaner/";
}

public static class Texte
{
    public const string WasIstNeu =
        "Version: 0.2.7\n\nNEU IN 0.2.7\n" +
        "- LANVEDOR System Cleaner erscheint beim Öffnen in einem Zug, komplett aufgebaut. Vorher kam erst ein graues Fenster, dann Rahmen und Menüs Stück für Stück.\n" +
        "- Solange er lädt, zeigt ein kleiner Startbildschirm im eingestellten Design Logo, Namen und den echten Ladefortschritt.";
}
