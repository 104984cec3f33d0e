// The start: does the host's part and no more. It starts the stand-in world, loads the plug-in as
// BepInEx does, then plays the player's actions from standard input, one a line (see README.md),
// and prints what the game shows: messages, log lines, and the screen when asked.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using CustomStorage;
using UnityEngine;

// Must be set before the next line adds the plug-in, because BaseUnityPlugin's constructor reads
// it to open <GUID>.cfg. With no argument it is BepInEx/config under the working directory.
Paths.ConfigPath = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
WorldHost.Start();
Engine.Frame();
// Count of MessageHud messages already printed. PrintMessages skips that many and then moves it
// on, so each message is printed once.
int shown = 0;
PrintMessages();

string line;
while ((line = System.Console.ReadLine()) != null)
{
    // At most two parts: "give Wood 20" gives "give" and "Wood 20". Blank lines and lines starting
    // with # are skipped.
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#")) continue;
    string rest = words.Length > 1 ? words[1].Trim() : "";
    // Only these exception types are reported, and reading goes on. For example, "look 1 2" fails
    // with IndexOutOfRangeException, and an unknown key name fails with ArgumentException.
    try { Act(words[0], rest); }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException || e is IndexOutOfRangeException)
    {
        System.Console.WriteLine($"? {line}: {e.Message}");
    }
    PrintMessages();
}
WorldHost.Leave();
Engine.Frame();

void Act(string action, string rest)
{
    Player player = Player.m_localPlayer;
    // Each word of rest is read as an invariant float, and 0 where it does not parse: "goto 1 2 x"
    // gives [1, 2, 0].
    float[] xyz = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f).ToArray();
    switch (action)
    {
        case "select": Select(player, rest); Engine.Frame(); break;
        case "look": AimCamera(player).LookAt(new Vector3(xyz[0], xyz[1], xyz[2])); Engine.Frame(); break;
        case "goto":
            player.transform.position = new Vector3(xyz[0], xyz[1], xyz[2]);
            // Puts the camera at the new eye before the frame runs.
            AimCamera(player);
            Engine.Frame();
            break;
        case "key": Engine.Press(Key(rest)); Engine.Frame(); break;
        case "hold": Engine.Hold(Key(rest)); Engine.Frame(); break;
        case "release": Engine.Release(Key(rest)); Engine.Frame(); break;
        case "button": Engine.Press(ZInput.instance.m_buttons[rest]); Engine.Frames(2); break;
        case "click": Engine.Click(rest); Engine.Frame(); break;
        case "drag": Engine.Drag(xyz[0]); Engine.Frames(3); break;
        // AddItem is all or nothing: with too little room the inventory stays as it was and
        // nothing is printed.
        case "give": player.GetInventory().AddItem(Item(rest, out _)); break;
        case "store": Store(player, rest); break;
        case "set":
            // The key is matched case-insensitively in any section, and the first match wins. The
            // printed value is read back, so clamping shows: for a range of 1 to 10, "set <key>
            // 50" prints 10.
            string[] kv = rest.Split(' ', 2);
            BepInEx.Configuration.ConfigDefinition key = plugin.Config.Keys.First(k => k.Key.Equals(kv[0], StringComparison.OrdinalIgnoreCase));
            plugin.Config[key].SetSerializedValue(kv[1]);
            System.Console.WriteLine($"{key.Key} = {plugin.Config[key].GetSerializedValue()}");
            Engine.Frame();
            break;
        // The count is truncated: "frames 2.7" runs 2 frames.
        case "frames": Engine.Frames((int)xyz[0]); break;
        case "screen":
            foreach (string text in Engine.Screen) System.Console.WriteLine("| " + text.Replace("\n", "\n| "));
            PrintWorld(player);
            break;
        default: System.Console.WriteLine($"? unknown action: {action}"); break;
    }
}

// Case-insensitive; an unknown name throws ArgumentException, which the loop reports.
static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

static Transform AimCamera(Player player)
{
    Transform cam = GameCamera.instance.transform;
    cam.position = player.m_eye.position;
    return cam;
}

