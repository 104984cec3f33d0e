/*
 * Shows a centred, dark-backed text box telling the player which keys apply right now. One message
 * is picked by priority: the aimed blueprint's own line, then the armed rack blueprint's
 * description with its snap and design keys, then an aimed rack's size with the upgrade key.
 * Nothing shows while the designer window is open, the HUD is hidden, or typing or a menu is
 * active.
 */
using UnityEngine;

namespace CustomStorage;

/// <summary>The small hint on screen: what the keys do now.</summary>
internal static class Hint
{
  static GUIStyle _style;

  /// <summary>The two keys' names, in Valheim's own words ("Q / E" if they cannot be read).</summary>
  static string SnapKeys()
  {
    string left = null, right = null;
    // Reading the bindings can throw before input is ready; the catch leaves both names null so
    // the fallback applies.
    try
    {
      left = ZInput.instance?.GetBoundKeyString("TabLeft", true);
      right = ZInput.instance?.GetBoundKeyString("TabRight", true);
    }
    catch
    {
      /* input not up yet */
    }

    // If either name is missing, both fall back together, so the hint never shows half a pair.
    return string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right) ? "Q / E" : left + " / " + right;
  }

  internal static void Draw()
  {
    if (!Plugin.ModEnabled.Value || DesignWindow.IsOpen) return;
    if (Hud.instance == null || Hud.IsUserHidden()) return;
    var p = Player.m_localPlayer;
    if (p == null || Plugin.TypingOrMenu() || Hud.IsPieceSelectionVisible()) return;

    // the aimed blueprint's own line comes first
    string text = null;
    if (Builder.TargetBp != null) text = Builder.TargetInfo;
    else if (BlueprintPiece.Selected(p))
      text = $"<b>Storage Rack</b>  {BlueprintPiece.Describe(BlueprintPiece.Current)}"
        + (BlueprintPiece.Current?.Warning != null ? $"\n<color=#f88>{BlueprintPiece.Current.Warning}</color>" : "")
        + $"\nAim to move it, scroll to rotate, click to place. Snaps to floors, walls, other racks and blueprints.\n"
        + $"[<color=#fd4>{SnapKeys()}</color>] pick the corner it snaps by   "
        + $"[<color=#fd4>Shift</color>] hold for no snapping"
        + (Plugin.DesignKey.Value == KeyCode.None ? "" : $"   [<color=#fd4>{Plugin.DesignKey.Value}</color>] change design");
    else if (Builder.AimedRack != null && Plugin.UpgradeKey.Value != KeyCode.None)
    {
      var d = Builder.AimedRack.Design;
      text = $"<b>Storage rack</b>" + (d == null ? "" : $"  {d.Cols} x {d.Rows} x {d.Depth} {d.Chest}")
        + $"\n[<color=#fd4>{Plugin.UpgradeKey.Value}</color>] upgrade / redesign";
    }
    if (string.IsNullOrEmpty(text)) return;

    if (_style == null) _style = new(GUI.skin.label) { alignment = TextAnchor.UpperCenter, richText = true, fontSize = 16, wordWrap = true };
    // Width is capped at 760 px; on a 600 px screen it becomes 560.
    var w = Mathf.Min(760, Screen.width - 40);
    var content = new GUIContent(text);
    // Height comes from the wrapped text at the label's inner width (20 px narrower) plus 12 px of
    // padding.
    var height = _style.CalcHeight(content, w - 20) + 12;
    var rect = new Rect((Screen.width - w) / 2, Screen.height * 0.58f, w, height);
    var prev = GUI.color;
    // Tints the white texture to translucent black; the old colour is restored so the label text
    // is not tinted too.
    GUI.color = new(0, 0, 0, 0.55f);
    GUI.DrawTexture(rect, Texture2D.whiteTexture);
    GUI.color = prev;
    GUI.Label(new(rect.x + 10, rect.y + 6, rect.width - 20, rect.height - 6), content, _style);
  }
}
