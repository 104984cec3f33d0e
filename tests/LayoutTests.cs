/*
 * Checks Layout.Generate, which turns a design into parts with positions, yaws and build tiers,
 * plus a size, snap points, a note and a warning. It also checks Layout.Costs, which totals the
 * parts' requirements per item token. Each test starts the host so that the hammer's piece table
 * exists, then changes one design field at a time and compares counts, coordinates and messages.
 */
using System.Linq;
using CustomStorage;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The layout of a design (job 3) and its rules.</summary>
public class LayoutTests
{
    /// <summary>
    /// A fresh design read from the plug-in's current config on each call, so each change made by a
    /// test stays local to it.
    /// </summary>
    private static Design Default() => Design.FromConfig();

    [Fact]
    public void GeneratesEachFrameWithCornersAndCosts() => Isolated.Run(() =>
    {
        Host.Start();
        Layout.Result wood = Layout.Generate(Default());
        Assert.Equal(12, wood.ChestCount);
        Assert.Equal(new Vector3(6f, 4f, 1f), wood.Size);
        // The default rack has 12 chests, 24 floor tiles and 16 poles.
        Assert.Equal((12, 24, 16), (wood.Parts.Count(p => p.Prefab == "chest_reinforced"), wood.Parts.Count(p => p.Prefab == "wood_floor_1x1"), wood.Parts.Count(p => p.Prefab == "wood_pole")));
        Assert.Equal(20, wood.Snaps.Count);
        // Snaps 0 and 7 are opposite corners: x is ±3, y is 0 or 4, and z is ±0.5, with the front
        // at +z.
        Assert.Equal(new Vector3(-3f, 0f, 0.5f), wood.Snaps[0]);
        Assert.Equal("Bottom front-left corner", wood.SnapNames[0]);
        Assert.Equal("Top back-right corner", wood.SnapNames[7]);
        Host.Near(new Vector3(3f, 4f, -0.5f), wood.Snaps[7]);
        var costs = Layout.Costs(wood.Parts);
        Assert.Equal((120, 24, 40), (costs["$item_finewood"], costs["$item_iron"], costs["$item_wood"]));
        // poles come first, the floor on them next, the chests on the floor after that
        Part pole = wood.Parts.First(p => p.Prefab == "wood_pole"), floor = wood.Parts.First(p => p.Prefab == "wood_floor_1x1");
        Assert.True(pole.Tier < floor.Tier && floor.Tier < wood.Parts.First(p => p.Prefab == "chest_reinforced").Tier);

        Design d = Default();
        d.Frame = FrameStyle.Ashwood;
        Layout.Result ash = Layout.Generate(d);
        // An Ashwood frame costs 40 ashwood and keeps the same size.
        Assert.Equal(40, Layout.Costs(ash.Parts)["$item_ashwood"]);
        Assert.Equal(wood.Size, ash.Size);

        d.Frame = FrameStyle.None;
        Layout.Result none = Layout.Generate(d);
        // Without a frame only the 12 chests remain. They stack directly at heights 0, 0.895 and
        // 1.79, and the size shrinks to 5.1 by 2.7 m.
        Assert.Equal(12, none.Parts.Count);
        Assert.Equal(5.1f, none.Size.x, 3);
        Assert.Equal(2.7f, none.Size.y, 3);
        Assert.Equal("Without a frame the chests stack directly, so spacing above doesn't apply.", none.Note);
        Assert.Equal(new[] { 0f, 0.895f, 1.79f }, none.Parts.Select(p => p.Pos.y).Distinct().Select(y => (float)System.Math.Round(y, 3)));
    });

