using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CustomStorage;

/// <summary>The little design window: what the rack is, which chest, how big, and how the fronts face.</summary>
internal static class DesignWindow
{
  /// <summary>The window is open (which switches the in-game pointer to an OS one and stops the player input).</summary>
  internal static bool IsOpen;
  /// <summary>The rack being rebuilt larger, if that is what the window was opened for.</summary>
  static RackInfo _upgrade;

  /// <summary>The hammer went away with a blueprint armed (released without using it): the rack comes back out when it returns.</summary>
  static bool _wasSelected, _pending, _wasHammer;
  static Rect _rect;

  static bool _dragging;

  static GUIStyle _head, _small, _rich;
  const int WindowId = 96799249;

  // materials: how many of each item the player already carries (cached for half a second so the designer does not rescan the bag every frame)
  static readonly Dictionary<string, int> _have = new();
  static float _nextHave;
  static int Have(string item)
  {
    // The whole cache is dropped at once every half second; with _nextHave set to 0 in Open, the
    // first draw after opening always counts afresh.
    if (Time.unscaledTime >= _nextHave) { _have.Clear(); _nextHave = Time.unscaledTime + 0.5f; }
    if (!_have.TryGetValue(item, out var n))
      _have[item] = n = Player.m_localPlayer is { } p ? Builder.Have(p, item) : 0;
    return n;
  }

  /// <summary>Open the window. Called by the designer key and by the upgrade key.</summary>
  internal static void Open(RackInfo upgrade)
  {
    _upgrade = upgrade;
    // Clearing the chest list makes the next draw search the prefabs again, so chests that
    // appeared since the last opening show up.
    _chests = null;
    _nextHave = 0;
    // the designer starts from the rack's own design
    upgrade?.Design?.ApplyToConfig();
    BlueprintPiece.MarkDirty();
    var w = Mathf.Min(980, Screen.width - 40);
    var h = Mathf.Min(620, Screen.height - 40);
    _rect = new Rect((Screen.width - w) / 2, (Screen.height - h) / 2, w, h);
    IsOpen = true;
  }

  internal static void Close()
  {
    IsOpen = false;
    _upgrade = null;
    // ClosedFrame and ClosedAt let the menu patch and other input code ignore the click or Escape
    // that closed the window on that same frame.
    ClosedFrame = Time.frameCount;
    ClosedAt = Time.unscaledTime;
  }

  internal static void Update()
  {
    var p = Player.m_localPlayer;
    if (p == null || !Plugin.ModEnabled.Value) { if (IsOpen) Close(); return; }

    var sel = BlueprintPiece.Selected(p);
    var hammer = p.InPlaceMode();
    // the hammer went away with a blueprint armed -> the window comes back out when it returns
    if (sel && !_wasSelected && _wasHammer) _pending = true;
    _wasHammer = hammer;
    // Dropping the blueprint cancels a pending reopen, so the window never springs open for a
    // piece that is no longer armed.
    if (!sel) _pending = false;
    _wasSelected = sel;

    if (IsOpen)
    {
      if (Input.GetKeyDown(KeyCode.Escape) || p.IsDead()) { Close(); return; }
      // the model turns on its own unless it is being dragged or was dragged in the last two seconds
      Preview.Render(Time.unscaledDeltaTime, !_dragging && Time.unscaledTime - _lastDrag > 2f);
      return;
    }
    if (Plugin.TypingOrMenu() || Hud.IsPieceSelectionVisible()) return;

    // The pending reopen waits until no text field, menu or piece picker is up, so it fires on the
    // first free frame after the hammer returns.
    if (_pending)
    {
      _pending = false;
      Open(null);
      return;
    }
    if (sel && Plugin.KeyDown(Plugin.DesignKey))
    {
      Open(null);
      return;
    }
    // upgrading: hold the hammer and press the key while looking at a rack
    if (p.InPlaceMode() && p.m_buildPieces == Layout.HammerTable() && Plugin.KeyDown(Plugin.UpgradeKey))
    {
      // When nothing built by this mod is aimed at, the key shows a hint rather than opening an
      // empty upgrade.
      var r = Racks.Aimed(p);
      if (r != null) Open(r);
      else p.Message(MessageHud.MessageType.Center, "Look at a storage rack built with this mod to upgrade it");
    }
  }

