/*
 * Exercises blueprints from laying to sharing: arming the rack piece and laying it, how its parts
 * look to a nearby player, how it is written to and read back from the per-world file, and how it
 * travels to and from other players by routed RPC. Every test body runs through Isolated.Run, so
 * each one starts from a fresh load with its own temporary config folder set by Host.Start. The
 * assertions read the plug-in's static state (Blueprints.All), the last HUD message and the lines
 * of the file. Frames are stepped first so that the plug-in's per-frame work has run.
 */
using System.IO;
using System.Linq;
using BepInEx;
using CustomStorage;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Laying down, showing, keeping and sharing blueprints (jobs 5, 6, 12, 13).</summary>
public class BlueprintTests
{
    /// <summary>
    /// Path of the blueprint file for the world that Host.Start enters. As the later asserts read
    /// it, each line is either a base64 blueprint or a minus sign followed by the id of a removed
    /// blueprint.
    /// </summary>
    private static string File12345 => Path.Combine(Paths.ConfigPath, "CyroFen", "StandIn_12345.txt");

    /// <summary>
    /// Selecting the rack opens the designer. The Attack while the window is open and the Attack
    /// just after clicking Place blueprint must both lay nothing.
    /// </summary>
    [Fact]
    public void AClickLaysABlueprintButNotWhileTheWindowIsOpenOrJustClosed() => Isolated.Run(() =>
    {
        Host.Start();
        Host.Select("BrilaraStorageRackBlueprint");
        Host.Look(0f, 0f, 4f);
        Host.Button("Attack");
        Host.Click("Place blueprint");
        Host.Button("Attack");
        Assert.Empty(Blueprints.All);
        // After 20 frames the same button lays exactly one blueprint at the aimed spot, and that
        // blueprint is one line in the file.
        Host.Frames(20);
        Host.Button("Attack");
        Blueprint bp = Assert.Single(Blueprints.All.Values);
        Assert.Equal("Blueprint laid out - hit the pieces with your hammer to build", Host.Message);
        Host.Near(new Vector3(0f, 0f, 4f), bp.Pos);
        Assert.Single(File.ReadAllLines(File12345));

        // With every chest prefab taken out of the hammer and the column count changed, the next
        // lay is refused with the layout's warning, and the earlier blueprint stays the only one.
        Layout.HammerTable().m_pieces.RemoveAll(go => go.name.StartsWith("chest_"));
        Plugin.Columns.Value = 3;
        Host.Frames(30);
        Host.Look(0f, 0f, -4f);
        Host.Button("Attack");
        Assert.Equal("Can't lay out this rack: No chests found in the hammer", Host.Message);
        Assert.Single(Blueprints.All);
    });

