// Stand-in for the game's own assembly (assembly_valheim): the player with the hammer's placement
// mode and hover, the camera's zoom, key input names, localization and the HUD widgets the mod
// reads (hover name, piece health bar, inventory grid, key hints). Plain working replacement for
// running the mod outside the game; nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxPlaceDistance = 8f;
    public float m_health = 100f;
    public bool m_teleporting;
    public bool m_noPlacementCost;
    /// <summary>The point the player's camera looks at, or null for the sky; the host moves it.</summary>
    public Vector3? m_lookAt;
    public readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    GameObject m_placementGhost, m_placementMarkerInstance;
    float m_placePressedTime = -1000f;
    Piece m_hoveringPiece;
    ItemDrop.ItemData m_rightItem;
    readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); }

    void Update()
    {
        if (this != m_localPlayer) return;
        UpdatePlacement(TakeInput(), Time.deltaTime);
    }

    /// <summary>
    /// The game's own placement: the ghost follows the point looked at and a left click is
    /// recorded as a placement press.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) return;
        UpdateWearNTearHover();
        if (m_placementGhost && m_lookAt.HasValue) m_placementGhost.transform.position = m_lookAt.Value;
        if (m_placementMarkerInstance) m_placementMarkerInstance.SetActive(m_lookAt.HasValue);
        if (takeInput && Input.GetMouseButtonDown(0)) m_placePressedTime = Time.time;
    }

    /// <summary>The piece looked at (the nearest one within a metre of the point), the one the health bar shows.</summary>
    void UpdateWearNTearHover()
    {
        m_hoveringPiece = !m_lookAt.HasValue ? null : UnityEngine.Object.FindObjectsOfType<WearNTear>()
            .Where(w => Vector3.Distance(w.transform.position, m_lookAt.Value) <= 1f)
            .OrderBy(w => Vector3.Distance(w.transform.position, m_lookAt.Value)).Select(w => w.GetComponent<Piece>()).FirstOrDefault();
    }

    public Piece GetHoveringPiece() => m_hoveringPiece;
    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_buildPieces;
    public bool TakeInput() => !Hud.IsPieceSelectionVisible();
    public bool IsDead() => m_health <= 0f;
    public bool IsTeleporting() => m_teleporting;
    public bool NoCostCheat() => m_noPlacementCost;
    public Inventory GetInventory() => m_inventory;
    ItemDrop.ItemData GetRightItem() => m_rightItem;

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public void SetPlayerID(long playerID, string name)
    {
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    /// <summary>Holding a tool with build pieces brings up the placement ghost and marker.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null) UnequipItem(m_rightItem);
        m_rightItem = item;
        item.m_equipped = true;
        if (InPlaceMode())
        {
            m_placementGhost = new GameObject("PlacementGhost");
            m_placementMarkerInstance = new GameObject("PlacementMarker");
        }
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != item) return;
        item.m_equipped = false;
        m_rightItem = null;
        if (m_placementGhost) UnityEngine.Object.Destroy(m_placementGhost);
        if (m_placementMarkerInstance) UnityEngine.Object.Destroy(m_placementMarkerInstance);
        m_placementGhost = m_placementMarkerInstance = null;
    }

    /// <summary>Equips again what the inventory marks as equipped, after the inventory was reloaded.</summary>
    void EquipInventoryItems()
    {
        var held = m_inventory.GetAllItems().FirstOrDefault(i => i.m_equipped);
        m_rightItem = null;
        if (held != null) m_rightItem = held;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown) return piece.m_resources.All(r => m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name));
        if (piece.m_craftingStation && !m_noPlacementCost && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return false;
        return m_noPlacementCost || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()) || piece.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(1));
    }

    /// <summary>A piece that needs a station can only be removed near one.</summary>
    bool CheckCanRemovePiece(Piece piece) =>
        m_noPlacementCost || !piece.m_craftingStation || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 8f, m_zoomSens = 10f;
    void Awake() { instance = this; }
    void LateUpdate() { UpdateCamera(Time.deltaTime); }

    /// <summary>The mouse wheel zooms the camera in and out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCamera(float dt)
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens * 0.1f, m_minDistance, m_maxDistance);
    }
}

public class ZInput
{
    public static ZInput instance = new ZInput();
    public static Dictionary<string, string> s_keyLocalizationMap = new Dictionary<string, string>
    {
        ["leftButton"] = "$button_lmb", ["rightButton"] = "$button_rmb", ["middleButton"] = "$button_mmb"
    };

    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    public static string KeyCodeToDisplayName(KeyCode key)
    {
        switch (key)
        {
            case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
            default: return key.ToString();
        }
    }

    /// <summary>The input-system path of a key, e.g. "&lt;Mouse&gt;/leftButton" for Mouse0.</summary>
    public string KeyCodeToPath(KeyCode key, bool isGamepad)
    {
        switch (key)
        {
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            default: return "<Keyboard>/" + key.ToString().ToLowerInvariant();
        }
    }