  //  the window  //

  internal static void Draw()
  {
    if (!IsOpen) return;
    if (_head == null)
    {
      _head = new(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, richText = true };
      _small = new(GUI.skin.label) { fontSize = 12, richText = true, wordWrap = true };
      _rich = new(GUI.skin.label) { fontSize = 13, richText = true, wordWrap = true };
    }
    GUI.color = Color.white;
    // paint a dark panel behind the window (twice, so it is less see-through)
    GUI.backgroundColor = new(0.25f, 0.27f, 0.32f);
    // Two boxes are drawn so the half-transparent skin looks darker behind the window.
    GUI.Box(_rect, GUIContent.none);
    GUI.Box(_rect, GUIContent.none);
    _rect = GUILayout.Window(WindowId, _rect, DrawWindow,
      _upgrade?.Blueprint != null ? "Edit Storage Rack Blueprint"
      : _upgrade != null ? "Upgrade Storage Rack" : "Storage Rack Designer");
  }

  /// <summary>Which chests the player can put in the rack (looked up on first draw after the window opens).</summary>
  sealed class ChestChoice { public ChestType Type; public GameObject Prefab; }
  static List<ChestChoice> _chests;
  static Vector2 _scroll;

  static void DrawWindow(int id)
  {
    var result = BlueprintPiece.Current;
    GUILayout.BeginHorizontal();

    // the model, spinning on its own and dragged with the mouse
    GUILayout.BeginVertical(GUILayout.Width(_rect.width * 0.5f));
    var view = GUILayoutUtility.GetRect(_rect.width * 0.5f - 10, _rect.height * 0.55f);
    if (Preview.Texture) GUI.DrawTexture(view, Preview.Texture, ScaleMode.ScaleToFit);
    HandleDrag(view);
    GUILayout.Label("<color=#9ab>Drag the picture to turn it.</color>", _small);

    if (result != null)
    {
      GUILayout.Label($"<b>{result.ChestCount}</b> x {BlueprintPiece.ChestName(result)}", _rich);
      if (result.Size.x > 0)
        GUILayout.Label($"Size: {result.Size.x:0.#} m wide, {result.Size.y:0.#} m high, {result.Size.z:0.#} m deep", _rich);
      if (result.Legs > 0.02f)
        GUILayout.Label($"<color=#9ab>Bottom shelf sits {result.Legs:0.00} m up on short legs (posts come in whole pole lengths).</color>", _small);
      if (result.Note != null) GUILayout.Label($"<color=#fd8>{result.Note}</color>", _small);
      if (result.Warning != null) GUILayout.Label($"<color=#f88>{result.Warning}</color>", _rich);

      GUILayout.Label($"<b>Materials for the whole rack</b>" + (_upgrade != null ? " <color=#9ab>(pieces you already have are skipped)</color>" : ""), _rich);
      foreach (var need in BlueprintPiece.CurrentCosts.OrderBy(k => k.Key))
      {
        var have = Have(need.Key);
        // amber = not enough carried yet
        GUILayout.Label($"<color={(have >= need.Value ? "#ddd" : "#fb8")}>{Localization.instance.Localize(need.Key)}: {need.Value}  (you have {have})</color>", _small);
      }
      GUILayout.Label("<color=#9ab>You don't need it all now: you build the blueprint piece by piece as you gather materials.</color>", _small);
    }
    GUILayout.EndVertical();

    GUILayout.Space(12);

    // the choices
    GUILayout.BeginVertical();
    _scroll = GUILayout.BeginScrollView(_scroll);
    GUILayout.Label("Chest", _head);
    ChestButtons();

    GUILayout.Space(6);
    GUILayout.Label("Size", _head);
    Counter("Wide", Plugin.Columns, 1, 12);
    Counter("High", Plugin.Rows, 1, 8);
    Counter("Deep", Plugin.Depth, 1, 4);

    GUILayout.Space(6);
    GUILayout.Label("Chests face", _head);
    Choice(Plugin.Facing, new[] { "Front", "Right", "Back", "Left", "Back to back", "Face to face" }, 3);
    GUILayout.Label("<color=#9ab>Back to back / face to face split a rack that's 2+ deep into two halves.</color>", _small);

    GUILayout.Label("Straight / sideways mix", _head);
    Choice(Plugin.Pattern, new[] { "All the same", "Alternate rows", "Alternate columns", "Checkerboard" }, 2);

    GUILayout.Space(6);
    GUILayout.Label("Frame", _head);
    Choice(Plugin.Frame, new[] { "Wood", "Ashwood", "None" }, 3);
    var divider = GUILayout.Toggle(Plugin.Dividers.Value, " Post between every chest");
    if (divider != Plugin.Dividers.Value) Plugin.Dividers.Value = divider;

    GUILayout.Space(6);
    GUILayout.Label("Spacing", _head);
    GUILayout.BeginHorizontal();
    if (GUILayout.Button("Touching")) SetSpacing(0, 0.02f, 0);
    if (GUILayout.Button("Snug")) SetSpacing(0.1f, 0.1f, 0.05f);
    if (GUILayout.Button("Roomy")) SetSpacing(0.35f, 0.35f, 0.25f);
    if (GUILayout.Button("Wide open")) SetSpacing(0.75f, 0.6f, 0.5f);
    GUILayout.EndHorizontal();
    Spacing("Side to side", Plugin.SideGap);
    Spacing("Above each chest", Plugin.TopGap);
    if (Plugin.Depth.Value > 1) Spacing("Front to back", Plugin.DepthGap);

    GUILayout.EndScrollView();
    GUILayout.FlexibleSpace();

    GUILayout.BeginHorizontal();
    GUI.backgroundColor = new(0.30f, 0.60f, 0.35f);
    if (GUILayout.Button(_upgrade?.Blueprint != null ? "Update blueprint" : _upgrade != null ? "Upgrade rack" : "Place blueprint", GUILayout.Height(36)))
      if (result != null && result.Parts.Count > 0) Confirm(result);
    GUI.backgroundColor = new(0.75f, 0.25f, 0.2f);
    // editing an old blueprint: pick it up again to move or turn it
    if (_upgrade?.Blueprint is { } target)
    {
      GUI.backgroundColor = new(0.30f, 0.45f, 0.70f);
      // A blueprint with any built piece cannot be picked up; the button is greyed out and the
      // note below says why.
      GUI.enabled = target.BuiltCount == 0;
      if (GUILayout.Button("Move / rotate", GUILayout.Height(36), GUILayout.Width(130)))
      {
        var p = Player.m_localPlayer;
        // The window closes before PickUp so that the pick-up runs with player input restored.
        Close();
        // Marking the blueprint as already selected keeps Update from seeing a fresh arm and
        // setting the pending reopen when PickUp puts it on the hammer.
        _wasSelected = true; // the armed blueprint is still down; coming back must not open the upgrade choice again
        if (!BlueprintPiece.PickUp(p, target) && p != null)
          p.Message(MessageHud.MessageType.Center, "Couldn't pick up the blueprint - is the hammer out?");
      }
      // GUI.enabled is global IMGUI state, so it is reset here or every later control would stay
      // disabled.
      GUI.enabled = true;
      GUI.backgroundColor = new(0.75f, 0.25f, 0.2f);
    }
    if (_upgrade?.Blueprint != null && GUILayout.Button("Remove blueprint", GUILayout.Height(36), GUILayout.Width(150)))
    {
      Blueprints.Remove(_upgrade.Blueprint.Id, true);
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Blueprint removed (built pieces stay)");
      Close();
    }
    GUI.backgroundColor = new(0.45f, 0.30f, 0.30f);
    if (GUILayout.Button("Cancel", GUILayout.Height(36), GUILayout.Width(110)))
      Close();
    GUI.backgroundColor = new(0.25f, 0.27f, 0.32f);
    GUILayout.EndHorizontal();

    if (_upgrade?.Blueprint is { BuiltCount: > 0 })
      GUILayout.Label($"<color=#fd8>{_upgrade.Blueprint.BuiltCount} pieces are already built, so this blueprint can't be moved. Remove it and place a new one, or keep building.</color>", _small);
    GUILayout.Label(_upgrade?.Blueprint != null
      ? "<color=#9ab>Move / rotate picks the blueprint up onto your hammer: aim, scroll to turn it, click to put it down.</color>"
      : _upgrade != null
        ? "<color=#9ab>The rack becomes a blueprint. Hit the new pieces with the hammer: old chests are swapped out and their contents move into the new ones.</color>"
        : "<color=#9ab>Then aim where it goes: it snaps to floors, walls, other racks and blueprints. Scroll to rotate, click to lay it down.</color>", _small);

    GUILayout.EndVertical();
    GUILayout.EndHorizontal();
    // Only the 22 px title strip drags the window, so drags on the preview and sliders are left to
    // those controls.
    GUI.DragWindow(new(0, 0, 10000, 22));
  }

  static void SetSpacing(float side, float above, float depth)
  {
    Plugin.SideGap.Value = side;
    Plugin.TopGap.Value = above;
    Plugin.DepthGap.Value = depth;
  }

  /// <summary>A gap between chests. A slider plus buttons, because you should not have to drag for three decimals: rounded as it settles.</summary>
  static void Spacing(string label, ConfigEntry<float> entry)
  {
    GUILayout.BeginHorizontal();
    GUILayout.Label(label, GUILayout.Width(120));
    var v = entry.Value;
    // The buttons step by 5 cm and may go past the range for a moment; the clamp below pulls them
    // back.
    if (GUILayout.Button("-", GUILayout.Width(26))) v -= 0.05f;
    v = GUILayout.HorizontalSlider(v, 0f, 2f, GUILayout.MinWidth(80));
    if (GUILayout.Button("+", GUILayout.Width(26))) v += 0.05f;
    GUILayout.Label(v <= 0.001f ? "<b>touching</b>" : $"<b>{v * 100:0} cm</b>", _rich, GUILayout.Width(70));
    GUILayout.EndHorizontal();
    // Rounded to the centimetre and clamped to 0..2 m, e.g. 0.347 becomes 0.35; the 0.004
    // threshold below keeps the config from being rewritten every frame over float noise.
    v = Mathf.Clamp(Mathf.Round(v * 100f) / 100f, 0f, 2f); // one centimetre is plenty, and keeps the config file tidy
    if (Mathf.Abs(v - entry.Value) > 0.004f) entry.Value = v;
  }

  /// <summary>Remember when the window closed, so its own click does not also place a piece.</summary>
  internal static int ClosedFrame = -1;
  internal static float ClosedAt = -10;

  static void Confirm(Layout.Result r)
  {
    var p = Player.m_localPlayer;
    // With a rack to upgrade, the upgrade runs at once; otherwise closing leaves the armed
    // blueprint for the player to aim and place.
    if (_upgrade != null && p != null)
    {
      Racks.Upgrade(_upgrade, r, p);
      Close();
      return;
    }
    Close();
    p?.Message(MessageHud.MessageType.Center, "Aim where the rack goes - it snaps to floors, walls and other racks");
  }

  /// <summary>The model follows the mouse: hold the left button over it and drag to turn it.</summary>
  static void HandleDrag(Rect view)
  {
    var e = Event.current;
    // The press counts only inside the picture, but release and drag are followed anywhere so the
    // turn does not stop at the edge.
    if (e.type == EventType.MouseDown && view.Contains(e.mousePosition)) { _dragging = true; e.Use(); }
    else if (e.type == EventType.MouseUp && _dragging) { _dragging = false; e.Use(); }
    else if (e.type == EventType.MouseDrag && _dragging) { Preview.Spin(e.delta.x * 0.5f); _lastDrag = Time.unscaledTime; e.Use(); }
  }

  static float _lastDrag = -10;

  /// <summary>The chest pick, in pairs, with the piece's own icon on the button.</summary>
  static void ChestButtons()
  {
    if (_chests == null)
      _chests = Enum.GetValues(typeof(ChestType)).Cast<ChestType>()
        .Select(t => new ChestChoice { Type = t, Prefab = Layout.FindChest(t) })
        .Where(x => x.Prefab != null).ToList();

    var per = 2;
    for (var i = 0; i < _chests.Count; i += per)
    {
      GUILayout.BeginHorizontal();
      for (var j = i; j < Mathf.Min(i + per, _chests.Count); j++)
      {
        var t = _chests[j].Type;
        var piece = _chests[j].Prefab.GetComponent<Piece>();
        var pressed = Plugin.Chest.Value == t;
        GUI.backgroundColor = pressed ? new(0.35f, 0.55f, 0.85f) : new(0.25f, 0.27f, 0.32f);
        // Leading spaces leave room for the 32 px icon painted over the left side of the button.
        if (GUILayout.Button("        " + Localization.instance.Localize(piece.m_name), GUILayout.Height(38)) && !pressed)
          Plugin.Chest.Value = t;
        var r = GUILayoutUtility.GetLastRect();
        DrawSprite(new(r.x + 4, r.y + 3, 32, 32), piece.m_icon);
      }
      GUILayout.EndHorizontal();
    }
    GUI.backgroundColor = new(0.25f, 0.27f, 0.32f);
  }

  /// <summary>Paint a texture atlas sprite (crop to its rect) onto the window.</summary>
  static void DrawSprite(Rect r, Sprite s)
  {
    // Drawing only on Repaint avoids painting during layout and input events; the texture rect is
    // scaled to 0..1 UV coordinates for the atlas.
    if (s == null || s.texture == null || Event.current.type != EventType.Repaint) return;
    var uv = s.textureRect;
    var coords = new Rect(uv.x / s.texture.width, uv.y / s.texture.height, uv.width / s.texture.width, uv.height / s.texture.height);
    GUI.DrawTextureWithTexCoords(r, s.texture, coords);
  }

  static void Counter(string label, ConfigEntry<int> entry, int min, int max)
  {
    GUILayout.BeginHorizontal();
    GUILayout.Label(label, GUILayout.Width(60));
    // Clicks past min or max are ignored, so each value stays inside the range given by the
    // caller.
    if (GUILayout.Button("-", GUILayout.Width(34), GUILayout.Height(26)) && entry.Value > min) entry.Value--;
    GUILayout.Label($"<b>{entry.Value}</b>", _rich, GUILayout.Width(36));
    if (GUILayout.Button("+", GUILayout.Width(34), GUILayout.Height(26)) && entry.Value < max) entry.Value++;
    GUILayout.EndHorizontal();
  }

  static void Choice<T>(ConfigEntry<T> entry, string[] labels, int perRow) where T : Enum
  {
    // The enum value is used directly as the grid index, so the labels must list the enum members
    // in declared order starting from zero.
    var current = Convert.ToInt32(entry.Value);
    var now = GUILayout.SelectionGrid(current, labels, perRow);
    if (now != current) entry.Value = (T)Enum.ToObject(typeof(T), now);
  }

  //  while the window is open  //

  [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
  static class MouseCapturePatch
  {
    static void Postfix()
    {
      if (!IsOpen) return;
      // the window needs a free, visible pointer
      ZCursor.LockState = CursorLockMode.None;
      ZCursor.Show();
    }
  }

  /// <summary>The player takes no input while the window is open.</summary>
  [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
  static class TakeInputPatch
  {
    static void Postfix(ref bool __result) { if (IsOpen) __result = false; }
  }

  /// <summary>The game menu does not open on Escape while the designer is open or on the frame it closed.</summary>
  [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
  static class MenuPatch
  {
    static bool Prefix()
    {
      // Returning false skips the menu's own update, so the Escape that closes the designer does
      // not also open the game menu one frame later.
      return !IsOpen && ClosedFrame != Time.frameCount;
    }
  }
}
