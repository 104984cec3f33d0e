/*
 * BepInEx entry point for the storage-rack mod. Awake binds every setting into four config
 * sections, hooks setting-change events and applies all Harmony patches in the assembly. Update
 * runs per-frame work only while a ZNet instance exists, and clears mod state when there is none.
 * OnGUI draws the design window and hint. TypingOrMenu and KeyDown are shared input helpers for
 * the rest of the mod.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CustomStorage
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also the Harmony instance id in Awake, so every patch this mod applies is
        /// grouped under it.
        /// </summary>
        public const string Guid = "brilara.customstorage";
        public const string Name = "Brilara Storage Custom Storage";
        public const string Version = "1.5.0";

        /// <summary>
        /// Both are assigned at the start of Awake and stay null before the plugin has woken.
        /// </summary>
        internal static Plugin Instance; internal static BepInEx.Logging.ManualLogSource Log;

        // General
        internal static ConfigEntry<bool> ModEnabled;

        // Rack design
        internal static ConfigEntry<ChestType> Chest;
        /// <summary>
        /// AcceptableValueRange keeps these at 1–12, 1–8 and 1–4, so a rack holds at most 12 × 8 ×
        /// 4 = 384 chests.
        /// </summary>
        internal static ConfigEntry<int> Columns, Rows, Depth;
        internal static ConfigEntry<FrameStyle> Frame;
        internal static ConfigEntry<bool> Dividers;
        /// <summary>
        /// Gaps are in meters, each limited to 0–2.
        /// </summary>
        internal static ConfigEntry<float> SideGap, TopGap, DepthGap;
        internal static ConfigEntry<ChestFacing> Facing;
        internal static ConfigEntry<FacingPattern> Pattern;

        // Building
        internal static ConfigEntry<bool> UseNearbyChests;
        /// <summary>
        /// Limited to 1–60 meters by its AcceptableValueRange.
        /// </summary>
        internal static ConfigEntry<float> StorageRange;
        internal static ConfigEntry<KeyCode> BuildAllKey;
        internal static ConfigEntry<KeyCode> RemoveBlueprintKey;
        internal static ConfigEntry<float> ShowDistance;

        // Keys
        internal static ConfigEntry<KeyCode> DesignKey, UpgradeKey;
        /// <summary>
        /// Racks.Upgrade reads this. With Left, the origin moves half the width change along the
        /// rack's x axis, so a rack going from 4 m to 6 m shifts by +1 m. Right shifts by −1 m, and
        /// any other value does not shift it.
        /// </summary>
        internal static ConfigEntry<UpgradeAnchor> Anchor;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Every entry is bound before the design set below is built, because that set holds
            // these entry objects.
            ModEnabled   = Config.Bind("1 - General", "Enabled", true,
                "Master switch. Off hides the Storage Rack from the hammer and hides all blueprints.");

            Chest        = Config.Bind("2 - Rack Design", "ChestType", ChestType.Reinforced,
                "Which chest fills the rack. The spacing is measured from the chest itself, so every type lines up perfectly.");
            Columns      = Config.Bind("2 - Rack Design", "Wide", 4,
                new ConfigDescription("Chests side by side.", new AcceptableValueRange<int>(1, 12)));
            Rows         = Config.Bind("2 - Rack Design", "High", 3,
                new ConfigDescription("Chests stacked on top of each other.", new AcceptableValueRange<int>(1, 8)));
            Depth        = Config.Bind("2 - Rack Design", "Deep", 1,
                new ConfigDescription("Chests front to back.", new AcceptableValueRange<int>(1, 4)));
            Frame        = Config.Bind("2 - Rack Design", "Frame", FrameStyle.Wood,
                "Shelving the chests sit in: Wood (1x1 wood floors + 1 m wood poles), Ashwood (1x1 ashwood floors + 1 m ashwood poles), or None (chests stacked directly).");
            Dividers     = Config.Bind("2 - Rack Design", "Dividers", true,
                "Put a post between every chest. Off = posts only at the outside corners.");
            SideGap      = Config.Bind("2 - Rack Design", "SpacingSide", 0.10f,
                new ConfigDescription("Space (meters) between chests side to side. 0 = touching. Posts go between chests only when the gap is wider than a post.", new AcceptableValueRange<float>(0f, 2f)));
            TopGap       = Config.Bind("2 - Rack Design", "SpacingAbove", 0.15f,
                new ConfigDescription("Space (meters) above each chest up to the shelf above it.", new AcceptableValueRange<float>(0f, 2f)));
            DepthGap     = Config.Bind("2 - Rack Design", "SpacingFrontBack", 0.10f,
                new ConfigDescription("Space (meters) between chests front to back (racks more than one deep). 0 = touching.", new AcceptableValueRange<float>(0f, 2f)));
            Facing       = Config.Bind("2 - Rack Design", "ChestFacing", ChestFacing.Front,
                "Which way the chests face: Front, Right, Back, Left, BackToBack or FaceToFace (the last two split a rack that's more than one deep into two halves facing apart or together).");
            Pattern      = Config.Bind("2 - Rack Design", "SidewaysPattern", FacingPattern.AllSame,
                "Mix straight and sideways chests: AllSame, AlternateRows, AlternateColumns or Checkerboard (the others are turned a quarter). Cells are sized to fit both, so it all still lines up.");

            UseNearbyChests  = Config.Bind("3 - Building", "UseNearbyChests", true,
                "Building a blueprint piece takes materials from your inventory first, then from chests near you.");
            StorageRange     = Config.Bind("3 - Building", "StorageRange", 20f,
                new ConfigDescription("How far (meters) to look for chests to take materials from.", new AcceptableValueRange<float>(1f, 60f)));
            BuildAllKey      = Config.Bind("3 - Building", "BuildAllModifier", KeyCode.LeftShift,
                "Hold this while hitting a blueprint piece to build as much of the blueprint as you can afford in one go.");
            RemoveBlueprintKey = Config.Bind("3 - Building", "RemoveBlueprintKey", KeyCode.Delete,
                "Look at a blueprint with the hammer out and press this to delete the unbuilt part of the blueprint (built pieces stay).");
            ShowDistance     = Config.Bind("3 - Building", "ShowDistance", 80f,
                new ConfigDescription("Blueprints farther than this (meters) aren't drawn.", new AcceptableValueRange<float>(20f, 300f)));

            DesignKey    = Config.Bind("4 - Keys", "OpenDesigner", KeyCode.Y,
                "While the Storage Rack is selected in the hammer: open the design window again.");
            UpgradeKey   = Config.Bind("4 - Keys", "UpgradeRack", KeyCode.U,
                "Hammer out, looking at a storage rack built with this mod (or a blueprint): open the design window to upgrade it.");
            Anchor       = Config.Bind("4 - Keys", "UpgradeKeepsSide", UpgradeAnchor.Left,
                "When an upgrade makes a rack wider or narrower, which side stays where it is (seen from the front of the rack).");

            // Only changes to these eleven design entries mark the blueprint piece dirty.
            // Building, key and enable settings do not.
            var design = new HashSet<ConfigEntryBase> { Chest, Columns, Rows, Depth, Frame, Dividers, SideGap, TopGap, DepthGap, Facing, Pattern };
            // This only marks the piece. The rebuild runs from Update through RebuildIfDirty, and
            // only while a world session exists.
            Config.SettingChanged += (_, e) => { if (design.Contains(e.ChangedSetting)) BlueprintPiece.MarkDirty(); };
            // Fires on toggling in either direction. Re-registering updates the hammer entry, and
            // every blueprint is hidden either way.
            ModEnabled.SettingChanged += (_, __) => { BlueprintPiece.Register(); Blueprints.HideAll(); };

            // PatchAll applies every HarmonyPatch class in this assembly, including the
            // Piece.SetCreator patch in Racks and the Container Awake/OnDestroyed patches in
            // Storage.
            new Harmony(Guid).PatchAll();
            Log.LogInfo($"{Name} {Version} loaded");
        }

        private void Update()
        {
            // With no ZNet instance there is no world session. Loaded blueprints are unloaded and
            // the design window is closed, and the frame's remaining work is skipped.
            if (ZNet.instance == null) { if (Blueprints.Loaded) Blueprints.Unload(); if (DesignWindow.IsOpen) DesignWindow.Close(); return; }
            // A pending design change is applied first, before the window and blueprints update
            // this frame.
            BlueprintPiece.RebuildIfDirty();
            DesignWindow.Update();
            Blueprints.Tick();
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once for each GUI event, so both drawers
        /// may run more than once a frame.
        /// </summary>
        private void OnGUI()
        {
            DesignWindow.Draw();
            Hint.Draw();
        }

        /// <summary>
        /// True while the console, focused chat, a text input, menu, inventory, map or store is up.
        /// Hotkeys can check this so they don't fire while the player is typing or in a menu.
        /// </summary>
        internal static bool TypingOrMenu()
        {
            if (Console.IsVisible()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()) return true;
            return false;
        }

        /// <summary>
        /// A binding set to KeyCode.None counts as disabled and never reads Input. GetKeyDown is
        /// true only on the frame the key goes down.
        /// </summary>
        internal static bool KeyDown(ConfigEntry<KeyCode> k) => k.Value != KeyCode.None && Input.GetKeyDown(k.Value);
    }
}
