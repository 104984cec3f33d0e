/*
 * Checks the plug-in's life cycle: loading and clamping its config, putting the rack piece into
 * the hammer and keeping it there, and the on-screen hint for the armed rack, an aimed blueprint
 * and a finished rack. It also checks the clean-up when the player leaves the world. Each test
 * starts through Host.Start, optionally with saved config text, then reads settings, the hammer's
 * piece list, screen text and static blueprint state.
 */
using System.IO;
using System.Linq;
using CustomStorage;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Loading, the hammer piece, the hint and leaving the world (jobs 1, 2, 14, 15).</summary>
public class PluginTests
{
    [Fact]
    public void LoadBindsEverySettingReadsSavedValuesAndClamps() => Isolated.Run(() =>
    {
        var log = new StringWriter();
        System.Console.SetOut(log);
        // The saved Wide of 7 is kept, High 99 is clamped to 8 and written back as 8, and
        // SpacingSide reads as 0.25.
        Plugin plugin = Host.Start("[2 - Rack Design]\nWide = 7\nHigh = 99\nSpacingSide = 0.25\n");
        Assert.Equal((7, 8, 0.25f), (Plugin.Columns.Value, Plugin.Rows.Value, Plugin.SideGap.Value));
        Assert.EndsWith("brilara.customstorage.cfg", plugin.Config.ConfigFilePath);
        string file = File.ReadAllText(plugin.Config.ConfigFilePath);
        // There are 20 settings, each written with its description as a ## line just above its
        // key. Carriage returns are stripped so the check doesn't depend on line endings.
        Assert.Equal(20, plugin.Config.Keys.Count());
        foreach (var key in plugin.Config.Keys)
            Assert.Contains($"## {plugin.Config[key].Description.Description}\n{key.Key} = ", file.Replace("\r", ""));
        Assert.Contains("High = 8", file);

        // Setting a value above its range saves the clamped maximum, 60.
        Plugin.StorageRange.Value = 500f;
        Assert.Contains("StorageRange = 60", File.ReadAllText(plugin.Config.ConfigFilePath));
        Assert.Contains("[Info   : Brilara Storage Custom Storage] Brilara Storage Custom Storage 1.5.0 loaded", log.ToString());
        // Exactly one prefix is patched onto Player.PlacePiece.
        Assert.Single(Harmony.GetPatchInfo(typeof(Player).GetMethod(nameof(Player.PlacePiece))).Prefixes);
    });

    [Fact]
    public void TheStorageRackIsInTheHammerAndTheSwitchTakesItOutAndHidesBlueprints() => Isolated.Run(() =>
    {
        Host.Start();
        // The template sits in the hammer table. If removed, the object database copying itself
        // puts it back, and the player still finds it with known recipes cleared.
        Assert.Contains(BlueprintPiece.Template, Layout.HammerTable().m_pieces);
        Assert.True(Host.Me.m_buildPieces.GetPieceIndex(BlueprintPiece.TemplatePiece, out _, out _));
        Layout.HammerTable().m_pieces.Remove(BlueprintPiece.Template);
        ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        Assert.Contains(BlueprintPiece.Template, Layout.HammerTable().m_pieces);
        Layout.HammerTable().m_pieces.Remove(BlueprintPiece.Template);
        Host.Me.m_knownRecipes.Clear();
        Host.Me.UpdateAvailablePiecesList();
        Assert.True(Host.Me.m_buildPieces.GetPieceIndex(BlueprintPiece.TemplatePiece, out _, out _));
        Blueprint bp = Host.Lay(0f, 4f);
        Assert.NotNull(bp.Root);

        // Turning the mod off takes the piece out of the hammer and drops the blueprint's scene
        // objects at once, and they stay gone while off. Turning it on adds the piece back, and
        // the blueprint reappears within two frames.
        Plugin.ModEnabled.Value = false;
        Assert.DoesNotContain(BlueprintPiece.Template, Layout.HammerTable().m_pieces);
        Assert.Null(bp.Root);
        Host.Frames(5);
        Assert.Null(bp.Root);

        Plugin.ModEnabled.Value = true;
        Assert.Contains(BlueprintPiece.Template, Layout.HammerTable().m_pieces);
        Host.Frames(2);
        Assert.NotNull(bp.Root);
    });

    [Fact]
    public void TheHintShowsTheArmedRackTheAimedBlueprintAndTheAimedRack() => Isolated.Run(() =>
    {
        Host.Start();
        Plugin.Columns.Value = 1;
        Plugin.Rows.Value = 1;
        Plugin.Frame.Value = FrameStyle.None;
        Blueprint bp = Host.Lay(0f, 4f);
        // The hint names the armed design and reads the keys from the input bindings. Rebinding
        // TabLeft to Z shows Z, and with TabRight removed the hint falls back to Q / E.
        Assert.Contains("Storage Rack  1 wide x 1 high x 1 deep, Reinforced chest, facing Front, frame: None", Host.Screen);
        Assert.Contains("[Q / E] pick the corner", Host.Screen);
        Assert.Contains("[Y] change design", Host.Screen);
        ZInput.instance.m_buttons["TabLeft"] = KeyCode.Z;
        Host.Frames(1);
        Assert.Contains("[Z / E] pick the corner", Host.Screen);
        ZInput.instance.m_buttons.Remove("TabRight");
        Host.Frames(1);
        Assert.Contains("[Q / E] pick the corner", Host.Screen);

        // A design change after the chest leaves the hammer surfaces the layout warning in the
        // hint.
        Layout.HammerTable().m_pieces.RemoveAll(go => go.name == "chest_reinforced");
        Plugin.Columns.Value = 2;
        Host.Frames(10);
        Assert.Contains("Reinforced chest isn't in this game version", Host.Screen);

        // Aiming at the blueprint's chest with another piece armed shows its build state and cost.
        Host.Select("wood_pole");
        Host.Look(0f, 0.4f, 4f);
        Assert.Contains("Reinforced chest  (0/1 built)\nNeeds a Workbench nearby\nFine wood 10  (have 0)", Host.Screen);

        // Once a reinforced chest is built and tagged to this rack and the blueprint is removed,
        // the aimed piece shows as a finished rack with the upgrade key.
        Host.Build("chest_reinforced", bp.WorldPos(0));
        Racks.Tag(Racks.LastPlaced, bp);
        Blueprints.Remove(bp.Id, true);
        Host.Frames(12);
        Assert.Contains("Storage rack  1 x 1 x 1 Reinforced\n[U] upgrade / redesign", Host.Screen);
    });

    [Fact]
    public void LeavingTheWorldDropsBlueprintsAndClosesTheWindowAndKeysWaitWhileTyping() => Isolated.Run(() =>
    {
        Host.Start();
        Host.Lay(0f, 4f);
        Host.Select("BrilaraStorageRackBlueprint");
        // The design key is ignored while the console is open, and a key of None never opens the
        // window.
        Console.m_visible = true;
        Host.Key(KeyCode.Y);
        Assert.False(DesignWindow.IsOpen);
        Console.m_visible = false;
        Plugin.DesignKey.Value = KeyCode.None;
        Host.Key(KeyCode.None);
        Assert.False(DesignWindow.IsOpen);
        Plugin.DesignKey.Value = KeyCode.Y;
        Host.Key(KeyCode.Y);
        Assert.True(DesignWindow.IsOpen);

        // Leaving closes the window, marks blueprints as not loaded and empties them.
        WorldHost.Leave();
        Host.Frames(1);
        Assert.False(DesignWindow.IsOpen);
        Assert.False(Blueprints.Loaded);
        Assert.Empty(Blueprints.All);
    });
}
