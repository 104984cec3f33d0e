// Stand-in for the game: the running game, the world and its global keys, and WorldHost, the one
// call that starts a world (for the example and the tests alike) and leaves it again.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys { NoBuildCost, NoWorkbench }

public class PlayerProfile
{
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    public long GetPlayerID() => 1001L;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_durabilityRate = 1f;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The game's calls between peers start here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => ZRoutedRpc.instance = new ZRoutedRpc(ZNet.GetUID());

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount)
    {
        m_playerProfile.m_playerStats.TryGetValue(stat, out float value);
        m_playerProfile.m_playerStats[stat] = value + amount;
    }
}

public class World
{
    public string m_seedName;
    public int m_seed;
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public World m_world;
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public static class WorldHost
{
    private static GameObject _root;

    /// <summary>A world on flat ground with every prefab, and the local player spawned at the origin, hammer in hand, inventory empty.</summary>
    public static void Start(string seedName = "StandIn", int seed = 12345)
    {
        _root = new GameObject("_GameMain");
        var prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        prefabs.transform.SetParent(_root.transform, false);
        List<GameObject> items = Content.Build(prefabs.transform);

        ZInput.instance = new ZInput();
        Add<ZNet>();
        Add<ZNetScene>(s => s.m_prefabs.AddRange(prefabs.transform.GetComponentsInChildren<Transform>(true).Where(t => t.parent == prefabs.transform).Select(t => t.gameObject)));
        Add<ObjectDB>(db => db.m_items.AddRange(items));
        Add<Game>().Start();
        WorldGenerator.instance = new WorldGenerator { m_world = new World { m_seedName = seedName, m_seed = seed } };
        ZoneSystem.instance = new ZoneSystem();
        Add<Hud>();
        Add<MessageHud>();
        Add<Menu>();
        Add<GameCamera>();

        var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.SetParent(_root.transform, false);
        BoxCollider box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(4000f, 1f, 4000f);

        Player player = Add<Player>();
        ItemDrop.ItemData hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone();
        player.m_knownRecipes.UnionWith(hammer.m_shared.m_buildPieces.m_pieces.Select(p => p.GetComponent<Piece>().m_name));
        Player.m_localPlayer = player;
        player.EquipItem(hammer);
        player.OnSpawned();
        GameCamera.instance.transform.SetPositionAndRotation(player.m_eye.position, Quaternion.identity);
    }

    /// <summary>Destroys the world, so ZNet.instance and the local player are null again.</summary>
    public static void Leave()
    {
        UnityEngine.Object.DestroyImmediate(_root);
        ZRoutedRpc.instance = null;
        WorldGenerator.instance = null;
        ZoneSystem.instance = null;
        ZInput.instance = null;
    }

    /// <summary>Made inactive so that its fields are set before Awake, as a scene's are.</summary>
    private static T Add<T>(Action<T> setup = null) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        go.transform.SetParent(_root.transform, false);
        T c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(true);
        return c;
    }
}
