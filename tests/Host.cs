using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using BepInEx;
using CustomStorage;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Runs a test in a fresh load of the stand-ins, the plug-in and the tests, as a new game process:
/// the plug-in's state is static and Harmony patches once per load.
/// </summary>
internal static class Isolated
{
    private sealed class Fresh : AssemblyLoadContext
    {
        protected override Assembly Load(AssemblyName name) => name.Name is "Stubs" or "CustomStorage" or "Tests"
            ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }

    internal static void Run(Action test)
    {
        Type type = new Fresh().LoadFromAssemblyName(typeof(Isolated).Assembly.GetName()).GetType(test.Method.DeclaringType.FullName);
        object target = test.Target == null ? null : type.GetField("<>9", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) ?? Activator.CreateInstance(type);
        try { type.GetMethod(test.Method.Name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, null); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

/// <summary>The host's part, as the example plays it: BepInEx loads the plug-in, the world starts, the player acts.</summary>
internal static class Host
{
    internal static Plugin Start(string savedConfig = null)
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "customstorage-tests", Guid.NewGuid().ToString("N"));
        if (savedConfig != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), savedConfig);
        }
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        WorldHost.Start();
        Engine.Frame();
        return plugin;
    }

    internal static Player Me => Player.m_localPlayer;
    internal static string Message => MessageHud.instance.m_messages.LastOrDefault();
    internal static string Screen => string.Join("\n", Engine.Screen);

    internal static void Frames(int n) => Engine.Frames(n);

    internal static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");

    /// <summary>Hammer out with this piece chosen (its prefab's name), the piece list read anew.</summary>
    internal static void Select(string prefab)
    {
        Me.UpdateAvailablePiecesList();
        Piece piece = Me.m_buildPieces.m_pieces.First(go => go.name == prefab).GetComponent<Piece>();
        Assert.True(Me.m_buildPieces.GetPieceIndex(piece, out Vector2Int at, out Piece.PieceCategory category));
        Me.m_buildPieces.SetCategory(category);
        Me.m_buildPieces.SetSelected(at);
        Frames(2);
    }

    internal static void Look(float x, float y, float z)
    {
        Transform cam = GameCamera.instance.transform;
        cam.position = Me.m_eye.position;
        cam.LookAt(new Vector3(x, y, z));
        Frames(2);
    }

    internal static void Button(string name)
    {
        Engine.Press(ZInput.instance.m_buttons[name]);
        Frames(2);
    }

    internal static void Click(string text)
    {
        Engine.Click(text);
        Frames(1);
    }

    internal static void Key(KeyCode key)
    {
        Engine.Press(key);
        Frames(1);
    }

    internal static ItemDrop.ItemData Item(string name, int amount)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        return item;
    }

    internal static void Give(string name, int amount) => Assert.True(Me.GetInventory().AddItem(Item(name, amount)));

    /// <summary>A piece built by someone, at a spot, as the game's placing does.</summary>
    internal static Piece Build(string prefab, Vector3 at, long creator = 0)
    {
        Piece piece = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Piece>();
        piece.SetCreator(creator == 0 ? Game.instance.GetPlayerProfile().GetPlayerID() : creator);
        return piece;
    }

    /// <summary>Arms the Storage Rack, closes the designer, and lays the blueprint where the player looks.</summary>
    internal static Blueprint Lay(float x, float z)
    {
        Select("BrilaraStorageRackBlueprint");
        if (DesignWindow.IsOpen) Click("Cancel");
        Frames(30);
        Look(x, 0f, z);
        Button("Attack");
        Frames(30);
        return Blueprints.All.Values.Last();
    }
}
