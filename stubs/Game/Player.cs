// Stand-in for the game: the player. In build mode the placement ghost follows the camera's ray
// within reach and snaps by its snap points; a click (the "Attack" button) places the chosen piece.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum PlayerStatType { Builds }

public class Skills
{
    public enum SkillType { None }

    public readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    /// <summary>
    /// Here the factor is added to the level itself; in the game it adds progress toward the next
    /// level.
    /// </summary>
    public void RaiseSkill(SkillType skill, float factor)
    {
        m_levels.TryGetValue(skill, out float level);
        m_levels[skill] = level + factor;
    }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_stamina = 100f, m_maxStamina = 100f, m_staminaRegen = 6f;
    protected float m_staminaUsedTime = -10f;
    public Skills m_skills = new Skills();

    public bool IsDead() => m_health <= 0f;
    public bool HaveStamina(float amount) => m_stamina >= amount;

    public void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaUsedTime = Time.time;
    }

    public void RaiseSkill(Skills.SkillType skill, float value) => m_skills.RaiseSkill(skill, value);

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public PieceTable m_buildPieces;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Transform m_eye;
    public float m_maxPlaceDistance = 8f;
    public int m_placeRayMask;
    public bool m_noPlacementCost;
    public int m_placeRotation;
    public GameObject m_placementGhost;
    private Piece _ghostOf;
    public float m_lastToolUseTime, m_placeDelay = 0.4f, m_removePressedTime;

    private void Awake()
    {
        m_placeRayMask = LayerMask.GetMask("Default", "terrain", "piece", "piece_nonsolid");
        m_eye = new GameObject("EyePos").transform;
        m_eye.SetParent(transform, false);
        m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) Destroy(m_placementGhost);
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        if (Time.time - m_staminaUsedTime > 1f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * Time.deltaTime);
        UpdatePlacement(TakeInput(), Time.deltaTime);
        if (InPlaceMode()) UpdatePlacementGhost(false);
    }

    /// <summary>The game's hook once the local player is in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible();

    /// <summary>Takes the item in hand; a tool with a piece table puts the player in build mode.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        m_buildPieces = item?.m_shared.m_buildPieces;
        UpdateAvailablePiecesList();
    }

    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => m_buildPieces?.GetSelectedPiece();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailablePiecesList() => m_buildPieces?.UpdateAvailable(m_knownRecipes, m_noPlacementCost);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            return;
        }
        Piece piece = GetSelectedPiece();
        if (takeInput && piece != null && ZInput.GetButtonDown("Attack") && Time.time - m_lastToolUseTime > m_placeDelay && TryPlacePiece(piece))
            m_lastToolUseTime = Time.time;
    }

    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        _ghostOf = GetSelectedPiece();
        if (_ghostOf == null) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(_ghostOf.gameObject, transform.position, Quaternion.identity); }
        finally { ZNetView.m_forceDisableInit = false; }
        foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = LayerMask.NameToLayer("ghost");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null || _ghostOf != GetSelectedPiece()) SetupPlacementGhost();
        if (m_placementGhost == null) return;
        Transform cam = GameCamera.instance.transform;
        bool hit = Physics.Raycast(cam.position, cam.forward, out RaycastHit h, 50f, m_placeRayMask)
                   && Vector3.Distance(m_eye.position, h.point) <= m_maxPlaceDistance;
        if (m_placementGhost.activeSelf != hit) m_placementGhost.SetActive(hit);
        if (!hit) return;
        m_placementGhost.transform.SetPositionAndRotation(h.point, Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f));
        Snap();
    }

    /// <summary>Moves the ghost so that its snap point nearest to one offered nearby lies on it (within 1 m).</summary>
    private void Snap()
    {
        List<Transform> mine = m_placementGhost.GetComponentsInChildren<Transform>().Where(t => t.CompareTag("snappoint")).ToList();
        if (mine.Count == 0) return;
        Vector3 at = m_placementGhost.transform.position;
        var offered = new List<Transform>();
        Piece.GetSnapPoints(at, mine.Max(t => Vector3.Distance(t.position, at)) + 1f, offered, new List<Piece>());
        var best = mine.SelectMany(m => offered.Select(o => o.position - m.position)).OrderBy(d => d.sqrMagnitude).FirstOrDefault();
        if (offered.Count > 0 && best.magnitude < 1f) m_placementGhost.transform.position = at + best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        // Only the ghost and the resources are checked here; the game also refuses a placement
        // that lacks its crafting station in range or that lies inside another player's ward.
        if (m_placementGhost == null || !m_placementGhost.activeSelf) return false;
        if (!m_noPlacementCost)
        {
            if (piece.m_resources.Any(r => r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount))
            {
                Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return false;
            }
            foreach (Piece.Requirement r in piece.m_resources.Where(r => r.m_resItem != null))
                m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, false);
        return true;
    }

    /// <summary>The piece goes into the world where asked, built by this player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool effects)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        go.GetComponent<Piece>().SetCreator(Game.instance.GetPlayerProfile().GetPlayerID());
    }

    public float GetBuildStamina() => m_rightItem?.m_shared.m_attack.m_attackStamina ?? 0f;
    public float GetPlaceDurability(ItemDrop.ItemData tool) => tool.m_shared.m_useDurabilityDrain;
}
