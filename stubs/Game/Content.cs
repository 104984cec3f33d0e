// Stand-in for the game: its content, all in one place. Sizes, costs, stack sizes, ranges and
// stamina are approximate, not the game's own; icons and textures are blank placeholders.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class Content
{
    internal static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        ["item_wood"] = "Wood", ["item_finewood"] = "Fine wood", ["item_iron"] = "Iron", ["item_blackmetal"] = "Black metal",
        ["item_grausten"] = "Grausten", ["item_ashwood"] = "Ashwood", ["item_hammer"] = "Hammer",
        ["piece_workbench"] = "Workbench", ["piece_ward"] = "Ward",
        ["piece_chestwood"] = "Wood chest", ["piece_chest"] = "Reinforced chest", ["piece_chestblackmetal"] = "Black metal chest",
        ["piece_chestbarrel"] = "Barrel", ["piece_chestprivate"] = "Personal chest", ["piece_chestgrausten"] = "Grausten chest",
        ["piece_woodfloor"] = "Wood floor 1x1", ["piece_woodpole"] = "Wood pole", ["piece_ashwoodfloor"] = "Ashwood floor 1x1",
        ["piece_ashwoodpole"] = "Ashwood pole",
        ["msg_missingrequirement"] = "Missing requirements", ["msg_missingstation"] = "Requires a crafting station nearby",
        ["msg_privatezone"] = "This area is protected by a ward", ["hud_notenoughstamina"] = "Not enough stamina",
    };

    private static readonly Sprite Icon = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
    private static readonly Material Plain = new Material(Shader.Find("Standard")) { mainTexture = new Texture2D(4, 4) };

    /// <summary>Every item and piece prefab, under holder (kept inactive); returns the items.</summary>
    internal static List<GameObject> Build(Transform holder)
    {
        GameObject Item(string name, string token, int maxStack)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("item") };
            go.transform.SetParent(holder, false);
            ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = token;
            data.m_shared.m_maxStackSize = maxStack;
            data.m_dropPrefab = go;
            return go;
        }

        GameObject wood = Item("Wood", "$item_wood", 50), fine = Item("FineWood", "$item_finewood", 50), iron = Item("Iron", "$item_iron", 30);
        GameObject black = Item("BlackMetal", "$item_blackmetal", 30), stone = Item("Grausten", "$item_grausten", 50), ash = Item("Ashwood", "$item_ashwood", 50);
        GameObject hammer = Item("Hammer", "$item_hammer", 1);
        ItemDrop.ItemData.SharedData tool = hammer.GetComponent<ItemDrop>().m_itemData.m_shared;
        tool.m_buildPieces = new PieceTable();
        tool.m_attack.m_attackStamina = 5f;
        tool.m_useDurability = true;

        CraftingStation bench = null;
        GameObject MakePiece(string name, string token, Piece.PieceCategory category, Vector3 size, params (GameObject item, int amount)[] cost)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
            go.transform.SetParent(holder, false);
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_category = category;
            piece.m_icon = Icon;
            piece.m_craftingStation = bench;
            piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = c.item.GetComponent<ItemDrop>(), m_amount = c.amount }).ToArray();
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, size.y / 2f, 0f);
            box.size = size;
            var model = new GameObject("model") { layer = go.layer };
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(box.center, size) };
            model.AddComponent<MeshRenderer>().sharedMaterials = new[] { Plain };
            tool.m_buildPieces.m_pieces.Add(go);
            return go;
        }

        void SnapPoints(GameObject piece, params Vector3[] points)
        {
            foreach (Vector3 p in points)
            {
                var sp = new GameObject("_snappoint") { tag = "snappoint" };
                sp.transform.SetParent(piece.transform, false);
                sp.transform.localPosition = p;
            }
        }

        void Chest(string name, string token, Vector3 size, int w, int h, Container.PrivacySetting privacy, params (GameObject, int)[] cost)
        {
            Container c = MakePiece(name, token, Piece.PieceCategory.Furniture, size, cost).AddComponent<Container>();
            c.m_name = token;
            c.m_width = w;
            c.m_height = h;
            c.m_privacy = privacy;
        }

        GameObject workbench = MakePiece("workbench", "$piece_workbench", Piece.PieceCategory.Crafting, new Vector3(2f, 1f, 1f), (wood, 10));
        bench = workbench.AddComponent<CraftingStation>();
        bench.m_name = "$piece_workbench";
        MakePiece("ward", "$piece_ward", Piece.PieceCategory.Misc, new Vector3(0.4f, 1.5f, 0.4f), (wood, 5)).AddComponent<PrivateArea>();

        Chest("chest_wood", "$piece_chestwood", new Vector3(1f, 0.8f, 0.6f), 5, 2, Container.PrivacySetting.Public, (wood, 10));
        Chest("chest_reinforced", "$piece_chest", new Vector3(1.2f, 0.9f, 0.8f), 6, 4, Container.PrivacySetting.Public, (fine, 10), (iron, 2));
        Chest("chest_blackmetal", "$piece_chestblackmetal", new Vector3(1.6f, 1f, 0.9f), 8, 4, Container.PrivacySetting.Public, (fine, 10), (black, 6));
        Chest("chest_barrel", "$piece_chestbarrel", new Vector3(0.8f, 1f, 0.8f), 6, 2, Container.PrivacySetting.Public, (fine, 10));
        Chest("chest_personal", "$piece_chestprivate", new Vector3(1f, 0.8f, 0.7f), 3, 2, Container.PrivacySetting.Private, (fine, 12), (iron, 2));
        Chest("chest_grausten", "$piece_chestgrausten", new Vector3(1.4f, 1f, 0.9f), 7, 4, Container.PrivacySetting.Public, (stone, 10), (iron, 2));

        Vector3 floor = new Vector3(1f, 0.1f, 1f), pole = new Vector3(0.2f, 1f, 0.2f);
        Vector3[] corners = { new Vector3(-0.5f, 0.1f, -0.5f), new Vector3(0.5f, 0.1f, -0.5f), new Vector3(-0.5f, 0.1f, 0.5f), new Vector3(0.5f, 0.1f, 0.5f) };
        Vector3[] ends = { Vector3.zero, Vector3.up };
        SnapPoints(MakePiece("wood_floor_1x1", "$piece_woodfloor", Piece.PieceCategory.Building, floor, (wood, 1)), corners);
        SnapPoints(MakePiece("wood_pole", "$piece_woodpole", Piece.PieceCategory.Building, pole, (wood, 1)), ends);
        SnapPoints(MakePiece("ashwood_floor_1x1", "$piece_ashwoodfloor", Piece.PieceCategory.Building, floor, (ash, 1)), corners);
        SnapPoints(MakePiece("ashwood_pole_1m", "$piece_ashwoodpole", Piece.PieceCategory.Building, pole, (ash, 1)), ends);

        return new List<GameObject> { wood, fine, iron, black, stone, ash, hammer };
    }
}
