/*
 * Tests that inventory slots are rebuilt for one player at a given time, from snapshots, pickups,
 * drops and explicit removals. Also tested: stacks are added only when counts are known, and
 * sprite deposits are credited only to a pawn cued just before them.
 */
namespace FNReplayStats.Tests;

public class InventoryTests
{
    [Fact]
    public void SlotsAreReplayedUpToTheRequestedTime()
    {
        var match = TestData.Match("a", DateTime.UtcNow, TestData.Player(1, TestData.Owner, "Owner", owner: true));
        // Expected trace: at 1.5 the rifle and pump fill the first two of six slots, and the ammo
        // takes no slot. By 3.5 the pistol picked up at 2 takes slot 3, and the equipped-only
        // frame at 3 marks the pump active with 5 ammo while the other slots stay. At 4.5 the
        // rifle dropped at 4 leaves slot 1 empty. At 6, removing instance 31 clears the pump.
        match.Inventory =
        [
            new(1, 1, [new("WID_Rifle_Assault", 1), new("WID_Shotgun_Pump", 1), new("AthenaAmmoDataBullets_Light", 90)]),
            new(3, 1, [new("WID_Shotgun_Pump", null, 5) { InstanceId = "31" }]) { Evidence = "Equipped item only" },
            new(5, 2, [new("WID_Pistol_Sidearm", 1)]),
        ];
        match.ItemTransfers = [new(2, 1, "WID_Pistol_Sidearm", "Picked up", 1), new(4, 1, "WID_Rifle_Assault", "Dropped", 1)];
        match.ItemRemovals = [new(6, 1, "WID_Shotgun_Pump", "31", "Item actor explicitly destroyed")];

        string Slots(double time) => string.Join(",", InventoryProjection.At(match, 1, time)
            .Select(s => s.Item is null ? "-" : s.Item.ItemId[4..] + (s.Active ? "*" : "")));

        Assert.Equal("Rifle_Assault,Shotgun_Pump,-,-,-,-", Slots(1.5));
        Assert.Equal("Rifle_Assault,Shotgun_Pump*,Pistol_Sidearm,-,-,-", Slots(3.5));
        Assert.Equal("-,Shotgun_Pump*,Pistol_Sidearm,-,-,-", Slots(4.5));
        Assert.Equal("-,-,Pistol_Sidearm,-,-,-", Slots(6));
        Assert.Equal(5, InventoryProjection.At(match, 1, 3.5)[1].Item.Ammo);
        // The frame at 5 belongs to player 2, and a null player yields six empty slots.
        Assert.All(InventoryProjection.At(match, null, 6), s => Assert.Null(s.Item));
    }

    [Fact]
    public void PickedUpStacksAddOnlyWhenBothCountsAreKnown()
    {
        var match = TestData.Match("a", DateTime.UtcNow);
        match.ItemTransfers = [new(1, 1, "Athena_Bandage", "Picked up", 3), new(2, 1, "Athena_Bandage", "Picked up", 2),
            new(3, 1, "Athena_Bandage", "Picked up", null), new(4, 1, "Athena_Bandage", "Dropped", 4)];
        // Pickups of 3 and 2 make 5; the pickup with an unknown count at 3 leaves 5; dropping 4 at
        // 4 leaves 1.
        Assert.Equal(5, InventoryProjection.At(match, 1, 3)[0].Item.Count);
        Assert.Equal(1, InventoryProjection.At(match, 1, 4)[0].Item.Count);
    }

    [Fact]
    public void ADepositIsAttributedOnlyToTheOnePawnCuedBeforeIt()
    {
        var ledger = new SpriteExtractionLedger();
        // Pawn 5 is the only one cued before the deposit, so only player 1 is credited.
        ledger.ObserveCue(9.7, 5);
        ledger.ObserveDeposit(100, 10, 200, "ESD_ParrotSprite");
        List<ExtractedSprite> For(int player) => ledger.ForPlayer(player, pawn => pawn == 5 ? 1 : pawn == 6 ? 2 : null,
            (_, _, _) => 0, (pawn, _) => pawn == 5 ? "ESD_ParrotSprite" : null, (_, _) => false, (_, _) => false, null);

        Assert.Equal([new ExtractedSprite("ESD_ParrotSprite", false)], For(1));
        Assert.Empty(For(2));
        // A second cue, by pawn 6, makes the deposit ambiguous and nobody is credited.
        ledger.ObserveCue(9.75, 6);
        Assert.Empty(For(1));
        // An earlier held start by pawn 5 is expected to restore the credit to player 1.
        ledger.ObserveHeldStart(9.2, 5);
        Assert.Equal([new ExtractedSprite("ESD_ParrotSprite", false)], For(1));
    }
}
