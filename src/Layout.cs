/*
 * Works out a chest storage layout from a Design: chests in rows, columns and depth, either
 * stacked directly or set on whole floor tiles held up by tiers of poles. Chest and frame prefabs
 * come from the hammer's build table, matched by piece name token or prefab name, with a
 * size-based fallback for frame pieces. Generate measures the rotated bounds of every chest yaw in
 * use to get one uniform cell, then places floors, chests and posts as Parts. It also records the
 * overall size, the corner snap points and any warnings. Costs totals recipe resources over a list
 * of Parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CustomStorage {
  internal static class Layout {
    /// <summary>
    /// Values are compared with Piece.m_name in FindChest; a ChestType with no entry here makes
    /// FindChest throw KeyNotFoundException.
    /// </summary>
    static readonly Dictionary<ChestType, string> ChestTokens = new Dictionary<ChestType, string>
      { [ChestType.Wood] = "$piece_chestwood", [ChestType.Reinforced] = "$piece_chest",
        [ChestType.BlackMetal] = "$piece_chestblackmetal", [ChestType.Barrel] = "$piece_chestbarrel",
        [ChestType.Personal] = "$piece_chestprivate", [ChestType.Grausten] = "$piece_chestgrausten" };

    /// <summary>
    /// A style with no prefix here makes FindFrame return false at once, so Generate builds without
    /// a frame.
    /// </summary>
    static readonly Dictionary<FrameStyle, string> FramePrefix = new Dictionary<FrameStyle, string>
      { [FrameStyle.Wood] = "wood_", [FrameStyle.Ashwood] = "ashwood_" };

    // {floor, pole} prefab names, tried first by exact name.
    static readonly Dictionary<FrameStyle, string[]> FrameNames = new Dictionary<FrameStyle, string[]>
      { [FrameStyle.Wood] = new[] { "wood_floor_1x1", "wood_pole" },
        [FrameStyle.Ashwood] = new[] { "ashwood_floor_1x1", "ashwood_pole_1m" } };

    /// <summary>
    /// Returns null when ObjectDB has no instance, the Hammer prefab is missing or it has no
    /// ItemDrop; HammerPieces then yields nothing.
    /// </summary>
    internal static PieceTable HammerTable() {
      var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
      return go != null ? go.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
    }

    /// <summary>
    /// Lazy sequence of the hammer's pieces that have a Piece component, skipping null entries and
    /// BlueprintPiece.Template.
    /// </summary>
    static IEnumerable<GameObject> HammerPieces() {
      var table = HammerTable();
      if (table == null) yield break;
      foreach (var go in table.m_pieces)
        if (go != null && go != BlueprintPiece.Template && go.GetComponent<Piece>() != null) yield return go;
    }

    /// <summary>
    /// Returns the first matching piece that also has a Container somewhere in its children,
    /// inactive ones included, or null when none does.
    /// </summary>
    internal static GameObject FindChest(ChestType type) {
      var token = ChestTokens[type];
      return HammerPieces().FirstOrDefault(go => go.GetComponent<Piece>().m_name == token
                                              && go.GetComponentInChildren<Container>(true) != null);
    }

    /// <summary>
    /// Exact names are tried first; the bounds-based fallbacks fill only the piece that is still
    /// null.
    /// </summary>
    internal static bool FindFrame(FrameStyle style, out GameObject floor, out GameObject pole) {
      floor = pole = null;
      if (!FramePrefix.TryGetValue(style, out var prefix)) return false;
      // Case-insensitive prefix filter, materialised once because both the exact search and the
      // fallback search enumerate it.
      var pieces = HammerPieces().Where(go => go.name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();

      if (FrameNames.TryGetValue(style, out var names)) {
        floor = pieces.FirstOrDefault(go => go.name == names[0]);
        pole = pieces.FirstOrDefault(go => go.name == names[1]);
        // Fallback example: a floor measuring 2 × 0.1 × 2 passes the square-and-thin test, and a
        // pole 0.2 wide and 2 tall ranks by |2 − 1| = 1.
        if (floor != null && pole != null) return true;
      }
      // Fallback: any square floor tile, smallest first
      floor = floor != null ? floor : pieces
        .Where(go => go.name.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0
                  && go.name.IndexOf("deco", StringComparison.OrdinalIgnoreCase) < 0
                  && go.name.IndexOf("tri", StringComparison.OrdinalIgnoreCase) < 0)
        .Select(go => new { go, b = Visuals.GetBounds(go) })
        .Where(x => x.b.size.x > 0.8f && Mathf.Abs(x.b.size.x - x.b.size.z) < 0.15f && x.b.size.y < 0.6f)
        .OrderBy(x => x.b.size.x).Select(x => x.go).FirstOrDefault();
      // Fallback: any thin pole, closest to 1m tall first
      pole = pole != null ? pole : pieces
        .Where(go => go.name.IndexOf("pole", StringComparison.OrdinalIgnoreCase) >= 0
                  && go.name.IndexOf("log", StringComparison.OrdinalIgnoreCase) < 0)
        .Select(go => new { go, b = Visuals.GetBounds(go) })
        .Where(x => x.b.size.y > 0.5f && x.b.size.x < 0.5f)
        .OrderBy(x => Mathf.Abs(x.b.size.y - 1f)).Select(x => x.go).FirstOrDefault();
      // A false result may still leave one of the two set; only the early return leaves both null.
      return floor != null && pole != null;
    }

    // Bounds of a mesh after yaw rotation, about the prefab origin
    internal static Bounds Rotate(Bounds b, float yaw) {
      // Rotates all eight corners and encloses them, so the result is axis-aligned; a 2 wide by 1
      // deep box at yaw 90 becomes 1 wide by 2 deep.
      var r = Quaternion.Euler(0f, yaw, 0f);
      // Starts from a zero-size box at the rotated centre so the origin adds no extent.
      var result = new Bounds(r * b.center, Vector3.zero);
      // Bits 0, 1 and 2 of i choose the sign on x, y and z, so i = 0..7 visits every corner once.
      for (var i = 0; i < 8; i++)
        result.Encapsulate(r * (b.center + Vector3.Scale(b.extents,
          new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
      return result;
    }

    static float ChestYaw(Design d, int k, int c, int z, int deep) {
      // With deep = 4, z = 0 and 1 are front (0 < 3, 2 < 3) and z = 2 is not; with deep = 1 the
      // only row counts as back.
      var front = z * 2 < deep - 1;   // front half, for the paired patterns
      var baseYaw = d.Facing switch {
        ChestFacing.Front => 0f,
        ChestFacing.Right => 90f,
        ChestFacing.Back => 180f,
        ChestFacing.Left => 270f,
        ChestFacing.BackToBack => front ? 180f : 0f,
        ChestFacing.FaceToFace => front ? 0f : 180f,
        _ => 0f,
      };
      // An odd bit adds a quarter turn to that chest.
      var bit = d.Pattern switch {
        FacingPattern.AlternateRows => k % 2,
        FacingPattern.AlternateColumns => c % 2,
        FacingPattern.Checkerboard => (k + c) % 2,
        _ => 0,
      };
      // Wraps into [0, 360), so Left plus a quarter turn gives 270 + 90 = 360 → 0.
      return Mathf.Repeat(baseYaw + bit * 90f, 360f);
    }

    internal sealed class Result {
      /// <summary>
      /// Null only when no chest at all was found, in which case Parts stays empty.
      /// </summary>
      public GameObject Chest;
      public string Warning;
      public List<Part> Parts = new List<Part>();
      public Vector3 Size;            // footprint and height
      public int ChestCount;
      public Design Design;
      public string Note;             // extra line under the description
      public float Legs;              // leftover post height under the bottom floor
      /// <summary>
      /// Parallel to SnapNames: the same index describes the same point.
      /// </summary>
      public List<Vector3> Snaps = new List<Vector3>(); // corner snap points on each level
      public List<string> SnapNames = new List<string>(); // what's at each, eg "Bottom front-left corner"
    }

    // Shift the chest columns within the spare floor so that tile corners fall in the gaps between chests
    static void ShiftForDividers(float[] centers, float size, float shelf, float tile, float margin, float pt, float clear, List<float> lines) {
      // A negative margin clamps to 0, which makes every trial offset 0.
      margin = Mathf.Max(0f, margin);
      float bestOffset = 0f;
      var bestList = new List<float>();
      var bestCount = -1;
      var maxSteps = 40;
      // 41 trials; step 0 comes first, so an unshifted layout wins any tie.
      for (var step = 0; step <= maxSteps; step++) {
        // 0, +1 step, -1 step, +2 steps, -2 steps, ... up to the margin.
        var offset = step == 0 ? 0f : ((step + 1) / 2) * (margin / (maxSteps / 2)) * (step % 2 == 1 ? 1f : -1f);
        // Tolerance so float rounding at the edge of the margin doesn't drop the last step.
        if (Mathf.Abs(offset) > margin + 0.0001f) continue;

        var found = new List<float>();
        // For each adjacent pair, l and rgt are the inner edges of the gap between the two chests
        // after the trial offset.
        for (var i = 0; i + 1 < centers.Length; i++) {
          var l = centers[i] + offset + size / 2f;
          var rgt = centers[i + 1] + offset - size / 2f;
          var mid = (l + rgt) / 2f;
          var best = float.MaxValue;
          var pick = 0f;
          // Interior tile corners only, measured from the shelf centre; for a shelf of 4 and a
          // tile of 2, only n = 1 runs, giving candidate 0.
          for (var n = 1; n < Mathf.RoundToInt(shelf / tile); n++) {
            var candidate = -shelf / 2f + n * tile;
            // The post, pt wide, must fit inside the gap with clear on both sides.
            if (candidate - pt / 2f < l + clear || candidate + pt / 2f > rgt - clear) continue;
            // Keeps the corner closest to the middle of the gap.
            if (Mathf.Abs(candidate - mid) >= best) continue;
            best = Mathf.Abs(candidate - mid);
            pick = candidate;
          }
          if (best < float.MaxValue) found.Add(pick);
        }

        // Strict > keeps the earliest offset on a tie; bestCount starts at −1, so step 0 is always
        // recorded.
        if (found.Count <= bestCount) continue;
        bestCount = found.Count;
        bestOffset = offset;
        bestList.Clear();
        bestList.AddRange(found);
      }

      // Mutates the caller's array, so chest columns placed afterwards use the shifted centres.
      for (var i = 0; i < centers.Length; i++) centers[i] += bestOffset;
      lines.Clear();
      lines.AddRange(bestList);
    }

    internal static Result Generate(Design d) {
      var r = new Result { Design = d };
      var chest = FindChest(d.Chest);
      // When the chosen type is missing, the first enum type present is used instead and a warning
      // explains the substitution.
      if (chest == null) {
        foreach (ChestType t in Enum.GetValues(typeof(ChestType)))
          if ((chest = FindChest(t)) != null) break;
        if (chest == null) { r.Warning = "No chests found in the hammer"; return r; }
        r.Warning = $"{d.Chest} chest isn't in this game version";
      }
      r.Chest = chest;

      var cols = Mathf.Clamp(d.Cols, 1, 12);
      var rows = Mathf.Clamp(d.Rows, 1, 8);
      var deep = Mathf.Clamp(d.Depth, 1, 4);
      // Negative spacing is treated as 0.
      float gap = Mathf.Max(0f, d.SideGap), gapY = Mathf.Max(0f, d.TopGap), gapZ = Mathf.Max(0f, d.DepthGap);
      var name = Visuals.PrefabName(chest);
      r.ChestCount = cols * rows * deep;

      // The cell is the largest rotated width and depth over all yaws in use; a 2 × 1 chest at
      // yaws 0 and 90 gives cw = ch = 2.
      var cb = Visuals.GetBounds(chest);
      var turned = new Dictionary<float, Bounds>();
      var cw = 0f;
      var ch = 0f;
      var baseH = cb.size.y;
      for (var k = 0; k < rows; k++)
        for (var c = 0; c < cols; c++)
          for (var z = 0; z < deep; z++) {
            var yaw = ChestYaw(d, k, c, z, deep);
            // Each distinct yaw is measured once; AddChest reads the same cache.
            if (turned.ContainsKey(yaw)) continue;
            var tb = Rotate(cb, yaw);
            turned[yaw] = tb;
            cw = Mathf.Max(cw, tb.size.x);
            ch = Mathf.Max(ch, tb.size.z);
          }

      GameObject floorP = null, poleP = null;
      var style = d.Frame;
      if (style != FrameStyle.None && !FindFrame(style, out floorP, out poleP)) {
        // Appended on a new line so it doesn't overwrite a chest warning.
        r.Warning += (r.Warning != null ? "\n" : "") + $"{style} frame pieces not found, building without a frame";
        style = FrameStyle.None;
      }

      // Spacing between chests along each axis. The footprint expands by it.
      var xc = new float[cols];
      var zc = new float[deep];
      // Three columns with cw 2 and gap 0.5 give FX = 7 and centres −2.5, 0 and 2.5.
      var FX = cols * cw + (cols - 1) * gap;
      var FZ = deep * ch + (deep - 1) * gapZ;
      for (var c = 0; c < cols; c++) xc[c] = -FX / 2f + cw / 2f + c * (cw + gap);
      for (var z = 0; z < deep; z++) zc[z] = -FZ / 2f + ch / 2f + z * (ch + gapZ);

      // Centres each chest's rotated bounds on its column and depth position and rests its bottom
      // on shelfTop; it reads xc after any divider shift.
      void AddChest(float shelfTop, int k, int tier, bool blocking) {
        for (var c = 0; c < cols; c++)
          for (var z = 0; z < deep; z++) {
            var yaw = ChestYaw(d, k, c, z, deep);
            var tb = turned[yaw];
            r.Parts.Add(new Part {
              Prefab = name, Pos = new Vector3(xc[c] - tb.center.x, shelfTop - tb.min.y, zc[z] - tb.center.z),
              Yaw = yaw, Tier = tier, Blocking = blocking,
            });
          }
      }

      var lines = new List<float>();
      float sx, sz;

      if (style == FrameStyle.None) {
        // Just under the chest height, so stacked chests overlap by 5 mm.
        var shelf = baseH - 0.005f;
        for (var k = 0; k < rows; k++) AddChest(k * shelf, k, k, true);
        for (var k = 0; k <= rows; k++) lines.Add(k * shelf);
        sx = FX;
        sz = FZ;
        r.Size = new Vector3(FX, rows * baseH, FZ);
        if (gapY > 0f) r.Note = "Without a frame the chests stack directly, so spacing above doesn't apply.";
      } else {
        var floor = Visuals.GetBounds(floorP);
        var pole = Visuals.GetBounds(poleP);
        // Tile size is rounded to the nearest 0.5 with a minimum of 0.5, e.g. 1.96 → 2; a usable
        // snap-point footprint overrides both the size and the centre.
        var tile = Mathf.Max(0.5f, Mathf.Round(Mathf.Max(floor.size.x, floor.size.z) * 2f) / 2f);
        if (SnapFootprint(floorP, out var fSize, out var fCenter)) {
          tile = Mathf.Max(0.5f, Mathf.Round(Mathf.Max(fSize.x, fSize.y) * 2f) / 2f);
          floor.center = new Vector3(fCenter.x, floor.center.y, fCenter.y);
        }
        var fh = floor.size.y;
        var poleH = pole.size.y;
        var pt = Mathf.Max(pole.size.x, pole.size.z);
        var floorName = Visuals.PrefabName(floorP);
        var poleName = Visuals.PrefabName(poleP);

        // Floor size: at least chests plus post overhang, whole tiles.
        const float GAP = 0.02f;
        var clear = 0.02f;
        // Whole tiles covering the chests plus one post width and clearance; the −0.001 stops an
        // exact fit from adding a tile. FX 7, pt 0.2 and tile 2 give 7.24 / 2 → 4 tiles.
        var nx = Mathf.Max(1, Mathf.CeilToInt((FX + pt + 2 * clear - 0.001f) / tile));
        var nz = Mathf.Max(1, Mathf.CeilToInt((FZ + 2 * clear - 0.001f) / tile));
        var FloorX = nx * tile;
        var FloorZ = nz * tile;

        // Divider posts go at tile corners that fall in the gaps between chests.
        var dividerX = new List<float>();
        var dividerZ = new List<float>();

        // The margin is the spare half-width minus half a post and GAP: (8 − 7) / 2 − 0.1 − 0.02 =
        // 0.38.
        if (d.Dividers && cols > 1) ShiftForDividers(xc, cw, FloorX, tile, (FloorX - FX) / 2f - pt / 2f - GAP, pt, GAP, dividerX);
        if (d.Dividers && deep > 1) {
          for (int i = 0; i + 1 < deep; i++) {
            // Nearest tile line to the midpoint between two depth rows; only interior lines are
            // kept, without duplicates.
            var line = Mathf.RoundToInt(((zc[i] + zc[i + 1]) / 2f + FloorZ / 2f) / tile);
            var candidate = -FloorZ / 2f + line * tile;
            if (line > 0 && line < nz && !dividerZ.Contains(candidate)) dividerZ.Add(candidate);
          }
        }
        if (d.Dividers && cols > 1 && dividerX.Count < cols - 1)
          r.Note = dividerX.Count == 0
            ? "At this side spacing no tile corner falls between chests, so posts go only at the ends. Widen the side spacing for posts between chests."
            : $"At this side spacing {dividerX.Count} of {cols - 1} gaps between chests have a tile corner for a post. Widen the side spacing for more.";

        // Posts stand at every crossing of an x line and a z line, corners and dividers included.
        var xLines = new List<float> { -FloorX / 2 };
        xLines.AddRange(dividerX);
        xLines.Add(FloorX / 2);
        var zLines = new List<float> { -FloorZ / 2 };
        zLines.AddRange(dividerZ);
        zLines.Add(FloorZ / 2);
        var posts = new List<Vector2>();
        foreach (var px in xLines)
          foreach (var pz in zLines)
            posts.Add(new Vector2(px, pz));
        // Extra posts along the back edge where there is room for them
        var backZ = zc[0] - ch / 2f + FloorZ / 2f;
        for (var p = 1; p < nx; p++) {
          var px = -FloorX / 2 + p * tile;
          // Skips corners within 1.5 tiles of an existing post; adding px to xLines below spaces
          // out the later extra posts too.
          if (xLines.Any(line => Mathf.Abs(px - line) < 1.5f * tile)) continue; // already a post
          // When that room is narrower than half a post plus GAP, a post is kept only where it
          // clears every chest column.
          if (backZ < pt / 2f + GAP && !xc.All(cx => Mathf.Abs(px - cx) >= cw / 2f + pt / 2f + GAP)) continue;
          posts.Add(new Vector2(px, -FloorZ / 2));
          xLines.Add(px);
        }

        // Example: fh 0.1, baseH 1, gapY 0.4 and two rows give spacing 1.5 and a height of 3.1;
        // with poleH 2, tiers = 2 and legs = 0.9.
        var spacing = fh + baseH + gapY;
        var columnHeight = rows * spacing + fh;
        var tiers = Mathf.Max(1, Mathf.CeilToInt((columnHeight - 0.001f) / poleH));
        // Raising the bottom floor by legs puts the top floor level with the top of the last pole
        // tier.
        var legs = tiers * poleH - columnHeight;   // leftover post height under the bottom floor
        r.Legs = legs;

        for (var k = 0; k <= rows; k++) {
          var floorTop = legs + k * spacing;
          // Tiers interleave: poles in tier t are 2t, floors resting in it are 2t + 1 and chests
          // on those floors are 2t + 2. In the example, floorTop 0.9 → t = 0 and 2.4 → t = 1.
          var t = Mathf.Clamp(Mathf.FloorToInt((floorTop + 0.001f) / poleH), 0, tiers - 1);
          for (var i = 0; i < nx; i++)
            for (var j = 0; j < nz; j++)
              r.Parts.Add(new Part
              {
                Prefab = floorName,
                Pos = new Vector3(-FloorX / 2 + (i + 0.5f) * tile - floor.center.x, floorTop - floor.min.y,
                                  -FloorZ / 2 + (j + 0.5f) * tile - floor.center.z),
                Tier = 2 * t + 1, Blocking = true,
              });
          lines.Add(floorTop + fh);
          // The top floor carries no chests.
          if (k < rows) AddChest(floorTop + fh, k, 2 * t + 2, false);
        }
        foreach (var p in posts)
          for (var t = 0; t < tiers; t++)
            r.Parts.Add(new Part
            {
              Prefab = poleName, Pos = new Vector3(p.x - pole.center.x, t * poleH - pole.min.y,
                                                   p.y - pole.center.z),
              Tier = 2 * t, Blocking = true,
            });

        // Ground level is the first snap level
        lines.Insert(0, 0f);
        sx = FloorX;
        sz = FloorZ;
        r.Size = new Vector3(FloorX, tiers * poleH, FloorZ);
      }

      // Snap order is bottom, top, then the levels in between.
      var rowsToSnap = new List<int> { 0 };
      if (lines.Count > 1) rowsToSnap.Add(lines.Count - 1);
      for (var k = 1; k < lines.Count - 1; k++) rowsToSnap.Add(k);
      foreach (var k in rowsToSnap) {
        var row = k == 0 ? "Bottom" : k == lines.Count - 1 ? "Top" : style == FrameStyle.None ? $"Chest row {k}" : $"Shelf {k}";
        // Four corners per level, with +z named front and −x named left.
        foreach (var z in new[] { true, false })
          foreach (var x in new[] { true, false }) {
            r.Snaps.Add(new Vector3(x ? -sx / 2 : sx / 2, lines[k], z ? sz / 2 : -sz / 2));
            r.SnapNames.Add(row + " " + (z ? "front" : "back") + "-" + (x ? "left" : "right") + " corner");
          }
      }
      return r;
    }

    // Footprint of the prefab's snap points, in its local space
    static bool SnapFootprint(GameObject prefab, out Vector2 size, out Vector2 center) {
      size = center = Vector2.zero;
      var points = new List<Vector3>();
      var worldToLocal = prefab.transform.worldToLocalMatrix;
      foreach (var transform in prefab.GetComponentsInChildren<Transform>(true))
        if (!ReferenceEquals(transform, prefab.transform) && transform.CompareTag("snappoint"))
          points.Add(worldToLocal.MultiplyPoint3x4(transform.position));
      if (points.Count < 3) return false;

      var minX = points.Min(v => v.x);
      var maxX = points.Max(v => v.x);
      var minZ = points.Min(v => v.z);
      var maxZ = points.Max(v => v.z);
      size = new Vector2(maxX - minX, maxZ - minZ);
      center = new Vector2((minX + maxX) / 2f, (minZ + maxZ) / 2f);
      return size.x > 0.4f && size.y > 0.4f;
    }

    internal static Dictionary<string, int> Costs(IEnumerable<Part> parts) {
      var costs = new Dictionary<string, int>();
      // Parts are grouped by prefab so each recipe is read once and scaled by the count, e.g. 12
      // chests costing 10 of an item each add 120.
      foreach (var count in parts.GroupBy(p => p.Prefab).ToDictionary(g => g.Key, g => g.Count()))
      {
        var prefab = BlueprintPiece.PrefabFor(count.Key);
        var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        // Prefabs that can't be resolved or have no Piece add nothing.
        if (piece == null) continue;
        foreach (var r in piece.m_resources) {
          if (r.m_resItem == null || r.m_amount <= 0) continue;
          var item = r.m_resItem.m_itemData.m_shared.m_name;
          // A missing item leaves total at 0, so amounts from different prefabs sum under the
          // item's shared name.
          costs.TryGetValue(item, out var total);
          costs[item] = total + r.m_amount * count.Value;
        }
      }
      return costs;
    }
  }
}