    [Fact]
    public void BlueprintsShowNearbyPartByPartAndOfferTheirCorners() => Isolated.Run(() =>
    {
        Host.Start();
        Blueprint first = Host.Lay(0f, 5f);
        // 52 is the default layout's part count (12 chests, 24 floor tiles and 16 poles, as
        // LayoutTests counts them), so this sum matches one enabled renderer per part while the
        // player is near.
        Assert.Equal(52, first.Renderers.Sum(r => r.Count(x => x.enabled)));
        // Reads the shared material of a part's first renderer, which is what the Visuals looks
        // are compared against.
        Material Looks(int part) => first.Renderers[part][0].sharedMaterial;
        int pole = first.Parts.FindIndex(p => p.Prefab == "wood_pole"), floor = first.Parts.FindIndex(p => p.Prefab == "wood_floor_1x1");
        // A pole on the ground is Ready to build, while a floor tile resting on unbuilt poles is
        // Locked.
        Assert.Equal(Visuals.Get(Visuals.Look.Ready), Looks(pole));
        Assert.Equal(Visuals.Get(Visuals.Look.Locked), Looks(floor));

        // a second rack aimed beside the first snaps its corner onto the first's
        Host.Me.transform.position = new Vector3(4f, 0f, 0f);
        Host.Look(6.3f, 0f, 5.2f);
        Host.Frames(30);
        Host.Button("Attack");
        // The aimed point is 0.3 m and 0.2 m away from where the second rack lands.
        Host.Near(new Vector3(6f, 0f, 5f), Blueprints.All.Values.Last().Pos);

        // With a pole armed and aimed at the blueprint's pole, the part shows Blocked; once wood
        // is held and a workbench is in range it shows as the Target.
        Host.Select("wood_pole");
        Host.Look(first.WorldPos(pole).x, 0.5f, first.WorldPos(pole).z);
        Assert.Equal(Visuals.Get(Visuals.Look.Blocked), Looks(pole));
        Host.Give("Wood", 1);
        Host.Build("workbench", new Vector3(3f, 0f, 1f));
        Host.Frames(15);
        Assert.Equal(Visuals.Get(Visuals.Look.Target), Looks(pole));

        // At 90 m away the blueprint's scene objects are dropped (Root is null), and back at the
        // origin they are rebuilt within two frames.
        Host.Me.transform.position = new Vector3(0f, 0f, 90f);
        Host.Frames(2);
        Assert.Null(first.Root);
        Host.Me.transform.position = Vector3.zero;
        Host.Frames(2);
        Assert.NotNull(first.Root);
    });

    [Fact]
    public void BlueprintsAreKeptPerWorldAndRemovedOnesStayRemoved() => Isolated.Run(() =>
    {
        Host.Start();
        Blueprint kept = Host.Lay(0f, 4f), gone = Host.Lay(0f, -4f);
        Blueprints.Remove(gone.Id, true);
        // Leaving the world empties the in-memory set.
        WorldHost.Leave();
        Host.Frames(1);
        Assert.Empty(Blueprints.All);

        // The removed blueprint's full record is appended again after its removal, to show that
        // its minus entry still wins when the world loads.
        var old = new ZPackage();
        gone.Write(old);
        File.AppendAllLines(File12345, new[] { old.GetBase64() });
        // A different world sees none of this world's blueprints.
        WorldHost.Start("Other", 7);
        Host.Frames(1);
        Assert.Empty(Blueprints.All);
        WorldHost.Leave();
        // Re-entering the first world loads only the kept blueprint.
        WorldHost.Start();
        Host.Frames(2);
        Blueprint back = Assert.Single(Blueprints.All.Values);
        Assert.Equal(kept.Id, back.Id);
        // After another lay, the only line left about the removed blueprint is its minus entry;
        // the re-appended record is gone.
        Host.Lay(4f, 4f);
        Assert.Equal(new[] { $"-{gone.Id}" }, File.ReadAllLines(File12345).Where(l => l.StartsWith("-") || Blueprint.Read(new ZPackage(l)).Id == gone.Id));
    });

