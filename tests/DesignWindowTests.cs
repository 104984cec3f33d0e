/*
 * Checks the design window that opens when the rack piece is armed: what it lists, how its buttons
 * change and save the design settings, and how it takes over input while open. Results are read
 * from the screen text, the plug-in's config entries and the saved config file.
 */
using System.IO;
using System.Linq;
using BepInEx;
using CustomStorage;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The design window (job 4).</summary>
public class DesignWindowTests
{
    /// <summary>
    /// The config file as saved to disk, so each click can be checked as written.
    /// </summary>
    private static string Saved => File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));

    [Fact]
    public void ChoosingTheRackOpensTheDesignerAndItsChoicesChangeTheDesign() => Isolated.Run(() =>
    {
        Host.Start();
        Host.Select("BrilaraStorageRackBlueprint");
        Assert.True(DesignWindow.IsOpen);
        string screen = Host.Screen;
        Assert.StartsWith("Storage Rack Designer", screen);
        foreach (string chest in new[] { "Wood chest", "Reinforced chest", "Black metal chest", "Barrel", "Personal chest", "Grausten chest" })
            Assert.Contains("\n" + chest + "\n", screen);
        // The default design is 12 reinforced chests in a 6 × 4 × 1 m rack costing 120 fine wood.
        // The front-to-back option is hidden at depth 1 and appears at depth 2 further down.
        Assert.Contains("12 x Reinforced chest\nSize: 6 m wide, 4 m high, 1 m deep", screen);
        Assert.Contains("Fine wood: 120  (you have 0)", screen);
        Assert.DoesNotContain("Front to back", screen);

        // + takes the width from 4 to 5, so three rows make 15 barrels costing 150 fine wood.
        // Roomy sets the three spacings to 0.35, 0.35 and 0.25, and the post option turns dividers
        // off.
        Host.Click("+");
        Host.Click("Ashwood");
        Host.Click("Back to back");
        Host.Click("Checkerboard");
        Host.Click("Roomy");
        Host.Click("Post between every chest");
        Host.Click("Barrel");
        Host.Give("FineWood", 30);
        Host.Frames(30);
        Assert.Contains("15 x Barrel", Host.Screen);
        Assert.Contains("Ashwood: ", Host.Screen);
        Assert.Contains("Fine wood: 150  (you have 30)", Host.Screen);
        foreach (string line in new[] { "Wide = 5", "Frame = Ashwood", "ChestFacing = BackToBack", "SidewaysPattern = Checkerboard",
                     "SpacingSide = 0.35", "SpacingAbove = 0.35", "SpacingFrontBack = 0.25", "Dividers = false", "ChestType = Barrel" })
            Assert.Contains(line, Saved);

        // Width stops at 12: + leaves it there and - takes it to 11.
        Plugin.Columns.Value = 12;
        Host.Click("+");
        Assert.Equal(12, Plugin.Columns.Value);
        Host.Click("-");
        Assert.Equal(11, Plugin.Columns.Value);
        Plugin.Depth.Value = 2;
        Host.Frames(5);
        Assert.Contains("Front to back", Host.Screen);
        Assert.StartsWith("11 wide x 3 high x 2 deep, Barrel, facing BackToBack (Checkerboard sideways), frame: Ashwood (", BlueprintPiece.Describe(BlueprintPiece.Current));
    });

    [Fact]
    public void WhileOpenThePlayerTakesNoInputAndEscapeClosesItWithoutTheMenu() => Isolated.Run(() =>
    {
        Host.Start();
        Host.Select("BrilaraStorageRackBlueprint");
        // While the window is open the player takes no input and the cursor is unlocked.
        Assert.False(Host.Me.TakeInput());
        Assert.Equal(CursorLockMode.None, ZCursor.LockState);
        Transform camera = Object.FindObjectsOfType<Camera>().Single().transform;
        float before = camera.rotation.eulerAngles.y;
        Host.Frames(10);
        float turned = camera.rotation.eulerAngles.y;
        // The camera keeps turning on its own at a steady rate. A drag of 40 adds about 20
        // degrees, and after a drag it stays still.
        Assert.Equal(before + 10 * 0.02f * 12f, turned, 2);
        Engine.Drag(40f);
        Host.Frames(4);
        float dragged = camera.rotation.eulerAngles.y;
        Assert.InRange(dragged - turned, 20f, 20.5f);
        Host.Frames(50);
        Assert.Equal(dragged, camera.rotation.eulerAngles.y);

        // Escape closes only the window, not the game menu, and gives input back. A second Escape
        // with the window closed does open the menu.
        Host.Key(KeyCode.Escape);
        Host.Frames(1);
        Assert.False(DesignWindow.IsOpen);
        Assert.False(Menu.IsVisible());
        Assert.True(Host.Me.TakeInput());
        Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);

        // Y reopens the window while the rack is armed, but U doesn't open it.
        Host.Key(KeyCode.Y);
        Assert.True(DesignWindow.IsOpen);
        Host.Click("Cancel");
        Assert.False(DesignWindow.IsOpen);
        Host.Key(KeyCode.Escape);
        Assert.True(Menu.IsVisible());
        Host.Key(KeyCode.Y);
        Host.Key(KeyCode.U);
        Assert.False(DesignWindow.IsOpen);
    });
}
