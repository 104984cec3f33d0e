using UnityEngine;

namespace CustomStorage;

/// <summary>One piece of a rack: a piece prefab, where it goes, how it turns, and whether it blocks.</summary>
internal sealed class Part
{
  public string Prefab;
  public Vector3 Pos;
  public float Yaw;
  /// <summary>
  /// Tier is set by the layout code; nothing in this file reads it.
  /// </summary>
  public int Tier;
  public bool Blocking;
}
