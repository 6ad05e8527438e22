/*
 * Tests that the catalog turns mode, map and weapon keys into display names, falling back to the
 * raw key, or to "Unknown" for null.
 */
namespace FNReplayStats.Tests;

public class CatalogTests
{
    readonly Catalog catalog = new();

    /// <summary>
    /// Builds a fixed elimination whose naming inputs vary: the weapon id, the numeric cause code,
    /// and whether that code came from an event.
    /// </summary>
    static Elimination Kill(string cause, string? weapon = null, int? code = null, bool eventCode = false) =>
        new(2, "Rival", 1, "Owner", cause, 10, new(0, 0, 0), false, false) { WeaponId = weapon, CauseCode = code, EventWeaponCode = eventCode };

    [Fact]
    public void NamesComeFromTheLookupsByKey()
    {
        Assert.Equal("Solo", catalog.Name("mode", "FortPlaylistAthena.Playlist_DefaultSolo"));
        Assert.Equal("Island", catalog.Find("map", "++Fortnite+Release-43.10-CL-1")!.Name);
        Assert.Equal("Heavy Rounds ammunition", catalog.Name("weapon", "AthenaAmmoDataBullets_HeavyRounds"));
        Assert.Equal("Gold", catalog.Name("weapon", "Items.Athena_WadsItemData"));
        Assert.Equal("Playlist_Unknown", catalog.Name("mode", "Playlist_Unknown"));
        Assert.Equal("Unknown", catalog.Name("mode", null));
    }

    [Fact]
    public void WeaponNamesFallBackFromWeaponToCauseToCode()
    {
        // Expected fallback order: a listed weapon id, then an unlisted id shown without its
        // "Items." prefix, then the cause text. After that come an event code, then the mapped
        // "Cause N" text, and finally an unknown code reported by its number.
        Assert.Equal("Pump Shotgun", catalog.WeaponName(Kill("Cause 3", "Items.WID_Shotgun_Pump")));
        Assert.Equal("WID_Unlisted", catalog.WeaponName(Kill("Cause 3", "Items.WID_Unlisted")));
        Assert.Equal("Assault Rifle", catalog.WeaponName(Kill("WID_Rifle_Assault")));
        Assert.Equal("Sidearm Pistol", catalog.WeaponName(Kill("Pistol.Sidearm")));
        Assert.Equal("Shotgun", catalog.WeaponName(Kill("Cause 3", code: 3, eventCode: true)));
        Assert.Equal("Storm", catalog.WeaponName(Kill("Cause 0")));
        Assert.Equal("Unknown weapon (cause 77)", catalog.WeaponName(Kill("Cause 77")));
        Assert.Equal("Sniper Rifle Heavy", catalog.WeaponName(Kill("SniperRifleHeavy")));
    }
}
