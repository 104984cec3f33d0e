/*
 * Provides the hammer-menu piece that stands for a whole storage rack: a template object whose
 * children are the snap points and ghost holograms of a layout generated from the configured
 * design. Register adds the template to the hammer's piece table or removes it as the mod is
 * switched on or off, and Rebuild refreshes its children, icon, description and preview. Harmony
 * patches keep the piece registered and known, block clicks around the design window, and turn
 * placing it into laying down a Blueprint through Blueprints.Add. PickUp goes the other way: it
 * loads a blueprint's design back into the piece and removes that blueprint.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CustomStorage
{
    /// <summary>
    /// The rack you build in the hammer menu. It goes down as a blueprint, the pieces are built
    /// from it afterwards.
    /// </summary>
    internal static class BlueprintPiece
    {
        /// <summary>
        /// Also added to the local player's known recipes, so the piece is offered without being
        /// learned.
        /// </summary>
        internal const string PieceName = "Storage Rack";

        /// <summary>
        /// Template hangs under an inactive holder kept across scene loads, so it stays out of the
        /// live world while the hammer uses it as a prefab.
        /// </summary>
        internal static GameObject Template;
        internal static Piece TemplatePiece;
        /// <summary>
        /// Layout behind the template right now; PlacePatch lays out exactly this one.
        /// </summary>
        internal static Layout.Result Current;

        private static GameObject _holder;
        private static bool _dirty;
        /// <summary>
        /// Unscaled time before which RebuildIfDirty waits.
        /// </summary>
        private static float _nextRebuild;

        /// <summary>
        /// Builds the template once; later calls return at once while Template exists.
        /// </summary>
        private static void EnsureTemplate()
        {
            if (Template != null) return;

            _holder = new GameObject("CyroFen_Templates");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            Template = new GameObject("BrilaraStorageRackBlueprint");
            Template.transform.SetParent(_holder.transform, false);

            TemplatePiece = Template.AddComponent<Piece>();
            TemplatePiece.m_name = PieceName;
            TemplatePiece.m_category = Piece.PieceCategory.Furniture;
            TemplatePiece.m_enabled = true;
            TemplatePiece.m_resources = new Piece.Requirement[0];  // free, the real pieces carry the cost
            TemplatePiece.m_allowedInDungeons = true;
            TemplatePiece.m_canRotate = true;
            TemplatePiece.m_clipEverything = true;
        }

        /// <summary>
        /// Keeps the piece in the hammer's piece table, as long as the mod is on.
        /// </summary>
        internal static void Register()
        {
            // Returns quietly while the hammer table doesn't exist yet; the ObjectDB and
            // piece-list patches call it again.
            PieceTable hammer = Layout.HammerTable();
            if (hammer == null) return;

            EnsureTemplate();
            // Adds only when missing and removes only when present, so repeated calls never create
            // a duplicate entry.
            bool present = hammer.m_pieces.Contains(Template);
            if (Plugin.ModEnabled.Value && !present)
            {
                hammer.m_pieces.Add(Template);
                // A fresh entry gets its layout and children right away.
                Rebuild();
            }
            else if (!Plugin.ModEnabled.Value && present)
            {
                hammer.m_pieces.Remove(Template);
            }
        }

        /// <summary>
        /// Marks the layout stale; the rebuild itself waits for RebuildIfDirty.
        /// </summary>
        internal static void MarkDirty() => _dirty = true;

        /// <summary>
        /// Allows at most one rebuild per 0.08 s of unscaled time. A change made during the wait
        /// stays flagged and is picked up on a later call.
        /// </summary>
        internal static void RebuildIfDirty()
        {
            if (!_dirty || Time.unscaledTime < _nextRebuild) return;
            _dirty = false;
            _nextRebuild = Time.unscaledTime + 0.08f;
            Rebuild();
        }

        internal static void Rebuild()
        {
            // Skips until both the template and the hammer table exist.
            if (Template == null || Layout.HammerTable() == null) return;

            Current = Layout.Generate(Design.FromConfig());
            CurrentCosts = Layout.Costs(Current.Parts);

            // Goes back to front with DestroyImmediate, so the old children are gone before new
            // ones are added and removals don't shift the indexes still to visit.
            for (int i = Template.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(Template.transform.GetChild(i).gameObject);

            for (int i = 0; i < Current.Snaps.Count; i++)
            {
                // Uses the layout's snap names while they last, otherwise numbers from 1: the
                // fourth snap without a name becomes "Corner 4".
                GameObject sp = new GameObject(i < Current.SnapNames.Count ? Current.SnapNames[i] : "Corner " + (i + 1))
                {
                    tag = "snappoint",
                };
                sp.transform.SetParent(Template.transform, false);
                sp.transform.localPosition = Current.Snaps[i];
            }

            foreach (Part p in Current.Parts)
            {
                GameObject prefab = PrefabFor(p.Prefab);
                // Parts without a known prefab get no hologram here but stay in Current, so the
                // blueprint still lists them.
                if (prefab == null) continue;

                GameObject go = new GameObject(p.Prefab);
                go.transform.SetParent(Template.transform, false);
                go.transform.localPosition = p.Pos;
                go.transform.localRotation = Quaternion.Euler(0f, p.Yaw, 0f);
                Visuals.AddHologram(prefab, go.transform, Visuals.Look.Ghost);
            }

            // The icon follows the chosen chest; without a chest the previous icon stays.
            if (Current.Chest != null) TemplatePiece.m_icon = Current.Chest.GetComponent<Piece>().m_icon;
            TemplatePiece.m_description = "Design a perfectly spaced storage rack, then lay it down as a blueprint and hit it with the hammer to build it.";
            Preview.Rebuild(Current);

            Player player = Player.m_localPlayer;
            // While the player holds this piece, the placement ghost is rebuilt so it shows the
            // new children.
            if (player != null && player.InPlaceMode() && player.GetSelectedPiece() == TemplatePiece)
                player.SetupPlacementGhost();
        }

        internal static string ChestName(Layout.Result r)
        {
            // Localized name of the chest piece, or "?" when there is no layout or no chest.
            return r != null && r.Chest != null ? Localization.instance.Localize(r.Chest.GetComponent<Piece>().m_name) : "?";
        }

        /// <summary>
        /// Example: 3 columns, 2 rows, 1 deep and a size of 4 x 2 x 1.5 begins "3 wide x 2 high x 1
        /// deep" and ends "(4 x 2 x 1.5 m)". The pattern text appears only when it isn't AllSame,
        /// and the size only when its width is above zero.
        /// </summary>
        internal static string Describe(Layout.Result r)
        {
            if (r == null || r.Design == null) return "";
            Design d = r.Design;
            string text = $"{d.Cols} wide x {d.Rows} high x {d.Depth} deep, {ChestName(r)}, facing {d.Facing}";
            if (d.Pattern != FacingPattern.AllSame) text += $" ({d.Pattern} sideways)";
            text += $", frame: {d.Frame}";
            if (r.Size.x > 0f) text += $" ({r.Size.x:0.#} x {r.Size.y:0.#} x {r.Size.z:0.#} m)";
            return text;
        }

        internal static GameObject PrefabFor(string name)
        {
            // Looks in the network scene's registry first, then in the hammer's pieces by exact
            // name; returns null when neither has it.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab != null) return prefab;

            PieceTable hammer = Layout.HammerTable();
            if (hammer == null) return null;
            foreach (GameObject go in hammer.m_pieces)
                if (go != null && go.name == name) return go;
            return null;
        }

        /// <summary>
        /// True only while the player is in placement mode with this piece selected.
        /// </summary>
        internal static bool Selected(Player p) =>
            p != null && TemplatePiece != null && p.InPlaceMode() && p.GetSelectedPiece() == TemplatePiece;
        
        /// <summary>
        /// Takes a laid out blueprint back into the player's hand, so it can be moved before it
        /// goes down again. The blueprint itself is removed.
        /// </summary>
        internal static bool PickUp(Player p, Blueprint bp)
        {
            // Returns false without changing anything when the player, blueprint, build pieces or
            // template is missing.
            if (p == null || bp == null || p.m_buildPieces == null || TemplatePiece == null) return false;

            // the hammer piece takes on the blueprint's design
            Design design = Design.Parse(bp.Design);
            // When Parse gives null, the config is left as it is.
            if (design != null) design.ApplyToConfig();
            Rebuild();

            // Refreshing the list runs KnownPatch first, which keeps the piece registered before
            // its index is looked up.
            p.UpdateAvailablePiecesList();
            // If the piece can't be found, the blueprint stays where it is.
            if (!p.m_buildPieces.GetPieceIndex(TemplatePiece, out Vector2Int at, out Piece.PieceCategory cat)) return false;

            Blueprints.Remove(bp.Id, broadcast: true);
            p.m_buildPieces.SetCategory(cat);
            p.m_buildPieces.SetSelected(at);
            // Example: a yaw of 90 gives 4 steps, and 350 gives 15.6, which rounds to 16, a full
            // turn.
            p.m_placeRotation = Mathf.RoundToInt(bp.Rot.eulerAngles.y / 22.5f);  // PlacePiece snaps to 22.5 degrees
            p.SetupPlacementGhost();
            p.Message(MessageHud.MessageType.Center, "Aim to move it, scroll to rotate, click to place");
            return true;
        }

        /// <summary>
        /// Clicks while the design window is open, or just after it closed, don't place anything.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class TryPlacePatch
        {
            private static bool Prefix(Piece piece, ref bool __result)
            {
                // Every other piece goes through the original method unchanged.
                if (piece == null || piece != TemplatePiece) return true;
                // A click within 0.4 s of the window closing counts as part of using the window;
                // returning false skips the original and reports that nothing was placed.
                if (DesignWindow.IsOpen || Time.unscaledTime - DesignWindow.ClosedAt <= 0.4f)
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Placing the rack lays down a blueprint of it at that spot instead, the pieces
        /// themselves get built from it with the hammer afterwards.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class PlacePatch
        {
            private static bool Prefix(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
            {
                // Returning false for the template means the original never places it, whether or
                // not a blueprint is made.
                if (piece == null || piece != TemplatePiece) return true;

                // A missing or empty layout lays out nothing and shows the layout's warning.
                if (Current == null || Current.Parts.Count == 0)
                {
                    __instance.Message(MessageHud.MessageType.Center, "Can't lay out this rack: " + (Current?.Warning ?? "no layout"));
                    return false;
                }

                // A null rack id makes the blueprint start a new rack under its own id.
                Blueprints.Add(Blueprint.FromLayout(Current, pos, rot, null), broadcast: true);
                __instance.Message(MessageHud.MessageType.Center, "Blueprint laid out - hit the pieces with your hammer to build");
                return false;
            }
        }

        /// <summary>
        /// The hammer table gets the piece again whenever the object database is set up or copied.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwakePatch
        {
            private static void Postfix() => Register();
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDBCopyPatch
        {
            private static void Postfix() => Register();
        }

        [HarmonyPatch(typeof(Player), "UpdateAvailablePiecesList")]
        private static class KnownPatch
        {
            private static void Prefix(Player __instance)
            {
                // Runs only for the local player and only while the mod is on; Register also
                // re-adds the piece if the hammer table has lost it.
                if (__instance != Player.m_localPlayer || !Plugin.ModEnabled.Value) return;
                Register();
                // Added before the original builds the list, so the piece counts as known.
                __instance.m_knownRecipes.Add(PieceName);
            }
        }

        /// <summary>
        /// Material totals of Current's parts from Layout.Costs, replaced on every Rebuild.
        /// </summary>
        internal static Dictionary<string, int> CurrentCosts = new Dictionary<string, int>();
    }
}
