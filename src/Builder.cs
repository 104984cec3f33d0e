/*
 * Lets the local player's hammer work on blueprints. A Harmony prefix on Player.UpdatePlacement
 * runs each placement update: it finds the nearest unbuilt part under the view ray, caches a hint
 * string from Check, and on an attack press builds that part or every buildable part through
 * BuildOne. BuildOne runs all its checks before taking anything. It then takes materials from the
 * inventory first and nearby storage second, places the piece with Racks.Pending set, and moves
 * items out of overlapping obsolete pieces. Last, it updates the blueprint's built state and open
 * tier. Design copies a chest wall layout to and from the plugin config and to and from a
 * versioned comma-separated string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CustomStorage
{
    /// <summary>
    /// Hammer interaction with blueprints: finds the unbuilt part under the
    /// crosshair, shows what it needs, and builds it (or everything buildable)
    /// on a hit.
    /// </summary>
    static class Builder
    {
        /// <summary>
        /// Shared target state, read by the hint code. UpdateTarget sets it each placement update,
        /// and the prefix clears it when the hammer is not in use; TargetPart is -1 when there is
        /// no target.
        /// </summary>
        internal static Blueprint TargetBp;
        internal static int       TargetPart = -1;
        /// <summary>
        /// Copies of the cached _canBuild and _info, so the hint can read them without running
        /// Check every frame.
        /// </summary>
        internal static bool TargetCanBuild;
        internal static string TargetInfo;
        /// <summary>The rack the crosshair is on, for the hint's upgrade line.</summary>
        internal static RackInfo AimedRack;

        /// <summary>
        /// True only for the local player in place mode with this mod's hammer table active, while
        /// BlueprintPiece.Selected reports false.
        /// </summary>
        static bool HammerOut(Player p)
        {
            return p != null && p == Player.m_localPlayer && Plugin.ModEnabled.Value
                && p.InPlaceMode() && p.m_buildPieces != null && p.m_buildPieces == Layout.HammerTable()
                && !BlueprintPiece.Selected(p);
        }

        /// <summary>
        /// Blueprint Id waiting for a second middle-click, which counts only until _confirmUntil;
        /// _nextAim and _nextInfo are throttle times.
        /// </summary>
        static string _confirmRemove;
        static float  _confirmUntil;
        static float  _nextAim;
        static float  _nextInfo;

        /// <summary>
        /// Leaves TargetCanBuild as it is; it is only meaningful while TargetBp is set.
        /// </summary>
        static void ClearTarget()
        {
            TargetBp = null; TargetPart = -1; TargetInfo = null;
        }

        /// <summary>
        /// The nearest unbuilt part whose box the view ray hits within placing
        /// reach of the player. Anything solid in front of it hides it.
        /// </summary>
        internal static bool FindPart(Player p, out Blueprint target, out int part)
        {
            target = null; part = -1;
            if (p == null || GameCamera.instance == null) return false;
            Vector3 origin = GameCamera.instance.transform.position;
            Vector3 dir = GameCamera.instance.transform.forward;
            // Reach is the player's place distance plus one metre.
            float maxDist = p.m_maxPlaceDistance + 1f;
            // Hits at 50 or more along the ray are ignored, and each closer hit lowers this bound.
            float best = 50f;
            foreach (Blueprint bp in Blueprints.All.Values)
            {
                if (bp.Root == null || bp.Built == null) continue;
                // Coarse cull: skip blueprints whose centre is beyond radius plus reach plus a 5 m
                // margin from the eye.
                if (Vector3.Distance(p.m_eye.position, bp.Pos) > bp.Radius + maxDist + 5f) continue;
                for (int i = 0; i < bp.Parts.Count; i++)
                {
                    if (bp.Built[i]) continue;
                    GameObject prefab = BlueprintPiece.PrefabFor(bp.Parts[i].Prefab);
                    if (prefab == null) continue;
                    // The box test runs on the prefab's bounds placed at the part's world pose;
                    // dist is measured along the camera's forward vector from the camera.
                    if (!RayHitsBox(origin, dir, bp.WorldPos(i), bp.WorldRot(i),
                            Visuals.GetBounds(prefab), out float dist)) continue;
                    if (dist >= best) continue;
                    // The camera can sit behind the player, so reach is measured from the eye to
                    // the hit point rather than from the camera.
                    if (Vector3.Distance(p.m_eye.position, origin + dir * dist) > maxDist) continue;
                    best = dist; target = bp; part = i;
                }
            }
            if (target == null) return false;
            // Occlusion test up to the part's distance. A hit counts only if it is more than 0.05
            // closer, so geometry at the part's own surface does not hide it.
            if (Physics.Raycast(origin, dir, out RaycastHit hit, best, p.m_placeRayMask) && hit.distance < best - 0.05f)
            { target = null; part = -1; return false; }
            return true;
        }

        /// <summary>
        /// Check counts nearby storage, so it runs only when the target changes, every 0.25 s, or
        /// after Finish has nulled _info. In between, the cached result is copied out.
        /// </summary>
        static void UpdateTarget(Player p)
        {
            Blueprint was = TargetBp;
            int wasPart = TargetPart;
            ClearTarget();
            // ClearTarget runs first, so a miss leaves TargetBp null and TargetPart -1.
            if (!FindPart(p, out TargetBp, out TargetPart))
                return;
            bool look = TargetBp != was || TargetPart != wasPart || Time.time >= _nextInfo || _info == null;
            if (look)
            {
                _nextInfo = Time.time + 0.25f;
                _canBuild = Check(p, TargetBp, TargetPart, out _info);
            }
            TargetCanBuild = _canBuild;
            TargetInfo = _info;
        }

        /// <summary>Slab method on the part box in its own frame.</summary>
        static bool RayHitsBox(Vector3 o, Vector3 d, Vector3 pos, Quaternion rot, Bounds b, out float t)
        {
            // Moves the ray into the box's own frame, where the bounds are axis-aligned.
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 lo = inv * (o - pos);
            Vector3 ld = inv * d;
            // t0 starts at 0, so hits behind the origin are cut off, and a ray starting inside the
            // box reports t = 0.
            float t0 = 0f, t1 = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                // A ray parallel to this axis can only hit if its origin already lies between the
                // two slab planes.
                if (Mathf.Abs(ld[i]) < 1e-6f)
                {
                    if (lo[i] < b.min[i] || lo[i] > b.max[i]) { t = 0f; return false; }
                    continue;
                }
                // Entry and exit distances for this slab, swapped when the direction is negative.
                // Example: lo = -2, ld = 1, box -0.5..0.5 gives a = 1.5 and c = 2.5.
                float a = (b.min[i] - lo[i]) / ld[i], c = (b.max[i] - lo[i]) / ld[i];
                if (a > c) { float s = a; a = c; c = s; }
                t0 = Mathf.Max(t0, a);
                t1 = Mathf.Min(t1, c);
                // Disjoint slab intervals mean the ray misses the box.
                if (t0 > t1) { t = 0f; return false; }
            }
            t = t0;
            return true;
        }

        /// <summary>
        /// Costs nothing when the player has no placement cost or the piece's free-build global key
        /// is set.
        /// </summary>
        static bool Free(Player p, Piece piece)
        {
            return p.m_noPlacementCost || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        }

        /// <summary>
        /// Inventory count, plus the count in storage within StorageRange when UseNearbyChests is
        /// on.
        /// </summary>
        internal static int Have(Player p, string itemName)
        {
            int n = p.GetInventory().CountItems(itemName);
            if (Plugin.UseNearbyChests.Value)
                n += Storage.Count(itemName, p.transform.position, Plugin.StorageRange.Value);
            return n;
        }

        /// <summary>
        /// Builds the hint text and returns whether the part can be built. It repeats BuildOne's
        /// lock, station and material checks, but not its access or stamina checks.
        /// </summary>
        static bool Check(Player p, Blueprint bp, int i, out string info)
        {
            GameObject prefab = BlueprintPiece.PrefabFor(bp.Parts[i].Prefab);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) { info = "Unknown piece " + bp.Parts[i].Prefab; return false; }

            StringBuilder sb = new StringBuilder();
            sb.Append("<b>").Append(Localization.instance.Localize(piece.m_name)).Append("</b>  ")
              .Append(string.Format("<color=#9ad>({0}/{1} built)</color>\n", bp.BuiltCount, bp.Parts.Count));
            bool ok = true;

            if (!bp.Buildable(i)) { sb.Append("<color=#f88>Build the pieces under it first</color>\n"); ok = false; }
            // The station is looked for around the part's world position, and the check is skipped
            // entirely when the NoWorkbench global key is set.
            if (piece.m_craftingStation != null && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)
                && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, bp.WorldPos(i)) == null)
            { sb.Append("<color=#f88>Needs a ").Append(Localization.instance.Localize(piece.m_craftingStation.m_name)).Append(" nearby</color>\n"); ok = false; }

            if (Free(p, piece))
                sb.Append("<color=#8f8>Free</color>\n");
            else foreach (Piece.Requirement r in piece.m_resources)
            {
                // Null or zero-amount requirements are skipped, here and in BuildOne.
                if (r.m_resItem == null || r.m_amount <= 0) continue;
                string n = r.m_resItem.m_itemData.m_shared.m_name;
                int have = Have(p, n);
                // A shortage turns the line red and makes the result false. Example: needs 10,
                // have 6 gives a red "10  (have 6)".
                bool full = have >= r.m_amount;
                if (!full) ok = false;
                sb.Append(full ? "<color=#ddd>" : "<color=#f88>")
                  .Append(Localization.instance.Localize(n)).Append(string.Format(" {0}  (have {1})</color>\n", r.m_amount, have));
            }

            // Key hints; a bind set to KeyCode.None is left out.
            sb.Append("\n[<color=#fd4>Hit</color>] build");
            if (Plugin.UpgradeKey.Value != KeyCode.None)
                sb.Append(string.Format("   [<color=#fd4>{0}</color>] redesign", Plugin.UpgradeKey.Value));
            if (Plugin.BuildAllKey.Value != KeyCode.None)
                sb.Append(string.Format("   [<color=#fd4>{0} + Hit</color>] build all you can", Plugin.BuildAllKey.Value));
            sb.Append("   [<color=#fd4>Middle-click</color>] remove blueprint");
            info = sb.ToString();
            return ok;
        }

        /// <summary>
        /// Error covers an already built part or an unusable prefab, and Explain shows no message
        /// for it.
        /// </summary>
        enum Result { Built, Locked, NoStation, NoMaterials, NoAccess, NoStamina, Error }

        /// <summary>
        /// Every check comes before any material is removed, so a failed build costs nothing.
        /// </summary>
        static Result BuildOne(Player p, Blueprint bp, int i, bool animate)
        {
            if (bp.Built[i]) return Result.Error;
            if (!bp.Buildable(i)) return Result.Locked;
            GameObject prefab = BlueprintPiece.PrefabFor(bp.Parts[i].Prefab);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || prefab.GetComponent<ZNetView>() == null) return Result.Error;

            Vector3 pos = bp.WorldPos(i);
            Quaternion rot = bp.WorldRot(i);
            if (!PrivateArea.CheckAccess(pos, 0f, true, false))
                return Result.NoAccess;

            if (piece.m_craftingStation != null && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)
                && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, pos) == null)
                return Result.NoStation;
            ItemDrop.ItemData tool = p.GetRightItem();
            // Stamina is checked against the held tool's attack stamina, but the charge after
            // placing uses GetBuildStamina.
            if (tool != null && !p.HaveStamina(tool.m_shared.m_attack.m_attackStamina)) return Result.NoStamina;

            if (!Free(p, piece))
            {
                // First pass only verifies all requirements, so a shortage in one never leaves
                // others half taken.
                foreach (Piece.Requirement r in piece.m_resources)
                    if (r.m_resItem != null && r.m_amount > 0
                     && Have(p, r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
                        return Result.NoMaterials;
                Inventory inv = p.GetInventory();
                foreach (Piece.Requirement r in piece.m_resources)
                {
                    if (r.m_resItem == null || r.m_amount <= 0) continue;
                    string n = r.m_resItem.m_itemData.m_shared.m_name;
                    // Inventory first, remainder from storage. Example: needs 10, inventory holds
                    // 6, so 6 come from the inventory and 4 from storage in range.
                    int fromInv = Mathf.Min(r.m_amount, inv.CountItems(n));
                    if (fromInv > 0) inv.RemoveItem(n, fromInv);
                    int rest = r.m_amount - fromInv;
                    if (rest > 0)
                        Storage.Remove(n, rest, p.transform.position, Plugin.StorageRange.Value);
                }
            }

            // Pending is set only for the duration of PlacePiece and is reset in finally even if
            // it throws. LastPlaced is nulled first so an earlier placement's piece is not read as
            // this part's.
            Racks.Pending = bp;
            Racks.LastPlaced = null;
            // animate is false for every part after the first one in a build-all run.
            try { p.PlacePiece(piece, pos, rot, animate, false); }
            finally { Racks.Pending = null; }
            Piece made = Racks.LastPlaced;
            ReplaceOld(p, bp, i, made);
            bp.BuiltHereLast = true;
            // Charges stamina, tool durability, build skill and the builds stat for each part
            // placed.
            p.UseStamina(p.GetBuildStamina());
            if (tool != null && tool.m_shared.m_useDurability)
                tool.m_durability -= p.GetPlaceDurability(tool) * Game.m_durabilityRate;
            if (p.m_buildPieces != null && p.m_buildPieces.m_skill != Skills.SkillType.None)
                p.RaiseSkill(p.m_buildPieces.m_skill, 1f);
            Game.instance.IncrementPlayerStat(PlayerStatType.Builds, 1f);

            // State changes come after placement: the part is marked built, its piece is kept, and
            // the tier is recalculated.
            bp.Built[i] = true;
            bp.PartPiece[i] = made;
            bp.BuiltCount++;
            RecalcTier(bp);
            return Result.Built;
        }

        /// <summary>
        /// Blueprint rebuilt over older pieces: move their items into the new
        /// piece, remove the old one.
        /// </summary>
        static void ReplaceOld(Player p, Blueprint bp, int i, Piece placed)
        {
            if (bp.Obsolete.Count == 0) return;
            Part part = bp.Parts[i];
            GameObject prefab = BlueprintPiece.PrefabFor(part.Prefab);
            if (prefab == null) return;
            Bounds newB = Layout.Rotate(Visuals.GetBounds(prefab), part.Yaw);
            newB.center += part.Pos;
            newB.Expand(-0.06f);
            Quaternion inv = Quaternion.Inverse(bp.Rot);
            List<Container> destinations = new List<Container>();
            // The new piece's container comes first in the destination list, then the containers
            // of the other built parts.
            Container mine = placed != null ? placed.GetComponentInChildren<Container>() : null;
            if (mine != null) destinations.Add(mine);
            destinations.AddRange(bp.PartPiece.Where(x => x != null)
                .Select(x => x.GetComponentInChildren<Container>())
                .Where(c => c != null && c != mine));
            // Iterates over a copy, because Obsolete is changed inside the loop.
            foreach (Piece old in bp.Obsolete.ToList())
            {
                // Destroyed objects compare equal to null and are dropped from the list.
                if (old == null) { bp.Obsolete.Remove(old); continue; }
                GameObject op = BlueprintPiece.PrefabFor(Visuals.PrefabName(old.gameObject));
                // Falls back to the old object's own bounds when its prefab cannot be resolved.
                if (op == null) op = old.gameObject;
                Bounds b = Layout.Rotate(Visuals.GetBounds(op), (inv * old.transform.rotation).eulerAngles.y);
                b.center += inv * (old.transform.position - bp.Pos);
                b.Expand(-0.06f);
                if (!newB.Intersects(b)) continue;

                Racks.MoveItems(old.GetComponentInChildren<Container>(), destinations, p);
                Racks.RemovePiece(old);
                bp.Obsolete.Remove(old);
            }
        }

        /// <summary>
        /// Lowest tier among unbuilt blocking parts, or int.MaxValue when none remain.
        /// </summary>
        static void RecalcTier(Blueprint bp)
        {
            bp.MinOpenTier = int.MaxValue;
            for (int k = 0; k < bp.Parts.Count; k++)
                if (!bp.Built[k] && bp.Parts[k].Blocking)
                    bp.MinOpenTier = Mathf.Min(bp.MinOpenTier, bp.Parts[k].Tier);
        }

        /// <summary>
        /// The $ strings are game localization tokens; Built and Error return null, so no message
        /// is shown.
        /// </summary>
        static string Explain(Result r)
        {
            switch (r)
            {
                case Result.Locked:      return "Build the pieces under it first";
                case Result.NoStation:   return "$msg_missingstation";
                case Result.NoMaterials: return "$msg_missingrequirement";
                case Result.NoAccess:    return "$msg_privatezone";
                case Result.NoStamina:   return "$hud_notenoughstamina";
                default: return null;
            }
        }

        static void Hit(Player p, bool all)
        {
            Blueprint bp = TargetBp;
            int target = TargetPart;
            // Setting this makes the prefix's place-delay check space out the next hit.
            p.m_lastToolUseTime = Time.time;

            if (!all)
            {
                Result r = BuildOne(p, bp, target, true);
                if (r != Result.Built && Explain(r) != null)
                    p.Message(MessageHud.MessageType.Center, Explain(r));
                Finish(bp);
                return;
            }

            // Build All: each pass takes what is buildable now, lowest tier
            // first, then nearest to the aimed part, and passes repeat while
            // they keep building. Running out of stamina stops it.
            int built = 0;
            Result last = Result.Locked;
            // Each pass snapshots the buildable list with ToList. A build can make more parts
            // buildable for the next pass, and the loop ends after a pass that builds nothing.
            for (bool again = true; again; )
            {
                again = false;
                foreach (int i in Enumerable.Range(0, bp.Parts.Count).Where(bp.Buildable)
                        .OrderBy(i => bp.Parts[i].Tier)
                        .ThenBy(i => (bp.WorldPos(i) - bp.WorldPos(target)).sqrMagnitude)
                        .ToList())
                {
                    // Only the first build animates. A failure other than stamina skips that part
                    // and the pass goes on; last holds the final result for the message.
                    last = BuildOne(p, bp, i, built == 0);
                    if (last == Result.Built) { built++; again = true; }
                    else if (last == Result.NoStamina) { again = false; break; }
                }
            }
            // Example: three parts built shows "Built 3 pieces"; with none built, the reason of
            // the last attempt is shown.
            if (built > 0)
                p.Message(MessageHud.MessageType.Center, string.Format("Built {0} piece{1}", built, built == 1 ? "" : "s"));
            else if (Explain(last) != null)
                p.Message(MessageHud.MessageType.Center, Explain(last));
            Finish(bp);
        }

        /// <summary>
        /// Delays the blueprint's next refresh by 0.5 s and nulls _info, so Check runs on the next
        /// update.
        /// </summary>
        static void Finish(Blueprint bp)
        {
            bp.NextRefresh = Time.time + 0.5f;
            _info = null;
        }

        static string _info;
        static bool _canBuild;

        // -- Placement patch ------------------------------------------------

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        static class UpdatePlacementPatch
        {
            /// <summary>
            /// Returning true lets the game's UpdatePlacement run; returning false skips it for
            /// this update, so a handled press does not also act as a normal placement.
            /// </summary>
            static bool Prefix(Player __instance, bool takeInput)
            {
                if (!HammerOut(__instance) || !takeInput || Hud.IsPieceSelectionVisible() || Plugin.TypingOrMenu())
                {
                    // Only the local player's updates clear the shared target, so other players'
                    // updates leave it alone.
                    if (__instance == Player.m_localPlayer) { ClearTarget(); AimedRack = null; }
                    return true;
                }

                UpdateTarget(__instance);
                if (TargetBp == null)
                {
                    // With no blueprint targeted, the aimed rack is looked up at most every 0.2 s.
                    if (Time.time >= _nextAim) { _nextAim = Time.time + 0.2f;
                        AimedRack = Racks.Aimed(__instance); }
                    return true;
                }
                AimedRack = null;

                // Remove-blueprint bind.
                if (Plugin.RemoveBlueprintKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.RemoveBlueprintKey.Value))
                {
                    // The dedicated bind removes the blueprint at once, without the middle-click
                    // confirmation.
                    Blueprints.Remove(TargetBp.Id, true);
                    __instance.Message(MessageHud.MessageType.Center, "Blueprint removed");
                    ClearTarget();
                    return false;
                }

                // Middle mouse ("Remove") removes the blueprint; a second press
                // within three seconds confirms it.
                if (!ZInput.IsGamepadActive() && ZInput.GetButtonUp("Remove") || ZInput.GetButtonUp("JoyRemove"))
                {
                    // Holding AltPlace skips this branch, and the press goes to the checks below.
                    if (!ZInput.GetButton("AltPlace") && !ZInput.GetButton("JoyAltKeys"))
                    {
                        // A second press on the same blueprint within 3 s removes it; any other
                        // press starts a new 3 s window for the current target.
                        if (_confirmRemove == TargetBp.Id && Time.time < _confirmUntil)
                        {
                            Blueprints.Remove(TargetBp.Id, true);
                            __instance.Message(MessageHud.MessageType.Center, "Blueprint removed");
                            _confirmRemove = null;
                            ClearTarget();
                        }
                        else
                        {
                            _confirmRemove = TargetBp.Id;
                            _confirmUntil = Time.time + 3f;
                            __instance.Message(MessageHud.MessageType.Center, "Middle-click again to remove this blueprint (built pieces stay)");
                        }
                        // Reset to a long-past time whenever this branch handles the press.
                        __instance.m_removePressedTime = -9999f;
                        return false;
                    }
                }

                if ((ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace")))
                {
                    // Honours the radial menu and the player's place delay, using the
                    // m_lastToolUseTime set by Hit.
                    if (!Hud.InRadial() && Time.time - __instance.m_lastToolUseTime > __instance.m_placeDelay)
                    {
                        // Build-all needs its bind held while hitting, and is off when the bind is
                        // None.
                        bool all = Plugin.BuildAllKey.Value != KeyCode.None && Input.GetKey(Plugin.BuildAllKey.Value);
                        Hit(__instance, all);
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Hides the hammer's placement ghost while aimed at a blueprint.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        static class GhostPatch
        {
            /// <summary>
            /// Runs after the ghost update, so the ghost stays hidden for as long as a blueprint
            /// part is targeted.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer && TargetBp != null && __instance.m_placementGhost != null)
                    __instance.m_placementGhost.SetActive(false);
            }
        }
    }

    /// <summary>Description of a chest wall layout, kept as a string.</summary>
    sealed class Design
    {
        /// <summary>
        /// Layout values, copied one to one to and from the plugin config entries of the same
        /// meaning.
        /// </summary>
        public ChestType Chest;
        public int Cols, Rows, Depth;
        public FrameStyle Frame;
        public bool Dividers;
        public float SideGap, TopGap, DepthGap;
        public ChestFacing Facing;
        public FacingPattern Pattern;

        /// <summary>
        /// FromConfig and ApplyToConfig cover the same eleven values, so a round trip through the
        /// config keeps the design.
        /// </summary>
        internal static Design FromConfig()
        {
            return new Design
            {
                Chest = Plugin.Chest.Value, Cols = Plugin.Columns.Value, Rows = Plugin.Rows.Value, Depth = Plugin.Depth.Value,
                Frame = Plugin.Frame.Value, Dividers = Plugin.Dividers.Value,
                SideGap = Plugin.SideGap.Value, TopGap = Plugin.TopGap.Value, DepthGap = Plugin.DepthGap.Value,
                Facing = Plugin.Facing.Value, Pattern = Plugin.Pattern.Value
            };
        }

        internal void ApplyToConfig()
        {
            Plugin.Chest.Value = Chest; Plugin.Columns.Value = Cols; Plugin.Rows.Value = Rows; Plugin.Depth.Value = Depth;
            Plugin.Frame.Value = Frame; Plugin.Dividers.Value = Dividers;
            Plugin.SideGap.Value = SideGap; Plugin.TopGap.Value = TopGap; Plugin.DepthGap.Value = DepthGap;
            Plugin.Facing.Value = Facing; Plugin.Pattern.Value = Pattern;
        }

        /// <summary>
        /// Version tag "2" comes first and DepthGap is appended last, after the version-1 fields.
        /// Numbers use the invariant culture, so decimals are written with '.' and do not clash
        /// with the comma separator.
        /// </summary>
        public string Serialize()
        {
            return string.Join(",",
                "2", Chest.ToString(), Cols.ToString(CultureInfo.InvariantCulture),
                Rows.ToString(CultureInfo.InvariantCulture), Depth.ToString(CultureInfo.InvariantCulture), Frame.ToString(),
                Dividers ? "1" : "0", SideGap.ToString(CultureInfo.InvariantCulture),
                TopGap.ToString(CultureInfo.InvariantCulture), Facing.ToString(), Pattern.ToString(),
                DepthGap.ToString(CultureInfo.InvariantCulture));
        }

        public static Design Parse(string s)
        {
            // Null or empty input gives null instead of a design.
            if (string.IsNullOrEmpty(s)) return null;
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                string[] p = s.Split(new char[]{','});
                // Fewer than 11 fields or an unknown version tag gives null.
                if (p.Length < 11 || (p[0] != "1" && p[0] != "2")) return null;
                // Enum names must match exactly; any parse error falls into the catch and returns
                // null. DepthGap is read only from a version "2" string with a twelfth field,
                // otherwise it is 0.1. Example: "1,...,Pattern" gives 0.1, and "2,...,0.15" gives
                // 0.15.
                return new Design
                {
                    Chest = (ChestType)Enum.Parse(typeof(ChestType), p[1]),
                    Cols = int.Parse(p[2], inv), Rows = int.Parse(p[3], inv), Depth = int.Parse(p[4], inv),
                    Frame = (FrameStyle)Enum.Parse(typeof(FrameStyle), p[5]),
                    Dividers = p[6] == "1", SideGap = float.Parse(p[7], inv), TopGap = float.Parse(p[8], inv),
                    Facing = (ChestFacing)Enum.Parse(typeof(ChestFacing), p[9]),
                    Pattern = (FacingPattern)Enum.Parse(typeof(FacingPattern), p[10]),
                    DepthGap = p[0] == "2" && p.Length > 11 ? float.Parse(p[11], inv) : 0.1f
                };
            }
            catch { return null; }
        }
    }
}
