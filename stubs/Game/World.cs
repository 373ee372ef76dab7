// Stand-in for the game's own content and start-up (assembly_valheim): the items, a hammer whose
// piece table holds a handful of vanilla build pieces, their texts in English and Russian, and a
// world as the game starts one (network, scene, HUD, camera, player). Plain working replacement
// for running the mod outside the game; the host (example or tests) calls it in the game's place.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Door is an empty component in this stub, unlike the game's Door, which opens and closes when
/// used.
/// </summary>
public class Door : MonoBehaviour { }

public static class World
{
    static readonly Dictionary<string, (string English, string Russian)> texts = new Dictionary<string, (string, string)>
    {
        ["item_wood"] = ("Wood", "Древесина"), ["item_stone"] = ("Stone", "Камень"), ["item_iron"] = ("Iron", "Железо"),
        ["item_finewood"] = ("Fine wood", "Отборная древесина"), ["item_roundlog"] = ("Core wood", "Смолистая древесина"),
        ["item_hammer"] = ("Hammer", "Молот"),
        ["piece_woodpole2"] = ("Wood pole", "Деревянный столб"), ["piece_woodiron_pole"] = ("Wood iron pole", "Столб из дерева и железа"),
        ["piece_darkwood_pole"] = ("Darkwood pole", "Столб из тёмного дерева"), ["piece_wood_pole_log"] = ("Log pole", "Бревенчатый столб"),
        ["piece_woodbeam"] = ("Wood beam", "Деревянная балка"), ["piece_woodiron_beam"] = ("Wood iron beam", "Балка из дерева и железа"),
        ["piece_woodfloor"] = ("Wood floor 2x2", "Деревянный пол 2x2"), ["piece_stonefloor"] = ("Stone floor 2x2", "Каменный пол 2x2"),
        ["piece_woodwall"] = ("Wood wall", "Деревянная стена"), ["piece_stonewall"] = ("Stone wall 2x2", "Каменная стена 2x2"),
        ["piece_woodfloor1x1"] = ("Wood floor 1x1", "Деревянный пол 1x1"), ["piece_ironfloor1x1"] = ("Iron floor 1x1", "Железный пол 1x1"),
        ["piece_woodroof"] = ("Wood roof", "Деревянная крыша"), ["piece_darkwoodroof"] = ("Darkwood roof", "Крыша из тёмного дерева"),
        ["piece_wooddoor"] = ("Wood door", "Деревянная дверь"), ["piece_workbench"] = ("Workbench", "Верстак"),
        ["piece_guardstone"] = ("Ward", "Оберег"), ["piece_chestwood"] = ("Chest", "Сундук"),
        ["button_lmb"] = ("LMB", "ЛКМ"), ["button_rmb"] = ("RMB", "ПКМ"), ["button_mmb"] = ("MMB", "СКМ"),
        ["hud_place"] = ("Place", "Поставить"), ["hud_copy"] = ("Copy", "Копировать"),
    };

    /// <summary>Starts a world with its content: this machine's uid, the world's uid, server or client.</summary>
    public static void Start(long uid = 1001L, long worldUID = 4242L, bool server = true, string savePath = null)
    {
        ZNet.SetUID(uid);
        Localization.Translations["English"] = texts.ToDictionary(t => t.Key, t => t.Value.English);
        Localization.Translations["Russian"] = texts.ToDictionary(t => t.Key, t => t.Value.Russian);
        Localization.instance.SetLanguage("English");
        Game.m_worldLevel = 0;
        var game = new GameObject("_GameMain");
        game.AddComponent<Game>();
        game.AddComponent<ZoneSystem>();
        var objectDB = game.AddComponent<ObjectDB>();
        objectDB.m_items.AddRange(new[] { Item("Wood", "item_wood", 50), Item("Stone", "item_stone", 50), Item("Iron", "item_iron", 30),
            Item("FineWood", "item_finewood", 50), Item("RoundLog", "item_roundlog", 50) });
        var hammer = Item("Hammer", "item_hammer", 1);
        objectDB.m_items.Add(hammer);
        var table = new GameObject("_HammerPieceTable");
        table.SetActive(false);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();
        new ZDOMan(uid);
        var net = new GameObject("_NetScene");
        net.SetActive(false);
        var znet = net.AddComponent<ZNet>();
        znet.m_isServer = server; znet.m_worldUID = worldUID; znet.m_worldSavePath = savePath ?? System.IO.Path.GetTempFileName();
        var scene = net.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(Pieces(table.GetComponent<PieceTable>()));
        scene.m_prefabs.AddRange(objectDB.m_items);
        net.SetActive(true);
        var hud = new GameObject("_GameHud");
        hud.AddComponent<Hud>();
        hud.AddComponent<InventoryGui>();
        hud.AddComponent<KeyHints>();
        new GameObject("_GameCamera").AddComponent<GameCamera>();
        new ZRoutedRpc(server);
    }

