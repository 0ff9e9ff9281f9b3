namespace NorriRex.Kern;

/// <summary>Ein einzelner Mailordner eines Kontos mit den UIDs seiner Nachrichten.</summary>
public sealed class MailOrdner
{
    /// <summary>
    /// All strings start empty rather than null.
    /// </summary>
    public string Konto = "", Adresse = "", Ordner = "", Rolle = "";
    public List<uint> Uids = new();
    public long Bytes;
}
