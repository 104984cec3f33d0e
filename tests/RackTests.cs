/*
 * xUnit tests that drive the storage-rack mod through a simulated game host, each wrapped in
 * Isolated.Run. Every test arranges blueprints, built pieces or chests. It then steps frames,
 * presses keys, clicks window buttons and middle-clicks through Host, and checks the shown
 * message, the screen text and the Blueprints registry. Some tests set Plugin config values first,
 * so the outcome depends on those settings as well as on the calls.
 */
using System.Linq;
using CustomStorage;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Removing, upgrading and moving racks (jobs 9, 10, 11) and the rules they rest on.</summary>
public class RackTests
{
    /// <summary>
    /// Three removal paths are checked in turn: the Delete key while aiming at the blueprint,
    /// repeated Remove presses with the pole selected, and the design window's button.
    /// </summary>
    [Fact]
    public void ABlueprintGoesByKeyByTwoMiddleClicksOrFromTheWindowAndBuiltPiecesStay() => Isolated.Run(() =>
    {
        Blueprint bp = BuilderTests.OneChest(wide: 2);
        Piece built = Host.Build("chest_reinforced", bp.WorldPos(0));
        Host.Look(bp.WorldPos(1).x, 0.4f, 4f);
        Host.Key(KeyCode.Delete);
        Assert.Equal("Blueprint removed", Host.Message);
        Assert.Empty(Blueprints.All);
        Host.Frames(2);
        // Unity's overloaded != null is false for a destroyed object, so two frames after the
        // removal the built chest must still exist.
        Assert.True(built != null);

        bp = Host.Lay(0f, 4f);
        Host.Select("wood_pole");
        Host.Look(0.6f, 0.4f, 4f);
        Host.Button("Remove");
        Assert.Equal("Middle-click again to remove this blueprint (built pieces stay)", Host.Message);
        // After 160 frames a Remove press does not remove anything (the blueprint is still
        // registered), so a third press is needed.
        Host.Frames(160);
        Host.Button("Remove");
        Assert.Single(Blueprints.All);
        Host.Button("Remove");
        Assert.Equal("Blueprint removed", Host.Message);
        Assert.Empty(Blueprints.All);

        Host.Lay(0f, 4f);
        Host.Select("wood_pole");
        Host.Look(0.6f, 0.4f, 4f);
        Host.Frames(15);
        Host.Key(KeyCode.U);
        Host.Click("Remove blueprint");
        Assert.Equal("Blueprint removed (built pieces stay)", Host.Message);
        Assert.Empty(Blueprints.All);
        Assert.False(DesignWindow.IsOpen);
    });

    /// <summary>
    /// Builds a two-wide rack, puts 7 Wood in its left chest, then upgrades it to three columns
    /// with the Center anchor and builds the first new piece.
    /// </summary>
    [Fact]
    public void UpgradingABuiltRackLaysTheNewDesignKeepingItsSideAndMovesTheItems() => Isolated.Run(() =>
    {
        Blueprint bp = BuilderTests.OneChest(wide: 2);
        Host.Key(KeyCode.U);
        Assert.Equal("Look at a storage rack built with this mod to upgrade it", Host.Message);
        Host.Build("workbench", new Vector3(3f, 0f, 1f));
        Host.Give("FineWood", 40);
        Host.Give("Iron", 8);
        BuilderTests.Hit(bp.WorldPos(0), all: true);
        Host.Frames(30);
        Assert.Equal("Storage rack complete!", Host.Message);
        Container left = bp.PartPiece[0].GetComponent<Container>();
        left.GetInventory().AddItem(Host.Item("Wood", 7));

        // Columns is set to 5 before the window opens, and the next asserts show the window
        // replaces it with the rack's own 2.
        Plugin.Columns.Value = 5;
        Plugin.Anchor.Value = UpgradeAnchor.Center;
        Host.Look(-0.6f, 0.4f, 4f);
        Host.Frames(15);
        Host.Key(KeyCode.U);
        Assert.StartsWith("Upgrade Storage Rack", Host.Screen);
        Assert.Equal(2, Plugin.Columns.Value);
        Host.Click("+");
        Host.Frames(10);
        Host.Click("Upgrade rack");
        Assert.Equal("Rack upgrade laid out - hit the new pieces to build them", Host.Message);
        Blueprint up = Blueprints.All.Values.Single();
        // The upgrade blueprint carries the old rack's id, which is how it is tied to the rack
        // being replaced.
        Assert.Equal((bp.RackId, 3), (up.RackId, up.Parts.Count));
        Host.Near(new Vector3(0f, 0f, 4f), up.Pos);

        BuilderTests.Hit(up.WorldPos(0));
        // Hitting the first new piece destroys the old left chest, and its 7 Wood arrive in the
        // new chest.
        Assert.True(left == null);
        Assert.Equal(7, up.PartPiece[0].GetComponent<Container>().GetInventory().CountItems("$item_wood"));
    });