// The hammer comes out (or the piece list is read anew, as opening the build menu does) and the
// piece is chosen by its name or its prefab's; "none" puts the hammer away.
static void Select(Player player, string name)
{
    ItemDrop.ItemData hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData;
    if (name.Equals("none", StringComparison.OrdinalIgnoreCase))
    {
        player.EquipItem(null);
        System.Console.WriteLine("In hand: nothing");
        return;
    }
    // In place mode only the piece list is refreshed. Otherwise a clone of the hammer's item data
    // is equipped rather than the prefab's own instance.
    if (player.InPlaceMode()) player.UpdateAvailablePiecesList();
    else player.EquipItem(hammer.Clone());
    // Only pieces that GetPieceIndex finds count, matched on the localized name or the prefab
    // name, both ignoring case: "wood chest" and "chest_wood" find the same chest.
    Piece piece = player.m_buildPieces.m_pieces.Select(go => go.GetComponent<Piece>()).FirstOrDefault(p =>
        p != null && player.m_buildPieces.GetPieceIndex(p, out _, out _)
        && (Localization.instance.Localize(p.m_name).Equals(name, StringComparison.OrdinalIgnoreCase) || p.name.Equals(name, StringComparison.OrdinalIgnoreCase)));
    if (piece == null)
    {
        System.Console.WriteLine($"The hammer has no piece {name}");
        return;
    }
    player.m_buildPieces.GetPieceIndex(piece, out Vector2Int at, out Piece.PieceCategory category);
    player.m_buildPieces.SetCategory(category);
    player.m_buildPieces.SetSelected(at);
    System.Console.WriteLine("In hand: " + Localization.instance.Localize(player.GetSelectedPiece().m_name));
}

static ItemDrop.ItemData Item(string rest, out int amount)
{
    string[] w = rest.Split(' ');
    // "Wood 20" is the prefab name, then the amount. A missing amount throws
    // IndexOutOfRangeException and a non-number throws FormatException, both reported by the loop.
    amount = int.Parse(w[1], CultureInfo.InvariantCulture);
    ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(w[0]).GetComponent<ItemDrop>().m_itemData.Clone();
    item.m_stack = amount;
    return item;
}

// From the inventory into the nearest chest in the world.
static void Store(Player player, string rest)
{
    ItemDrop.ItemData item = Item(rest, out int amount);
    // Only containers with a ZDO count, which leaves out placement ghosts. With none, First throws
    // InvalidOperationException, which the loop reports.
    Container chest = UnityEngine.Object.FindObjectsOfType<Container>().Where(c => c.m_nview.IsValid())
        .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).First();
    // The amount is capped at what the player holds: "store Wood 50" with 30 wood stores 30. The
    // player loses them only if the chest took the whole stack.
    amount = Math.Min(amount, player.GetInventory().CountItems(item.m_shared.m_name));
    item.m_stack = amount;
    if (amount > 0 && chest.GetInventory().AddItem(item)) player.GetInventory().RemoveItem(item.m_shared.m_name, amount);
    System.Console.WriteLine($"Stored {amount} {Localization.instance.Localize(item.m_shared.m_name)} in the {Localization.instance.Localize(chest.m_name)}");
}

// What the world draws besides the screen: the placement ghost and the holograms (ghost layer) around it.
static void PrintWorld(Player player)
{
    GameObject ghost = player.m_placementGhost;
    if (ghost != null && ghost.activeInHierarchy) System.Console.WriteLine($"World: placing at {ghost.transform.position}");
    // Counts enabled renderers on the ghost layer, except those of the placement ghost's own
    // piece. GetComponentInParent looks at the renderer's own object first.
    int holograms = UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Count(r => r.enabled
        && r.gameObject.layer == LayerMask.NameToLayer("ghost") && (ghost == null || r.GetComponentInParent<Piece>()?.gameObject != ghost));
    System.Console.WriteLine($"World: {holograms} hologram parts drawn");
    foreach (Container chest in UnityEngine.Object.FindObjectsOfType<Container>().Where(c => c.m_nview.IsValid() && c.GetInventory().NrOfItems() > 0))
        System.Console.WriteLine($"World: {Localization.instance.Localize(chest.m_name)} at {chest.transform.position} holds "
            + string.Join(", ", chest.GetInventory().GetAllItems().Select(i => $"{Localization.instance.Localize(i.m_shared.m_name)} {i.m_stack}")));
}

void PrintMessages()
{
    // Before the HUD exists nothing is printed and shown stays as it is, so those messages come
    // out on a later call.
    if (MessageHud.instance == null) return;
    foreach (string m in MessageHud.instance.m_messages.Skip(shown)) System.Console.WriteLine("[Message] " + m);
    shown = MessageHud.instance.m_messages.Count;
}