    [Fact]
    public void ABlueprintReadsBackWholeAndDesignsReadInBothFormats() => Isolated.Run(() =>
    {
        Host.Start();
        // Built from the config design at (1, 2, 3), turned 90 degrees about y, with rack id
        // "rack".
        Blueprint bp = Blueprint.FromLayout(Layout.Generate(Design.FromConfig()), new Vector3(1f, 2f, 3f), Quaternion.Euler(0f, 90f, 0f), "rack");
        var pkg = new ZPackage();
        bp.Write(pkg);
        // A round trip through base64, the form the file stores, brings back every field, each
        // part and the snap points unchanged.
        Blueprint back = Blueprint.Read(new ZPackage(pkg.GetBase64()));
        Assert.Equal((bp.Id, "rack", bp.Pos, bp.Rot, bp.Size, bp.Label, bp.Design), (back.Id, back.RackId, back.Pos, back.Rot, back.Size, back.Label, back.Design));
        Assert.Equal(bp.Parts.Select(p => (p.Prefab, p.Pos, p.Yaw, p.Tier, p.Blocking)), back.Parts.Select(p => (p.Prefab, p.Pos, p.Yaw, p.Tier, p.Blocking)));
        Assert.Equal(bp.Snaps, back.Snaps);

        // In order, the fields are: format number, chest, columns, rows, depth, frame, dividers as
        // 0/1, side gap, top gap, facing, pattern and depth gap, as the tuple assertion maps them.
        Design two = Design.Parse("2,Barrel,5,2,3,Ashwood,0,0.25,0.5,FaceToFace,AlternateRows,0.75");
        Assert.Equal((ChestType.Barrel, 5, 2, 3, FrameStyle.Ashwood, false, 0.25f, 0.5f, ChestFacing.FaceToFace, FacingPattern.AlternateRows, 0.75f),
            (two.Chest, two.Cols, two.Rows, two.Depth, two.Frame, two.Dividers, two.SideGap, two.TopGap, two.Facing, two.Pattern, two.DepthGap));
        Assert.Equal(two.Serialize(), Design.Parse(two.Serialize()).Serialize());
        // A format-1 string has no depth gap field and reads with 0.1 for it.
        Assert.Equal(0.1f, Design.Parse("1,Wood,1,1,1,None,1,0,0,Front,AllSame").DepthGap);
        // An unknown format number or too few fields gives null rather than throwing.
        Assert.Null(Design.Parse("3,Wood,1,1,1,None,1,0,0,Front,AllSame"));
        Assert.Null(Design.Parse("2,Wood,1,1"));
    });

    [Fact]
    public void BlueprintsGoToAndComeFromOtherPlayers() => Isolated.Run(() =>
    {
        // Console output is captured so the logged warning can be checked at the end.
        var log = new StringWriter();
        System.Console.SetOut(log);
        Host.Start();
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        Blueprint mine = Host.Lay(0f, 4f);
        // Laying sends the new blueprint to target 0 with the Add method, packed as the first
        // parameter.
        var (target, method, parameters) = rpc.m_sent.Last();
        Assert.Equal((0L, "CyroFen_Add"), (target, method));
        Assert.Equal(mine.Id, Blueprint.Read((ZPackage)parameters[0]).Id);

        Blueprint theirs = Blueprint.FromLayout(BlueprintPiece.Current, new Vector3(0f, 0f, -6f), Quaternion.identity, null);
        var pkg = new ZPackage();
        theirs.Write(pkg);
        // An Add from peer 7 is stored and saved, giving two file lines; a Remove from that peer
        // drops it again.
        rpc.HandleRoutedRPC(7L, "CyroFen_Add", pkg);
        Assert.True(Blueprints.All.ContainsKey(theirs.Id));
        Assert.Equal(2, File.ReadAllLines(File12345).Length);
        rpc.HandleRoutedRPC(7L, "CyroFen_Remove", theirs.Id);
        Assert.False(Blueprints.All.ContainsKey(theirs.Id));

        // A Request from peer 7 is answered to peer 7 alone: an Add for the live blueprint, then a
        // Remove for the removed one.
        rpc.m_sent.Clear();
        rpc.HandleRoutedRPC(7L, "CyroFen_Request");
        Assert.All(rpc.m_sent, s => Assert.Equal(7L, s.target));
        Assert.Equal(new[] { ("CyroFen_Add", mine.Id), ("CyroFen_Remove", theirs.Id) },
            rpc.m_sent.Select(s => (s.method, s.parameters[0] is ZPackage p ? Blueprint.Read(p).Id : (string)s.parameters[0])));

        // A package that can't be read as a blueprint is logged as a warning rather than thrown.
        rpc.HandleRoutedRPC(7L, "CyroFen_Add", new ZPackage(new byte[] { 2, 0 }));
        Assert.Contains("[Warning: Brilara Storage Custom Storage] Bad blueprint from another player", log.ToString());
    });
}
