/*
 * Drives building from a laid blueprint by hitting its parts with the hammer. The tests cover the
 * message for each refusal, what one hit costs, building many parts at once, paying from the
 * inventory and nearby chests, and the rack finishing when its last part stands. The helpers at
 * the top set up a one-chest rack, place chests with contents and a creator, and aim and strike at
 * a part after letting frames pass. Each test then reads the HUD message, the screen text, the
 * blueprint's Built flags and the inventories.
 */
using System.IO;
using System.Linq;
using BepInEx;
using CustomStorage;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Building from a blueprint and finishing the rack (jobs 7, 8) and the rules they rest on.</summary>
public class BuilderTests
{
    /// <summary>A rack of one chest (no frame) laid at (0, 0, 4), with the hammer out on another piece.</summary>
    internal static Blueprint OneChest(int wide = 1)
    {
        Host.Start();
        // One column, one row and no frame leave the chest as the only part, which is why the
        // tests address it as part 0.
        Plugin.Columns.Value = wide;
        Plugin.Rows.Value = 1;
        Plugin.Frame.Value = FrameStyle.None;
        Blueprint bp = Host.Lay(0f, 4f);
        // Another piece is armed before parts are hit, as every build test here does.
        Host.Select("wood_pole");
        return bp;
    }

    /// <summary>
    /// Places a chest piece and, if an item name is given, puts that amount of it inside. A creator
    /// of 0 falls through Host.Build to the local player's id.
    /// </summary>
    internal static Container Chest(string prefab, Vector3 at, string item = null, int amount = 0, long creator = 0)
    {
        Container chest = Host.Build(prefab, at, creator).GetComponent<Container>();
        if (item != null) chest.GetInventory().AddItem(Host.Item(item, amount));
        return chest;
    }

    internal static void Hit(Vector3 part, bool all = false, float stamina = 100f)
    {
        // Aims 0.4 m above the part's origin and waits 25 frames. Stamina is set just before the
        // strike so each test controls whether the cost can be paid.
        Host.Look(part.x, part.y + 0.4f, part.z);
        Host.Frames(25);
        Host.Me.m_stamina = stamina;
        // With all set, Left Shift is held only around the Attack, which makes the strike build
        // every buildable part.
        if (all) Engine.Hold(KeyCode.LeftShift);
        Host.Button("Attack");
        if (all) Engine.Release(KeyCode.LeftShift);
        Host.Frames(1);
    }

    [Fact]
    public void HittingAPartBuildsItOrSaysWhyNot() => Isolated.Run(() =>
    {
        Host.Start();
        Plugin.Columns.Value = 1;
        Plugin.Rows.Value = 1;
        Blueprint bp = Host.Lay(0f, 4f);
        Host.Select("wood_pole");
        int pole = bp.Parts.FindIndex(p => p.Prefab == "wood_pole"), floor = bp.Parts.FindIndex(p => p.Prefab == "wood_floor_1x1");
        // With nothing built, no workbench and no wood, the hover text shows the part, the 0/13
        // count, the station it needs and its cost against what is held; the strike reports the
        // missing station.
        Hit(bp.WorldPos(pole));
        Assert.Contains("Wood pole  (0/13 built)\nNeeds a Workbench nearby\nWood 1  (have 0)", Host.Screen);
        Assert.Equal("Requires a crafting station nearby", Host.Message);

        // A workbench in range moves the refusal on to materials, and a floor tile can't be built
        // before the poles under it.
        Host.Build("workbench", new Vector3(3f, 0f, 1f));
        Hit(bp.WorldPos(pole));
        Assert.Equal("Missing requirements", Host.Message);
        Hit(bp.WorldPos(floor));
        Assert.Equal("Build the pieces under it first", Host.Message);

        // A ward from another creator (999) blocks building even with wood held. With the ward
        // gone, 4 stamina is too little.
        Piece ward = Host.Build("ward", new Vector3(-3f, 0f, 1f), creator: 999);
        Host.Give("Wood", 30);
        Hit(bp.WorldPos(pole));
        Assert.Equal("This area is protected by a ward", Host.Message);
        Object.Destroy(ward.gameObject);
        Hit(bp.WorldPos(pole), stamina: 4f);
        Assert.Equal("Not enough stamina", Host.Message);

        // A successful hit takes one wood (30 to 29) and 5 stamina (100 to 95), wears the hammer
        // by one point, adds one Build to the stats, and tags the new piece with the blueprint's
        // rack id.
        float durability = Host.Me.GetRightItem().m_durability;
        Hit(bp.WorldPos(pole));
        Assert.True(bp.Built[pole]);
        Assert.Equal((29, 95f, durability - 1f, 1f), (Host.Me.GetInventory().CountItems("$item_wood"), Host.Me.m_stamina, Host.Me.GetRightItem().m_durability, Game.instance.GetPlayerProfile().m_playerStats[PlayerStatType.Builds]));
        Assert.Equal(bp.RackId, Racks.IdOf(bp.PartPiece[pole]));
        // Hovering the floor afterwards shows the count moved to 1/13.
        Hit(bp.WorldPos(floor));
        Assert.Contains("(1/13 built)", Host.Screen);

        // build all: lowest tiers first, until the stamina runs out
        Hit(bp.WorldPos(floor), all: true, stamina: 16f);
        // 16 stamina pays for three 5-stamina builds (15) but not a fourth. All three are
        // ground-tier poles, so with the earlier one four tier-0 poles stand and nothing else.
        Assert.Equal("Built 3 pieces", Host.Message);
        Assert.Equal(4, Enumerable.Range(0, bp.Parts.Count).Count(i => bp.Built[i] && bp.Parts[i].Prefab == "wood_pole" && bp.Parts[i].Tier == 0));
        Assert.Equal(4, bp.BuiltCount);
    });

