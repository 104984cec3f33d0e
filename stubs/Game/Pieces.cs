// Stand-in for the game: pieces, the hammer's piece table, crafting stations, wards and chests.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData { }
public class TombStone : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true, m_allowedInDungeons, m_canRotate = true, m_clipEverything;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public ZNetView m_nview;
    private long m_creator;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) => m_creator = uid;

    public long GetCreator() => m_creator;
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    /// <summary>What the piece cost, left on the ground where it stood.</summary>
    public void DropResources(HitData hitData)
    {
        foreach (Requirement r in m_resources.Where(r => r.m_resItem != null && r.m_amount > 0))
            ItemDrop.DropItem(r.m_resItem.m_itemData, r.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }

    /// <summary>Pieces in the world (placement ghosts are not) within radius.</summary>
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(FindObjectsOfType<Piece>().Where(x => x.m_nview != null && x.m_nview.IsValid() && Vector3.Distance(x.transform.position, p) < radius));

    /// <summary>The snap points of the pieces near point, for the placement ghost to snap to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        GetAllPiecesInRadius(point, radius, pieces);
        foreach (Piece piece in pieces)
            points.AddRange(piece.GetComponentsInChildren<Transform>().Where(t => t.CompareTag("snappoint") && Vector3.Distance(t.position, point) < radius));
    }
}

/// <summary>The pieces a tool builds, and the player's choice among those available.</summary>
public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Skills.SkillType m_skill;
    public Piece.PieceCategory m_selectedCategory;
    private readonly Dictionary<Piece.PieceCategory, List<Piece>> _available = new Dictionary<Piece.PieceCategory, List<Piece>>();
    private readonly Dictionary<Piece.PieceCategory, Vector2Int> _selected = new Dictionary<Piece.PieceCategory, Vector2Int>();

    public void UpdateAvailable(HashSet<string> knownRecipes, bool noPlacementCost)
    {
        _available.Clear();
        foreach (Piece p in m_pieces.Where(go => go != null).Select(go => go.GetComponent<Piece>()))
            if (p != null && p.m_enabled && (noPlacementCost || knownRecipes.Contains(p.m_name)))
            {
                if (!_available.TryGetValue(p.m_category, out List<Piece> list)) _available[p.m_category] = list = new List<Piece>();
                list.Add(p);
            }
    }

    public bool GetPieceIndex(Piece p, out Vector2Int index, out Piece.PieceCategory category)
    {
        foreach (KeyValuePair<Piece.PieceCategory, List<Piece>> kv in _available)
            if (kv.Value.Contains(p))
            {
                index = new Vector2Int(kv.Value.IndexOf(p), 0);
                category = kv.Key;
                return true;
            }
        index = default;
        category = default;
        return false;
    }

    public void SetCategory(Piece.PieceCategory category) => m_selectedCategory = category;
    public void SetSelected(Vector2Int p) => _selected[m_selectedCategory] = p;

    public Piece GetSelectedPiece() =>
        _available.TryGetValue(m_selectedCategory, out List<Piece> list) && _selected.TryGetValue(m_selectedCategory, out Vector2Int at) && at.x < list.Count
            ? list[at.x] : null;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        FindObjectsOfType<CraftingStation>().FirstOrDefault(s => s.m_name == name && s.GetComponent<ZNetView>().IsValid()
            && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
}

/// <summary>A ward: inside its radius only the one who built it may build.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;

    /// <summary>
    /// Only the ward's builder is let in here, and flash and wardCheck are ignored; in the game a
    /// ward also admits the players it permits, can be switched off, and flashes when flash is set.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        long me = Game.instance.GetPlayerProfile().GetPlayerID();
        return !FindObjectsOfType<PrivateArea>().Any(a => a.GetComponent<Piece>() is Piece p && p.m_nview.IsValid()
            && p.GetCreator() != me && Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "";
    public int m_width = 4, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public Vagon m_wagon;
    public ZNetView m_nview;
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
    }

    private void OnDestroy() => OnDestroyed();

    /// <summary>The game's hook for a chest that goes away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed() { }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

    /// <summary>A private chest is open to its builder alone.</summary>
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || GetComponent<Piece>().GetCreator() == playerID;
}
