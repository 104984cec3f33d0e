using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CustomStorage
{
    // A finished rack is a set of game pieces with our design tag on them (rack id, origin, rotation, width and
    // design). This keeps the tag and finds the rack the player is looking at.
    internal sealed class RackInfo
    {
        public string Id;
        public Vector3 Origin;
        public Quaternion Rot;
        /// <summary>
        /// 0 when the tag has no width; Upgrade then treats the rack as keeping its width.
        /// </summary>
        public float Width;            // what the design asked for; the built floor can be a little bigger, so upgrades use this
        public Design Design;
        public Blueprint Blueprint;    // null once it's built
    }

    internal static class Racks
    {
        private const string KId = "scs_rack";
        private const string KPos = "scs_pos", KRot = "scs_rot", KWidth = "scs_w", KDesign = "scs_design";

        internal static Blueprint Pending;   // the blueprint being built right now, so its pieces can be tagged
        internal static Piece LastPlaced;

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        private static class SetCreatorPatch
        {
            // Runs for every piece that gets placed, so pieces built while a blueprint is pending carry its tag.
            private static void Postfix(Piece __instance)
            {
                LastPlaced = __instance;
                if (Pending != null) Tag(__instance, Pending);
            }
        }

        internal static void Tag(Piece p, Blueprint bp)
        {
            if (p == null || p.m_nview == null || !p.m_nview.IsValid()) return;
            // ZDO values only hold when the owner writes them, so ownership is claimed first.
            if (!p.m_nview.IsOwner()) p.m_nview.ClaimOwnership();
            var z = p.m_nview.GetZDO();
            z.Set(KId, bp.RackId);
            z.Set(KPos, bp.Pos);
            z.Set(KRot, bp.Rot);
            z.Set(KWidth, bp.Size.x);                 // the design width
            z.Set(KDesign, bp.Design ?? "");
        }

        internal static string IdOf(Piece p)
        {
            if (p == null || p.m_nview == null || !p.m_nview.IsValid()) return "";
            return p.m_nview.GetZDO().GetString(KId, "");
        }

        internal static RackInfo InfoOf(Piece p)
        {
            var id = IdOf(p);
            if (id.Length == 0) return null;

            var z = p.m_nview.GetZDO();
            return new RackInfo
            {
                Id = id,
                Origin = z.GetVec3(KPos, p.transform.position),
                Rot = z.GetQuaternion(KRot, Quaternion.identity),
                Width = z.GetFloat(KWidth, 0f),
                Design = Design.Parse(z.GetString(KDesign, "")),
            };
        }

        internal static RackInfo InfoOf(Blueprint bp) =>
            new RackInfo { Id = bp.RackId, Origin = bp.Pos, Rot = bp.Rot, Width = bp.Size.x, Design = Design.Parse(bp.Design), Blueprint = bp };

        private static readonly List<Piece> Temp = new List<Piece>();

        internal static List<Piece> PiecesOf(string id, Vector3 center, float radius)
        {
            Temp.Clear();
            Piece.GetAllPiecesInRadius(center, radius, Temp);
            // Copied with ToList because Temp is shared and cleared on the next call.
            return Temp.Where(p => p != null && IdOf(p) == id).ToList();
        }

        // The rack under the hammer: a blueprint takes priority, then a built rack.
        internal static RackInfo Aimed(Player p)
        {
            if (Builder.FindPart(p, out var bp, out _)) return InfoOf(bp);

            if (GameCamera.instance == null) return null;
            if (_pieceMask == 0) _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");

            var cam = GameCamera.instance.transform;
            if (!Physics.Raycast(cam.position, cam.forward, out var hit, 50f, _pieceMask)) return null;
            // Ignores hits beyond the player's placement reach plus 1 m, even though the ray
            // itself goes out to 50 m.
            if (Vector3.Distance(p.m_eye.position, hit.point) > p.m_maxPlaceDistance + 1f) return null;

            var piece = hit.collider.GetComponentInParent<Piece>();
            if (piece == null) return null;

            var info = InfoOf(piece);
            if (info == null) return null;

            // If it's under construction, hand back the blueprint so editing works the same mid-build.
            var ghost = Blueprints.All.Values.FirstOrDefault(b => b.RackId == info.Id);
            return ghost != null ? InfoOf(ghost) : info;
        }

        private static int _pieceMask;

        // Upgrade a rack: same spot, new design. Unbuilt blueprint pieces go; built ones stay and get the new
        // design's tag.
        internal static void Upgrade(RackInfo info, Layout.Result layout, Player player)
        {
            // The rack grows (or shrinks) from the end the player isn't anchored to.
            float oldWidth = info.Width > 0f ? info.Width : layout.Size.x;
            // Example: a 4 m rack upgraded to 6 m anchored Left gives shift 2 and along 1, so the
            // centre moves 1 m to the right and the left edge stays put.
            float shift = layout.Size.x - oldWidth;
            float along = Plugin.Anchor.Value == UpgradeAnchor.Left ? shift / 2f
                          : Plugin.Anchor.Value == UpgradeAnchor.Right ? -shift / 2f : 0f;   // any other anchor: no widthwise shift
            var origin = info.Origin + info.Rot * new Vector3(along, 0f, 0f);

            // Copied to a list first because Remove changes Blueprints.All while it is being
            // enumerated.
            foreach (var b in Blueprints.All.Values.Where(b => b.RackId == info.Id).ToList())
                Blueprints.Remove(b.Id, true);

            var upgraded = Blueprint.FromLayout(layout, origin, info.Rot, info.Id);

            // Tag what's already built with the new blueprint.
            foreach (var p in PiecesOf(info.Id, info.Origin, Mathf.Max(oldWidth, layout.Size.x) + 12f))
                Tag(p, upgraded);

            Blueprints.Add(upgraded, true);
            player.Message(MessageHud.MessageType.Center, "Rack upgrade laid out - hit the new pieces to build them");
        }

        // Delete one piece for real, dropping what it was worth.
        internal static void RemovePiece(Piece p)
        {
            if (p == null || p.m_nview == null || !p.m_nview.IsValid()) return;
            p.m_nview.ClaimOwnership();
            p.DropResources(null);
            ZNetScene.instance.Destroy(p.gameObject);
        }

        // Move what's inside one chest into others, each item into the first chest with room for it.
        internal static void MoveItems(Container from, IEnumerable<Container> to, Player player)
        {
            if (from == null || from.m_nview == null || !from.m_nview.IsValid()) return;
            var fi = from.GetInventory();
            if (fi == null || fi.NrOfItems() == 0) return;

            from.m_nview.ClaimOwnership();
            var dest = to.Where(c => c != null && c != from && c.m_nview != null && c.m_nview.IsValid()).ToList();

            // A snapshot, because items are removed from the source inventory inside the loop.
            var items = fi.GetAllItems().ToList();
            foreach (var item in items)
            {
                bool moved = false;
                foreach (var c in dest)
                {
                    var di = c.GetInventory();
                    if (!di.CanAddItem(item, item.m_stack)) continue;

                    c.m_nview.ClaimOwnership();
                    // A clone goes in, because the original is removed from the source right
                    // after.
                    moved = di.AddItem(item.Clone());
                    if (moved) break;
                }

                // No room in any chest: into the player if it fits, otherwise dropped next to the chest.
                if (!moved && player != null && player.GetInventory().CanAddItem(item, item.m_stack))
                    moved = player.GetInventory().AddItem(item.Clone());

                // Items that fit nowhere are dropped 1 m above the chest, so the source chest
                // always ends up empty.
                if (!moved) ItemDrop.DropItem(item, item.m_stack, from.transform.position + Vector3.up, Quaternion.identity);

                fi.RemoveItem(item);
            }
        }
    }
}
