/*
 * Keeps the laid-out storage rack blueprints of the current world. Each one is saved as a base64
 * line in a per-world file under the config folder and shared with other players through three
 * routed RPCs. Tick shows each blueprint as holograms while the local player is in range, calls
 * Refresh twice a second to match parts against real pieces, and recolours the holograms. A
 * blueprint whose parts are all built is removed for everyone, and if its last part was built
 * here, its leftover pieces are tidied away. Removed ids are kept as tombstones, so a late
 * broadcast or an old reply can never bring a removed blueprint back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CustomStorage
{
    /// <summary>
    /// A layout that has been laid out but not built yet. Its parts open up for building once the
    /// blocking parts below them are in place.
    /// </summary>
    internal sealed class Blueprint
    {
        /// <summary>
        /// Unique key of the blueprint: a 32-digit hex GUID, also used in tombstones and in the
        /// hologram root's name.
        /// </summary>
        public string Id;
        /// <summary>
        /// Rack these parts belong to; Refresh counts unmatched placed pieces carrying this id as
        /// leftovers. It defaults to Id when no rack id is given or when version 1 data is read.
        /// </summary>
        public string RackId;
        /// <summary>
        /// World placement; part positions, part rotations and snap offsets are all local to Pos
        /// and Rot.
        /// </summary>
        public Vector3 Pos;
        public Quaternion Rot;
        /// <summary>
        /// Overall size taken from the layout; it stays zero when the blueprint is read from
        /// version 1 data.
        /// </summary>
        public Vector3 Size;
        public string Label;
        /// <summary>
        /// Serialized design, which PickUp parses back so the hammer piece takes this layout again;
        /// empty when the layout had no design.
        /// </summary>
        public string Design;
        public List<Part> Parts;
        /// <summary>
        /// Local offsets of the snap points that Show turns into tagged snappoint objects.
        /// </summary>
        public List<Vector3> Snaps = new List<Vector3>();

        // rebuilt every so often, not saved
        public GameObject Root;
        /// <summary>
        /// One hologram renderer list per part, at the same index as Parts; null while the
        /// blueprint is hidden.
        /// </summary>
        public List<Renderer>[] Renderers;
        public List<Transform> SnapTransforms;
        /// <summary>
        /// Per-part flags from the latest Refresh, allocated by Show and kept through Hide.
        /// </summary>
        public bool[] Built;
        /// <summary>
        /// Real piece matched to each part, or null; Tidy reads the new chests from these.
        /// </summary>
        public Piece[] PartPiece;
        /// <summary>
        /// Unmatched pieces tagged with this RackId, as found by the latest Refresh.
        /// </summary>
        public List<Piece> Obsolete = new List<Piece>();
        /// <summary>
        /// Lowest tier among unbuilt blocking parts, or int.MaxValue when there are none, so that
        /// every part opens.
        /// </summary>
        public int MinOpenTier;
        /// <summary>
        /// Hologram reach from Root: at least 1, otherwise the farthest part distance plus 2.
        /// </summary>
        public float Radius;
        /// <summary>
        /// Time.time after which Tick may run Refresh again.
        /// </summary>
        public float NextRefresh;
        public int BuiltCount;
        public bool BuiltHereLast;

        /// <summary>
        /// The part's local offset is rotated by Rot and then moved by Pos.
        /// </summary>
        public Vector3 WorldPos(int i) => Pos + Rot * Parts[i].Pos;
        /// <summary>
        /// Rot followed by the part's yaw around the up axis.
        /// </summary>
        public Quaternion WorldRot(int i) => Rot * Quaternion.Euler(0f, Parts[i].Yaw, 0f);
        /// <summary>
        /// A part is buildable when it is unbuilt and at or under MinOpenTier. Example: unbuilt
        /// blocking parts at tiers 1 and 2 give MinOpenTier 1, so parts of tiers 0 and 1 can be
        /// built and tier 2 waits.
        /// </summary>
        public bool Buildable(int i) => !Built[i] && Parts[i].Tier <= MinOpenTier;

        /// <summary>
        /// Each call gets a fresh id, and a null rackId starts a new rack under that id. Parts and
        /// snaps are copied into new lists, so regenerating the layout later doesn't touch the
        /// lists of a blueprint already laid out.
        /// </summary>
        internal static Blueprint FromLayout(Layout.Result r, Vector3 pos, Quaternion rot, string rackId)
        {
            string id = Guid.NewGuid().ToString("N");
            return new Blueprint
            {
                Id = id,
                RackId = rackId ?? id,
                Pos = pos,
                Rot = rot,
                Size = r.Size,
                Label = BlueprintPiece.Describe(r),
                Design = r.Design?.Serialize() ?? "",
                Parts = new List<Part>(r.Parts),
                Snaps = new List<Vector3>(r.Snaps),
            };
        }

        public void Write(ZPackage pkg)
        {
            // Format version, always 2 here; the field order below must match Read exactly.
            pkg.Write(2);
            pkg.Write(Id);
            pkg.Write(Pos);
            pkg.Write(Rot);
            pkg.Write(Label ?? "");
            pkg.Write(Parts.Count);
            foreach (Part p in Parts)
            {
                pkg.Write(p.Prefab);
                pkg.Write(p.Pos);
                pkg.Write(p.Yaw);
                pkg.Write(p.Tier);
                pkg.Write(p.Blocking);
            }
            // version 2 and up
            pkg.Write(RackId ?? Id);
            pkg.Write(Size);
            pkg.Write(Design ?? "");
            pkg.Write(Snaps.Count);
            foreach (Vector3 s in Snaps) pkg.Write(s);
        }

        public static Blueprint Read(ZPackage pkg)
        {
            // The version decides whether the rack id, size, design and snaps follow the parts.
            int version = pkg.ReadInt();
            var bp = new Blueprint
            {
                Id = pkg.ReadString(),
                Pos = pkg.ReadVector3(),
                Rot = pkg.ReadQuaternion(),
                Label = pkg.ReadString(),
                Parts = new List<Part>(),
            };
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                bp.Parts.Add(new Part
                {
                    Prefab = pkg.ReadString(),
                    Pos = pkg.ReadVector3(),
                    Yaw = pkg.ReadSingle(),
                    Tier = pkg.ReadInt(),
                    Blocking = pkg.ReadBool(),
                });
            }
            // Version 1 data carries no rack id, so each such blueprint is its own rack; Size
            // stays zero, Design null and Snaps empty.
            bp.RackId = bp.Id;
            if (version >= 2)
            {
                bp.RackId = pkg.ReadString();
                bp.Size = pkg.ReadVector3();
                bp.Design = pkg.ReadString();
                int snaps = pkg.ReadInt();
                for (int i = 0; i < snaps; i++) bp.Snaps.Add(pkg.ReadVector3());
            }
            return bp;
        }
    }

    internal static class Blueprints
    {
        /// <summary>
        /// Live blueprints by Id, read by Tick, by the snap-point patch and from outside.
        /// </summary>
        internal static readonly Dictionary<string, Blueprint> All = new Dictionary<string, Blueprint>();
        /// <summary>
        /// Tombstones: ids once removed. Add refuses them, and they are saved to the file and sent
        /// to players who ask.
        /// </summary>
        private static readonly HashSet<string> Removed = new HashSet<string>();
        /// <summary>
        /// Reused buffer for the piece search in Refresh, cleared on each call.
        /// </summary>
        private static readonly List<Piece> TempPieces = new List<Piece>();

        private const string RpcAdd = "CyroFen_Add";
        private const string RpcRemove = "CyroFen_Remove";
        private const string RpcRequest = "CyroFen_Request";

        /// <summary>
        /// True once Load has chosen a file for the current world, even when that file doesn't
        /// exist yet.
        /// </summary>
        internal static bool Loaded => _file != null;
        private static string _file;

        /// <summary>
        /// Builds the per-world file name from the seed name and the seed, with characters illegal
        /// in file names turned into underscores. For example, seed name "a/b" with seed 42 gives
        /// "a_b_42". Returns null before the world generator exists.
        /// </summary>
        private static string WorldKey()
        {
            World world = WorldGenerator.instance?.m_world;
            if (world == null) return null;
            string key = $"{world.m_seedName}_{world.m_seed}";
            foreach (char c in Path.GetInvalidFileNameChars()) key = key.Replace(c, '_');
            return key;
        }

        /// <summary>
        /// The same world keeps what is already in memory, while a different world first drops the
        /// old blueprints and tombstones. Lines starting with '-' are tombstones; the rest are
        /// base64 packages for Blueprint.Read. A read error stops at that line and keeps what was
        /// read before it.
        /// </summary>
        private static void Load()
        {
            string key = WorldKey();
            if (key == null) return;
            string file = Path.Combine(Paths.ConfigPath, "CyroFen", key + ".txt");
            if (file == _file) return; // already loaded for this world
            Unload();
            _file = file;
            if (!File.Exists(file)) return;

            try
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    if (line.StartsWith("-")) { Removed.Add(line.Substring(1).Trim()); continue; }

                    Blueprint bp = Blueprint.Read(new ZPackage(line.Trim()));
                    // A blueprint whose tombstone appeared on an earlier line is skipped.
                    if (Removed.Contains(bp.Id)) continue;
                    All[bp.Id] = bp;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't read blueprints: " + e.Message); }
        }

        /// <summary>
        /// Rewrites the whole file: one base64 line per live blueprint, then one '-'-prefixed line
        /// per tombstone. It does nothing until Load has picked a file, and errors are only logged.
        /// </summary>
        private static void Save()
        {
            if (_file == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                var lines = new List<string>();
                foreach (Blueprint bp in All.Values)
                {
                    var pkg = new ZPackage();
                    bp.Write(pkg);
                    lines.Add(pkg.GetBase64());
                }
                lines.AddRange(Removed.Select(id => "-" + id));
                File.WriteAllLines(_file, lines);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't save blueprints: " + e.Message); }
        }

        /// <summary>
        /// Destroys shown holograms before clearing, so no scene objects outlive their entries.
        /// </summary>
        internal static void Unload()
        {
            HideAll();
            All.Clear();
            Removed.Clear();
            _file = null;
        }

        /// <summary>
        /// Ignores null, tombstoned and already known ids, which turns echoes of its own broadcast
        /// and repeated replies into no-ops. Every real add is saved, and a broadcast sends the
        /// full package to every peer (target 0).
        /// </summary>
        internal static void Add(Blueprint bp, bool broadcast)
        {
            if (bp == null || Removed.Contains(bp.Id) || All.ContainsKey(bp.Id)) return;
            All[bp.Id] = bp;
            Save();

            if (broadcast && ZRoutedRpc.instance != null)
            {
                var pkg = new ZPackage();
                bp.Write(pkg);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcAdd, pkg);
            }
        }

        /// <summary>
        /// Hides and drops the blueprint if present, then records the tombstone, saving only when
        /// the id is new. The broadcast goes out even when the id was already removed.
        /// </summary>
        internal static void Remove(string id, bool broadcast)
        {
            if (All.TryGetValue(id, out Blueprint bp)) Hide(bp);
            All.Remove(id);
            if (Removed.Add(id)) Save();

            if (broadcast && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcRemove, id);
        }

        /// <summary>
        /// Received blueprints are ignored until this player's world is loaded; a package that
        /// fails to read is logged and dropped.
        /// </summary>
        private static void OnAdd(ZPackage pkg)
        {
            if (!Loaded) return;
            try { Add(Blueprint.Read(pkg), false); }
            catch (Exception e) { Plugin.Log.LogWarning("Bad blueprint from another player: " + e.Message); }
        }

        /// <summary>
        /// Answers a peer's request with every known blueprint and tombstone, addressed to that
        /// peer only; a player's own request is ignored.
        /// </summary>
        private static void OnRequest(long sender)
        {
            if (!Loaded || ZRoutedRpc.instance == null || sender == ZRoutedRpc.instance.m_id) return;
            foreach (Blueprint bp in All.Values)
            {
                var pkg = new ZPackage();
                bp.Write(pkg);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAdd, pkg);
            }
            foreach (string id in Removed) ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcRemove, id);
        }

        internal static void HideAll()
        {
            foreach (Blueprint bp in All.Values) Hide(bp);
        }

        /// <summary>
        /// Keeps Built and PartPiece, so the last match result survives until Show resets it.
        /// </summary>
        private static void Hide(Blueprint bp)
        {
            if (bp.Root != null) UnityEngine.Object.Destroy(bp.Root);
            bp.Root = null;
            bp.Renderers = null;
            bp.SnapTransforms = null;
        }

        /// <summary>
        /// Builds the hologram tree with one child per part at its local pose. Each child holds
        /// renderers from Visuals.AddHologram, or an empty list when no prefab is found, so the
        /// indexes still line up. Built and PartPiece start as unbuilt. Radius example: parts 0 m
        /// and 3 m from Pos give max(1, 2, 5) = 5.
        /// </summary>
        private static void Show(Blueprint bp)
        {
            bp.Root = new GameObject("StorageRackBlueprint_" + bp.Id);
            bp.Root.transform.SetPositionAndRotation(bp.Pos, bp.Rot);

            bp.Renderers = new List<Renderer>[bp.Parts.Count];
            bp.Built = new bool[bp.Parts.Count];
            bp.PartPiece = new Piece[bp.Parts.Count];
            bp.Radius = 1f;

            for (int i = 0; i < bp.Parts.Count; i++)
            {
                Part p = bp.Parts[i];
                bp.Radius = Mathf.Max(bp.Radius, p.Pos.magnitude + 2f);

                GameObject go = new GameObject(p.Prefab);
                go.transform.SetParent(bp.Root.transform, false);
                go.transform.localPosition = p.Pos;
                go.transform.localRotation = Quaternion.Euler(0f, p.Yaw, 0f);

                GameObject prefab = BlueprintPiece.PrefabFor(p.Prefab);
                bp.Renderers[i] = prefab != null ? Visuals.AddHologram(prefab, go.transform, Visuals.Look.Locked) : new List<Renderer>();
            }

            // the real snap points are what keeps the game lining new pieces up on the rack
            bp.SnapTransforms = new List<Transform>();
            foreach (Vector3 s in bp.Snaps)
            {
                GameObject sp = new GameObject("_snappoint") { tag = "snappoint" };
                sp.transform.SetParent(bp.Root.transform, false);
                sp.transform.localPosition = s;
                bp.SnapTransforms.Add(sp.transform);
            }

            // Zero makes the next check in Tick run Refresh right away.
            bp.NextRefresh = 0f;
        }

        /// <summary>
        /// Blueprints out of range, or all of them while the mod is off, are hidden. The rest are
        /// shown on demand, refreshed at most every half second and recoloured on every call.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (!Loaded || player == null) return;

            bool enabled = Plugin.ModEnabled.Value;
            float range = Plugin.ShowDistance.Value;
            List<Blueprint> done = null;

            foreach (Blueprint bp in All.Values)
            {
                // only shown within range while the mod is on
                bool show = enabled && Vector3.Distance(player.transform.position, bp.Pos) < range;
                if (!show)
                {
                    if (bp.Root != null) Hide(bp);
                    continue;
                }
                if (bp.Root == null) Show(bp);

                if (Time.time >= bp.NextRefresh)
                {
                    bp.NextRefresh = Time.time + 0.5f;
                    // Completed blueprints are collected rather than removed here, because Remove
                    // changes All while it is being enumerated.
                    if (Refresh(bp)) (done ?? (done = new List<Blueprint>())).Add(bp);
                }
                UpdateLooks(bp);
            }

            // finished racks drop their blueprint for everyone, and if the last part was built
            // here the leftover pieces of the rack get tidied away
            if (done != null)
                foreach (Blueprint bp in done)
                {
                    // Tidy uses the Obsolete and PartPiece results of the Refresh that just
                    // returned true.
                    if (bp.BuiltHereLast) Tidy(bp, player);
                    Remove(bp.Id, broadcast: true);
                    player.Message(MessageHud.MessageType.Center, "Storage rack complete!");
                }
        }

        /// <summary>
        /// Matches the rack against the pieces really in the world: built parts hide their hologram,
        /// and parts open up once the blocking ones under them are up. True once every part is built.
        /// </summary>
        internal static bool Refresh(Blueprint bp)
        {
            // A blueprint that was never shown has no per-part arrays to fill yet.
            if (bp.Built == null) return false;

            TempPieces.Clear();
            // The search reaches 10 m beyond the hologram radius.
            Piece.GetAllPiecesInRadius(bp.Pos, bp.Radius + 10f, TempPieces);

            var byPrefab = new Dictionary<string, List<Piece>>();
            foreach (Piece piece in TempPieces)
            {
                // Pieces whose network view is missing or invalid are left out of the candidates.
                if (piece == null || piece.m_nview == null || !piece.m_nview.IsValid()) continue;
                string prefab = Visuals.PrefabName(piece.gameObject);
                if (!byPrefab.TryGetValue(prefab, out List<Piece> list)) byPrefab[prefab] = list = new List<Piece>();
                list.Add(piece);
            }

            // Each real piece can match only one part, so two identical parts at one spot need two
            // pieces.
            var used = new HashSet<Piece>();
            bp.BuiltCount = 0;
            bp.MinOpenTier = int.MaxValue;

            for (int i = 0; i < bp.Parts.Count; i++)
            {
                Vector3 wp = bp.WorldPos(i);
                Piece match = null;
                if (byPrefab.TryGetValue(bp.Parts[i].Prefab, out List<Piece> candidates))
                    match = candidates.FirstOrDefault(pc => !used.Contains(pc) && (pc.transform.position - wp).sqrMagnitude < 0.0025f);
                if (match != null) used.Add(match);

                bp.PartPiece[i] = match;
                bp.Built[i] = match != null;
                // Only unbuilt blocking parts lower MinOpenTier; unbuilt non-blocking parts hold
                // nothing back.
                if (bp.Built[i]) bp.BuiltCount++;
                else if (bp.Parts[i].Blocking) bp.MinOpenTier = Mathf.Min(bp.MinOpenTier, bp.Parts[i].Tier);
            }

            // pieces of the same rack that are not in the plan; they only get taken apart once
            // the whole rack is in place
            bp.Obsolete = TempPieces.Where(pc => pc != null && !used.Contains(pc) && Racks.IdOf(pc) == bp.RackId).ToList();

            // Built parts hide their holograms, and a part whose piece has gone shows its hologram
            // again.
            for (int i = 0; i < bp.Parts.Count; i++)
                foreach (Renderer r in bp.Renderers[i])
                    if (r != null) r.enabled = !bp.Built[i];

            // An empty part list also counts as complete.
            return bp.BuiltCount == bp.Parts.Count;
        }

        /// <summary>
        /// Leftover pieces of the same rack come down once the rack is complete, top first, and the
        /// items in them move into the new chests.
        /// </summary>
        private static void Tidy(Blueprint bp, Player player)
        {
            // Without leftovers there is nothing to move or take down, and the tagging below is
            // skipped as well.
            if (bp.Obsolete.Count == 0) return;

            // Chests inside the newly matched pieces, passed to Racks.MoveItems as the places the
            // items may go.
            List<Container> sources = bp.PartPiece.Where(p => p != null).Select(p => p.GetComponentInChildren<Container>()).Where(c => c != null).ToList();
            // Highest pieces first, so upper pieces come down before the ones under them.
            foreach (Piece piece in bp.Obsolete.Where(p => p != null).OrderByDescending(p => p.transform.position.y))
            {
                Racks.MoveItems(piece.GetComponentInChildren<Container>(), sources, player);
                Racks.RemovePiece(piece);
            }

            // mark the new pieces as part of this rack
            foreach (Piece p in bp.PartPiece) if (p != null) Racks.Tag(p, bp);
        }

        /// <summary>
        /// Built parts are skipped because Refresh turned their renderers off. The part the builder
        /// targets shows Target or Blocked depending on whether it can be built now; every other
        /// part shows Ready when Buildable and Locked otherwise.
        /// </summary>
        private static void UpdateLooks(Blueprint bp)
        {
            for (int i = 0; i < bp.Parts.Count; i++)
            {
                if (bp.Built[i]) continue;
                Visuals.Look look;
                if (Builder.TargetBp == bp && Builder.TargetPart == i)
                    look = Builder.TargetCanBuild ? Visuals.Look.Target : Visuals.Look.Blocked;
                else
                    look = bp.Buildable(i) ? Visuals.Look.Ready : Visuals.Look.Locked;
                Visuals.SetLook(bp.Renderers[i], look);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStartPatch
        {
            /// <summary>
            /// Registers the three handlers once the game starts; a remove from a peer is applied
            /// without being broadcast again.
            /// </summary>
            private static void Postfix()
            {
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register<ZPackage>(RpcAdd, (long sender, ZPackage pkg) => OnAdd(pkg));
                ZRoutedRpc.instance.Register<string>(RpcRemove, (long sender, string id) => Remove(id, broadcast: false));
                ZRoutedRpc.instance.Register(RpcRequest, (Action<long>)OnRequest);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class SpawnPatch
        {
            private static void Postfix(Player __instance)
            {
                // load this world's blueprints and ask the other players for theirs
                if (__instance != Player.m_localPlayer) return;
                // Load comes before the request, so replies find Loaded true instead of being
                // dropped.
                Load();
                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcRequest);
            }
        }

        /// <summary>
        /// Shown blueprints offer their snap points too, so new pieces line up with a rack that
        /// is not built yet.
        /// </summary>
        [HarmonyPatch(typeof(Piece), "GetSnapPoints", typeof(Vector3), typeof(float), typeof(List<Transform>), typeof(List<Piece>))]
        private static class SnapPointsPatch
        {
            /// <summary>
            /// Adds the snap transforms of shown blueprints that lie strictly within radius of
            /// point to the game's list; hidden blueprints have none.
            /// </summary>
            private static void Postfix(Vector3 point, float radius, List<Transform> points)
            {
                float sq = radius * radius;
                foreach (Blueprint bp in All.Values)
                {
                    if (bp.SnapTransforms == null) continue;
                    foreach (Transform t in bp.SnapTransforms)
                        if (t != null && (t.position - point).sqrMagnitude < sq) points.Add(t);
                }
            }
        }
    }
}