    [Fact]
    public void PaysFromTheInventoryFirstThenFromUsableChestsInRange() => Isolated.Run(() =>
    {
        Blueprint bp = OneChest();
        Host.Build("workbench", new Vector3(3f, 0f, 1f));
        Host.Give("FineWood", 4);
        // Held fine wood is 4 and a chest 4 m away holds 20. Iron is only in a chest 30 m away, a
        // chest from another creator, and a chest another owner (42) has marked in use.
        Container near = Chest("chest_wood", new Vector3(-4f, 0f, 0f), "FineWood", 20);
        Container far = Chest("chest_wood", new Vector3(0f, 0f, -30f), "Iron", 5);
        Container theirs = Chest("chest_personal", new Vector3(4f, 0f, -2f), "Iron", 5, creator: 999);
        Container busy = Chest("chest_wood", new Vector3(5f, 0f, -3f), "Iron", 5);
        busy.m_nview.GetZDO().m_owner = 42L;
        busy.m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
        // The chest costs 10 fine wood and 2 iron (see the hover text in PluginTests), and none of
        // the three iron chests can be drawn from. The hit fails and nothing is taken from any
        // container.
        Hit(bp.WorldPos(0));
        Assert.Equal("Missing requirements", Host.Message);
        Assert.Equal((4, 20, 5, 5, 5), (Host.Me.GetInventory().CountItems("$item_finewood"), near.GetInventory().CountItems("$item_finewood"),
            far.GetInventory().CountItems("$item_iron"), theirs.GetInventory().CountItems("$item_iron"), busy.GetInventory().CountItems("$item_iron")));

        // With nearby chests switched off, holding the 2 iron still leaves fine wood short.
        Plugin.UseNearbyChests.Value = false;
        Host.Give("Iron", 2);
        Hit(bp.WorldPos(0));
        Assert.Equal("Missing requirements", Host.Message);
        // Switched back on, payment takes all 4 held fine wood first, then 6 from the near chest
        // (20 to 14), plus both held iron.
        Plugin.UseNearbyChests.Value = true;
        Hit(bp.WorldPos(0));
        Assert.True(bp.Built[0]);
        Assert.Equal((0, 14, 0), (Host.Me.GetInventory().CountItems("$item_finewood"), near.GetInventory().CountItems("$item_finewood"), Host.Me.GetInventory().CountItems("$item_iron")));
    });

    [Fact]
    public void TheLastPartFinishesTheRackForEveryoneAndClearsItsOldPieces() => Isolated.Run(() =>
    {
        Blueprint bp = OneChest();
        Host.Build("workbench", new Vector3(3f, 0f, 1f));
        Host.Give("FineWood", 10);
        Host.Give("Iron", 2);
        // A chest tagged to this blueprint's rack counts as one of its old pieces; it holds 5
        // wood.
        Container old = Chest("chest_wood", new Vector3(-3f, 0f, 4f), "Wood", 5);
        Racks.Tag(old.GetComponent<Piece>(), bp);
        // Building the only part completes the rack: the blueprint is removed, the removal is sent
        // to target 0, and the file keeps only its minus entry.
        Hit(bp.WorldPos(0));
        Host.Frames(30);
        Assert.Equal("Storage rack complete!", Host.Message);
        Assert.Empty(Blueprints.All);
        Assert.Equal((0L, "CyroFen_Remove", bp.Id), (ZRoutedRpc.instance.m_sent.Last().target, ZRoutedRpc.instance.m_sent.Last().method, ZRoutedRpc.instance.m_sent.Last().parameters[0]));
        Assert.Equal(new[] { "-" + bp.Id }, File.ReadAllLines(Path.Combine(Paths.ConfigPath, "CyroFen", "StandIn_12345.txt")));
        // Unity's == reports the destroyed old chest as null. Its 5 wood now sit in the new chest,
        // and a single dropped stack of 10 lies in the world.
        Assert.True(old == null);
        Assert.Equal(5, bp.PartPiece[0].GetComponent<Container>().GetInventory().CountItems("$item_wood"));
        Assert.Equal(10, Object.FindObjectsOfType<ItemDrop>().Single().m_itemData.m_stack);
    });
}