    /// <summary>The local player, standing at position, with the hammer in its inventory and all materials known.</summary>
    public static Player SpawnPlayer(Vector3 position, long playerID = 7001L, string name = "Host")
    {
        var go = new GameObject("Player");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        player.SetPlayerID(playerID, name);
        foreach (var item in ObjectDB.instance.m_items) player.m_knownMaterial.Add(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        if (!Player.m_localPlayer) Player.m_localPlayer = player;
        return player;
    }

    /// <summary>Puts the hammer in the player's hand.</summary>
    public static void EquipHammer(Player player)
    {
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
        player.EquipItem(player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_hammer"));
    }

    /// <summary>Places a piece as the game does: a new ZDO, then the object created for it.</summary>
    public static GameObject Place(string prefab, Vector3 position, Quaternion rotation, long creator = 0L)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
        zdo.SetRotation(rotation);
        zdo.Set(ZDOVars.s_creator, creator);
        return ZNetScene.instance.CreateObject(zdo);
    }

    static GameObject Item(string name, string token, int maxStack)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$" + token;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    static List<GameObject> Pieces(PieceTable table)
    {
        var prefabs = new List<GameObject>();
        var icon = new Texture2D(64, 64);
        var woodEffect = new GameObject("vfx_Place_wood"); woodEffect.SetActive(false);
        var stoneEffect = new GameObject("vfx_Place_stone"); stoneEffect.SetActive(false);
        var workbench = PiecePrefab("piece_workbench", "piece_workbench", null, woodEffect, new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0) }, Box(new Vector3(0, 0.5f, 0), Vector3.one), ("Wood", 10));
        var station = workbench.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        GameObject make(string name, string token, GameObject effect, Vector3[] snaps, Action<GameObject> colliders, params (string, int)[] cost) =>
            PiecePrefab(name, token, station, effect, snaps, colliders, cost);
        Vector3[] pole = { new Vector3(0, 0, 0), new Vector3(0, 2, 0) };
        Vector3[] tile = { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(-0.5f, 0, 0.5f), new Vector3(0.5f, 0, 0.5f) };
        Vector3[] roof = { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(-1, 1, 1), new Vector3(1, 1, 1) };
        var roofMesh = new Mesh { vertices = new[] { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(-1, 1, 1), new Vector3(1, 1, 1) }, triangles = new[] { 0, 2, 1, 1, 2, 3 } };
        roofMesh.UploadMeshData(true);
        prefabs.Add(make("wood_pole2", "piece_woodpole2", woodEffect, pole, Box(new Vector3(0, 1, 0), new Vector3(0.25f, 2, 0.25f)), ("Wood", 2)));
        prefabs.Add(make("woodiron_pole", "piece_woodiron_pole", woodEffect, pole, Box(new Vector3(0, 1, 0), new Vector3(0.25f, 2, 0.25f)), ("Wood", 2), ("Iron", 1)));
        prefabs.Add(make("darkwood_pole", "piece_darkwood_pole", woodEffect, pole, Box(new Vector3(0, 1, 0), new Vector3(0.25f, 2, 0.25f)), ("FineWood", 2)));
        prefabs.Add(make("wood_pole_log", "piece_wood_pole_log", woodEffect, pole, Box(new Vector3(0, 1, 0), new Vector3(0.25f, 2, 0.25f)), ("RoundLog", 2)));
        prefabs.Add(make("wood_beam", "piece_woodbeam", woodEffect, new[] { new Vector3(-1, 0, 0), new Vector3(0, 0, 0), new Vector3(1, 0, 0) }, Box(Vector3.zero, new Vector3(2, 0.25f, 0.25f)), ("Wood", 2)));
        prefabs.Add(make("woodiron_beam", "piece_woodiron_beam", woodEffect, new[] { new Vector3(-1, 0, 0), new Vector3(1, 0, 0) }, Box(Vector3.zero, new Vector3(2, 0.25f, 0.25f)), ("Wood", 2), ("Iron", 1)));
        prefabs.Add(make("wood_floor", "piece_woodfloor", woodEffect, new[] { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(-1, 0, 1), new Vector3(1, 0, 1), new Vector3(0, 0, -1), new Vector3(0, 0, 1), new Vector3(-1, 0, 0), new Vector3(1, 0, 0) }, Box(new Vector3(0, -0.05f, 0), new Vector3(2, 0.1f, 2)), ("Wood", 4)));
        prefabs.Add(make("stone_floor_2x2", "piece_stonefloor", stoneEffect, new[] { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(-1, 0, 1), new Vector3(1, 0, 1) }, Box(new Vector3(0, -0.25f, 0), new Vector3(2, 0.5f, 2)), ("Stone", 6)));
        prefabs.Add(make("woodwall", "piece_woodwall", woodEffect, new[] { new Vector3(-1, 0, 0), new Vector3(1, 0, 0), new Vector3(-1, 2, 0), new Vector3(1, 2, 0) }, Box(new Vector3(0, 1, 0), new Vector3(2, 2, 0.2f)), ("Wood", 2)));
        prefabs.Add(make("stone_wall_2x2", "piece_stonewall", stoneEffect, new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(-1, 1, 0), new Vector3(1, 1, 0) }, Box(Vector3.zero, new Vector3(2, 2, 0.4f)), ("Stone", 6)));
        prefabs.Add(make("wood_floor_1x1", "piece_woodfloor1x1", woodEffect, tile, Box(new Vector3(0, -0.05f, 0), new Vector3(1, 0.1f, 1)), ("Wood", 1)));
        prefabs.Add(make("iron_floor_1x1", "piece_ironfloor1x1", stoneEffect, tile, Box(new Vector3(0, -0.1f, 0), new Vector3(1, 0.2f, 1)), ("Iron", 1)));
        prefabs.Add(make("wood_roof", "piece_woodroof", woodEffect, roof, MeshShape(roofMesh), ("Wood", 2)));
        prefabs.Add(make("darkwood_roof", "piece_darkwoodroof", woodEffect, roof, MeshShape(roofMesh), ("FineWood", 2)));
        var door = make("wood_door", "piece_wooddoor", woodEffect, pole, Box(new Vector3(0, 1, 0), new Vector3(1, 2, 0.1f)), ("Wood", 4));
        door.AddComponent<Door>();
        var ward = make("guard_stone", "piece_guardstone", stoneEffect, pole, Box(new Vector3(0, 1, 0), new Vector3(0.5f, 2, 0.5f)), ("FineWood", 5));
        ward.AddComponent<PrivateArea>();
        var chest = make("piece_chest_wood", "piece_chestwood", woodEffect, pole, Box(new Vector3(0, 0.5f, 0), new Vector3(1.5f, 1, 1)), ("Wood", 10));
        chest.AddComponent<Container>();
        prefabs.AddRange(new[] { door, ward, chest, workbench, woodEffect, stoneEffect });
        table.m_pieces.AddRange(prefabs.Where(p => p.GetComponent<Piece>()));
        foreach (var piece in table.m_pieces) piece.GetComponent<Piece>().m_icon = Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        foreach (var piece in table.m_pieces) piece.GetComponent<Piece>().m_icon.name = piece.name + "_icon";
        return prefabs;
    }

    static GameObject PiecePrefab(string name, string token, CraftingStation station, GameObject effect, Vector3[] snaps, Action<GameObject> colliders, params (string Item, int Amount)[] cost)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.layer = 10;
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = "$" + token;
        piece.m_craftingStation = station;
        piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(c.Item).GetComponent<ItemDrop>(), m_amount = c.Amount }).ToArray();
        piece.m_placeEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = effect } };
        go.AddComponent<WearNTear>().m_health = 100f * cost.Sum(c => c.Amount);
        foreach (var snap in snaps)
        {
            var point = new GameObject("_snappoint") { tag = "snappoint" };
            point.transform.SetParent(go.transform, false);
            point.transform.localPosition = snap;
        }
        colliders(go);
        return go;
    }

    static Action<GameObject> Box(Vector3 center, Vector3 size) => go =>
    {
        var child = new GameObject("collider") { layer = 10 };
        child.transform.SetParent(go.transform, false);
        var box = child.AddComponent<BoxCollider>();
        box.center = center; box.size = size;
    };

    static Action<GameObject> MeshShape(Mesh mesh) => go =>
    {
        var child = new GameObject("collider") { layer = 10 };
        child.transform.SetParent(go.transform, false);
        child.AddComponent<MeshCollider>().sharedMesh = mesh;
    };
}
