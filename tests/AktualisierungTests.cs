/*
 * Drives the update requests in their order, check, fetch, start, and expects each later step to
 * fail because the earlier one produced nothing.
 */
namespace NorriRex.Kern.Tests;

/// <summary>Das Update: Versionsvergleich und die drei Anfragen ohne signierte Versionsangabe.</summary>
public sealed class AktualisierungTests
{
    [Fact]
    public void NeuerVergleichtTeilFuerTeil()
    {
        Assert.True(Aktualisierung.Neuer("0.2.10", "0.2.9"));
        Assert.False(Aktualisierung.Neuer("0.2.7", "0.2.7"));
        Assert.False(Aktualisierung.Neuer("0.2.6", "0.2.7"));
        Assert.True(Aktualisierung.Neuer("0.2.7.1", "0.2.7"));
        Assert.False(Aktualisierung.Neuer("0.2.7.0", "0.2.7"));
        // The first differing part decides, so the x in 0.3.x is never compared, while an x met at
        // the second part is not newer.
        Assert.True(Aktualisierung.Neuer("0.3.x", "0.2.9"));
        Assert.False(Aktualisierung.Neuer("0.x.9", "0.2.7"));
    }

    [Fact]
    public async Task OhneSignierteAngabeKeinUpdate()
    {
        var d = Umgebung.Neu();
        Assert.False((bool)(await d.Rufen("updatePruefen"))["d"]!["neu"]!);
        Assert.Equal("Es liegt keine signierte Versionsangabe vor. Bitte zuerst nach Updates suchen.", (string?)(await d.Rufen("updateHolen"))["fehler"]);
        Assert.Equal("Es wurde noch kein Update geladen.", (string?)(await d.Rufen("updateStarten"))["fehler"]);
    }
}