    [Fact]
    public void DividersStandInTheGapsOnlyWhenAPostFits() => Isolated.Run(() =>
    {
        Host.Start();
        Design d = Default();
        Layout.Result tight = Layout.Generate(d);
        // At the default side gap no post fits between chests, so the note explains why dividers
        // are left out.
        Assert.StartsWith("At this side spacing no tile corner falls between chests", tight.Note);

        // At 0.8 m the note goes away and 3 * 2 * 4 more poles appear. Each gap between
        // neighbouring chest columns then holds a post whose ±0.1 m clears both chests' ±0.6 m.
        d.SideGap = 0.8f;
        Layout.Result roomy = Layout.Generate(d);
        Assert.Null(roomy.Note);
        Assert.Equal(tight.Parts.Count(p => p.Prefab == "wood_pole") + 3 * 2 * 4, roomy.Parts.Count(p => p.Prefab == "wood_pole"));
        float[] posts = roomy.Parts.Where(p => p.Prefab == "wood_pole").Select(p => p.Pos.x).Distinct().OrderBy(x => x).ToArray();
        float[] chests = roomy.Parts.Where(p => p.Prefab == "chest_reinforced").Select(p => p.Pos.x).Distinct().OrderBy(x => x).ToArray();
        for (int i = 0; i + 1 < chests.Length; i++)
            Assert.Contains(posts, x => x - 0.1f >= chests[i] + 0.6f && x + 0.1f <= chests[i + 1] - 0.6f);

        // without dividers the inner posts go only along the back edge, spread out
        d.Dividers = false;
        // Keeping poles with |x| under 3.9 leaves out the end posts at ±3; the rest stand at -2, 0
        // and 2 on the back edge, z -0.5.
        var inner = Layout.Generate(d).Parts.Where(p => p.Prefab == "wood_pole" && System.Math.Abs(p.Pos.x) < 3.9f).ToList();
        Assert.Equal(new[] { -2f, 0f, 2f }, inner.Select(p => p.Pos.x).Distinct().OrderBy(x => x));
        Assert.All(inner, p => Assert.Equal(-0.5f, p.Pos.z));
    });

    [Fact]
    public void SidewaysPatternsAndPairedFacingTurnTheRightChests() => Isolated.Run(() =>
    {
        Host.Start();
        Design d = Default();
        d.Frame = FrameStyle.None;
        d.Pattern = FacingPattern.Checkerboard;
        Layout.Result checker = Layout.Generate(d);
        // Checkerboard turns half of the 12 chests to 90 degrees, and the turned chests make the
        // rack 1.2 m deep.
        Assert.Equal(6, checker.Parts.Count(p => p.Yaw == 90f));
        Assert.Equal(1.2f, checker.Size.z, 3);
        // Grouped by height rounded to centimetres, alternate rows turns only the middle of the
        // three rows.
        d.Pattern = FacingPattern.AlternateRows;
        Assert.Equal(new[] { 0f, 90f, 0f }, Layout.Generate(d).Parts.GroupBy(p => System.Math.Round(p.Pos.y, 2)).OrderBy(g => g.Key).Select(g => g.First().Yaw));

        // With two chests deep, back to back turns the back chests (z < 0) to 180, and face to
        // face turns the front ones instead.
        d.Pattern = FacingPattern.AllSame;
        d.Depth = 2;
        d.Facing = ChestFacing.BackToBack;
        Layout.Result apart = Layout.Generate(d);
        Assert.All(apart.Parts, p => Assert.Equal(p.Pos.z < 0f ? 180f : 0f, p.Yaw));
        d.Facing = ChestFacing.FaceToFace;
        Assert.All(Layout.Generate(d).Parts, p => Assert.Equal(p.Pos.z < 0f ? 0f : 180f, p.Yaw));
        // Facing left is 270 degrees, and alternate columns switches between it and 0.
        d.Facing = ChestFacing.Left;
        d.Pattern = FacingPattern.AlternateColumns;
        Assert.Equal(new[] { 270f, 0f }, Layout.Generate(d).Parts.Select(p => p.Yaw).Distinct());
    });

    [Fact]
    public void WarnsWhenTheChestOrTheFrameIsMissing() => Isolated.Run(() =>
    {
        Host.Start();
        var pieces = Layout.HammerTable().m_pieces;
        // A missing reinforced chest falls back to the wood chest, and a missing wood pole drops
        // the wood frame; the two warnings are joined by a newline.
        pieces.RemoveAll(go => go.name == "chest_reinforced" || go.name == "wood_pole");
        Layout.Result r = Layout.Generate(Default());
        Assert.Equal("Reinforced chest isn't in this game version\nWood frame pieces not found, building without a frame", r.Warning);
        Assert.All(r.Parts, p => Assert.Equal("chest_wood", p.Prefab));
        Design d = Default();
        d.Frame = FrameStyle.Ashwood;
        // An Ashwood frame doesn't need the wood pole, so only the chest warning remains.
        Assert.Equal("Reinforced chest isn't in this game version", Layout.Generate(d).Warning);

        // With no chest pieces at all the layout is empty and carries its own warning.
        pieces.RemoveAll(go => go.name.StartsWith("chest_"));
        r = Layout.Generate(Default());
        Assert.Equal("No chests found in the hammer", r.Warning);
        Assert.Empty(r.Parts);
    });
}