    /// <summary>The control's name at the end of a path.</summary>
    public string MapKeyFromPath(string path) => path.Substring(path.LastIndexOf('/') + 1);
}

/// <summary>The selected language and the $token texts of the game's content in it.</summary>
public class Localization
{
    public static Localization instance = new Localization();
    string m_language = "English";
    public static readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>();

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    /// <summary>Replaces each $token by its text in the selected language; unknown tokens stay.</summary>
    public string Localize(string text) => Regex.Replace(text ?? "", @"\$[A-Za-z0-9_]+", m =>
        Translations.TryGetValue(m_language, out var table) && table.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
}

/// <summary>The HUD: the hover name and the piece health bar shown while a piece is hovered.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TextMeshProUGUI m_hoverName;
    public RectTransform m_pieceHealthRoot;
    public GameObject m_pieceSelectionWindow;

    void Awake()
    {
        instance = this;
        var canvas = new GameObject("HudCanvas", typeof(RectTransform), typeof(Canvas));
        canvas.transform.SetParent(transform, false);
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920, 1080);
        m_hoverName = new GameObject("HoverName", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        m_hoverName.rectTransform.SetParent(canvas.transform, false);
        m_hoverName.rectTransform.sizeDelta = new Vector2(400, 30);
        m_hoverName.rectTransform.anchoredPosition = new Vector2(0, -60);
        m_pieceHealthRoot = (RectTransform)new GameObject("PieceHealthRoot", typeof(RectTransform)).transform;
        m_pieceHealthRoot.SetParent(canvas.transform, false);
        m_pieceHealthRoot.sizeDelta = new Vector2(200, 20);
        m_pieceHealthRoot.anchoredPosition = new Vector2(0, -100);
        m_pieceHealthRoot.gameObject.SetActive(false);
        m_pieceSelectionWindow = new GameObject("PieceSelection");
        m_pieceSelectionWindow.transform.SetParent(canvas.transform, false);
        m_pieceSelectionWindow.SetActive(false);
    }

    void Update()
    {
        var player = Player.m_localPlayer;
        var piece = player ? player.GetHoveringPiece() : null;
        m_pieceHealthRoot.gameObject.SetActive(piece);
        m_hoverName.text = piece ? Localization.instance.Localize(piece.m_name) : "";
    }

    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelectionWindow.activeSelf;
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
}

/// <summary>The inventory screen; the mod reads the player grid's slot template.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;

    void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        m_playerGrid.transform.SetParent(transform, false);
        var element = new GameObject("InventoryElement", typeof(RectTransform));
        element.SetActive(false);
        element.transform.SetParent(m_playerGrid.transform, false);
        ((RectTransform)element.transform).sizeDelta = new Vector2(64, 64);
        var texture = new Texture2D(64, 64);
        foreach (var (part, color, sprite) in new[] { ("bkg", new Color(0f, 0f, 0f, 0.5f), true), ("selected", new Color(1f, 0.8f, 0.3f, 1f), false), ("icon", Color.white, false) })
        {
            var image = new GameObject(part, typeof(RectTransform)).AddComponent<Image>();
            image.rectTransform.SetParent(element.transform, false);
            image.color = color;
            if (sprite) image.sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }
        m_playerGrid.m_elementPrefab = element;
    }
}

/// <summary>The key hints; the build hints show while the player is in placement mode.</summary>
public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;

    void Awake()
    {
        instance = this;
        m_buildHints = new GameObject("BuildHints", typeof(RectTransform));
        m_buildHints.transform.SetParent(transform, false);
        var keyboard = new GameObject("Keyboard", typeof(RectTransform));
        keyboard.transform.SetParent(m_buildHints.transform, false);
        foreach (var (row, label, key) in new[] { ("Place", "$hud_place", "$button_lmb"), ("Copy", "$hud_copy", "$button_mmb") })
        {
            var hint = new GameObject(row, typeof(RectTransform));
            hint.transform.SetParent(keyboard.transform, false);
            Text(hint.transform, "Text", Localization.instance.Localize(label));
            var bkg = new GameObject("key_bkg", typeof(RectTransform));
            bkg.transform.SetParent(hint.transform, false);
            Text(bkg.transform, "Key", Localization.instance.Localize(key));
        }
        var copy = keyboard.transform.Find("Copy");
        var second = new GameObject("key_bkg (1)", typeof(RectTransform));
        second.transform.SetParent(copy, false);
        Text(second.transform, "Key", "");
        m_buildHints.SetActive(false);
    }

    static void Text(Transform parent, string name, string text)
    {
        var label = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        label.rectTransform.SetParent(parent, false);
        label.text = text;
    }

    void Update()
    {
        var player = Player.m_localPlayer;
        m_buildHints.SetActive(player && player.InPlaceMode() && !Hud.IsPieceSelectionVisible());
    }
}