    /// <summary>
    /// For a 2.5-wide rack turned 90° at (10, 0, 10), Left expects the new pos 0.65 along the
    /// rack's own x axis. Rotating (0.65, 0, 0) by 90° about y gives (0, 0, -0.65), so the expected
    /// pos is (10, 0, 9.35). Right expects the mirror, (10, 0, 10.65), and Center expects the
    /// origin.
    /// </summary>
    [Fact]
    public void EachAnchorKeepsItsSideOfTheRack() => Isolated.Run(() =>
    {
        Host.Start();
        Plugin.Frame.Value = FrameStyle.None;
        Plugin.Rows.Value = 1;
        Plugin.Columns.Value = 3;
        Layout.Result wider = Layout.Generate(Design.FromConfig());
        Quaternion turned = Quaternion.Euler(0f, 90f, 0f);
        foreach (var (anchor, along) in new[] { (UpgradeAnchor.Left, 0.65f), (UpgradeAnchor.Center, 0f), (UpgradeAnchor.Right, -0.65f) })
        {
            Plugin.Anchor.Value = anchor;
            var info = new RackInfo { Id = "rack" + anchor, Origin = new Vector3(10f, 0f, 10f), Rot = turned, Width = 2.5f };
            Racks.Upgrade(info, wider, Host.Me);
            Host.Near(info.Origin + turned * new Vector3(along, 0f, 0f), Blueprints.All.Values.Single(b => b.RackId == info.Id).Pos);
        }
        // This runs with the Right anchor left over from the loop, yet a rack of width 0 still
        // puts the blueprint on its origin.
        var same = new RackInfo { Id = "same", Origin = Vector3.zero, Rot = Quaternion.identity, Width = 0f };
        Racks.Upgrade(same, wider, Host.Me);
        Host.Near(Vector3.zero, Blueprints.All.Values.Single(b => b.RackId == "same").Pos);
    });

    /// <summary>
    /// The source chest holds 30 Wood and 4 Iron, and the target already holds 290 Wood.
    /// </summary>
    [Fact]
    public void ItemsThatFitNowhereAreDroppedAboveTheOldChest() => Isolated.Run(() =>
    {
        Host.Start();
        Container from = BuilderTests.Chest("chest_wood", new Vector3(2f, 0f, 2f), "Wood", 30);
        from.GetInventory().AddItem(Host.Item("Iron", 4));
        Container to = BuilderTests.Chest("chest_personal", new Vector3(4f, 0f, 2f), "Wood", 290);
        // The player is loaded with 960 Iron first. The asserts then show none of the source's
        // items reach the target; all 34 come out as two drops near (2, 1, 2), one unit above the
        // old chest.
        Host.Give("Iron", 30 * 32);
        Racks.MoveItems(from, new[] { to }, Host.Me);
        Assert.Equal(0, from.GetInventory().NrOfItems());
        Assert.Equal(290, to.GetInventory().CountItems("$item_wood"));
        ItemDrop[] drops = Object.FindObjectsOfType<ItemDrop>();
        Assert.Equal((2, 30, 4), (drops.Length, drops.Where(d => d.m_itemData.m_shared.m_name == "$item_wood").Sum(d => d.m_itemData.m_stack), drops.Where(d => d.m_itemData.m_shared.m_name == "$item_iron").Sum(d => d.m_itemData.m_stack)));
        Assert.All(drops, d => Host.Near(new Vector3(2f, 1f, 2f), d.transform.position));
    });

    [Fact]
    public void MoveRotatePutsAnUnbuiltBlueprintBackOnTheHammerAsItLay() => Isolated.Run(() =>
    {
        Blueprint bp = BuilderTests.OneChest(wide: 2);
        Blueprints.Remove(bp.Id, true);
        // Rotation step 4 yields a 90° yaw, as the next assert checks.
        Host.Me.m_placeRotation = 4;
        bp = Host.Lay(0f, 4f);
        Assert.Equal(90f, bp.Rot.eulerAngles.y, 2);
        // Reset to 0 so that the later check for 4 shows Move / rotate restores the blueprint's
        // own rotation.
        Host.Me.m_placeRotation = 0;
        Host.Select("wood_pole");
        Host.Look(0f, 0.4f, 3.4f);
        Host.Frames(15);
        Host.Key(KeyCode.U);
        Assert.StartsWith("Edit Storage Rack Blueprint", Host.Screen);
        Host.Click("Move / rotate");
        Assert.Empty(Blueprints.All);
        Assert.True(BlueprintPiece.Selected(Host.Me));
        Assert.Equal(4, Host.Me.m_placeRotation);
        Assert.Equal("Aim to move it, scroll to rotate, click to place", Host.Message);
        Host.Frames(5);
        Assert.False(DesignWindow.IsOpen);

        // Once one piece is built, Move / rotate is refused: the window stays open with the reason
        // and the blueprint is kept.
        bp = Host.Lay(0f, 4f);
        Host.Select("wood_pole");
        Host.Build("chest_reinforced", bp.WorldPos(0));
        Host.Look(0f, 0.4f, 3.4f);
        Host.Frames(15);
        Host.Key(KeyCode.U);
        Host.Click("Move / rotate");
        Assert.True(DesignWindow.IsOpen);
        Assert.Contains("1 pieces are already built, so this blueprint can't be moved.", Host.Screen);
        Assert.Single(Blueprints.All);
    });
}
