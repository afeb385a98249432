// Stand-in for Valheim (the game), not the game itself: the player, inventories with real stacks,
// items, pieces, containers, the network view's ownership, the Hud's build menu and BuildUi, and the
// game's input, under the names and signatures that the plug-in uses or reaches by reflection. The
// host (a test or the example) sets the scene up through the public fields.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public struct ZDOID
{
}

public class Localization
{
    public static Localization instance;

    public string Localize(string text) => text;
}

public class CraftingStation : MonoBehaviour
{
}

// The game's input reads Unity's, which the host sets.
public static class ZInput
{
    public static Vector3 pointerPosition => Input.mousePosition;

    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1
    }

    // Every top-left message shown, oldest first.
    public static readonly List<string> m_topLeft = new List<string>();
}

public class EffectList
{
    public int m_created;

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID zdoid)
    {
        m_created++;
        Console.WriteLine("[sound] select effect at " + basePos);
        return new GameObject[0];
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_valid = true;
    public bool m_owner = true;
    // The host holds a claim back to keep the object from becoming this peer's.
    public bool m_holdOwnership;
    private bool claimed;

    public bool IsValid() => m_valid;
    public bool IsOwner() => m_owner;
    public void ClaimOwnership() => claimed = true;

    // A claim is granted on the next frame, as the owner's answer arrives.
    private void Update()
    {
        if (claimed && !m_holdOwnership)
        {
            m_owner = true;
            claimed = false;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Puts the items on the ground as a live object, which FindObjectsOfType<ItemDrop> finds.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = new GameObject(item.m_shared.m_name).AddComponent<ItemDrop>();
        drop.transform.position = position;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name;
            public int m_maxStackSize = 1;
        }
    }
}

// Stacks in a fixed number of slots.
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(string name, int w, int h)
    {
        m_slots = w * h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetEmptySlots() => m_slots - m_inventory.Count;

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            count += item.m_shared.m_name == name ? item.m_stack : 0;
        }
        return count;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name)
            {
                continue;
            }
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0)
            {
                m_inventory.RemoveAt(i);
            }
        }
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int free = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            free += item.m_shared.m_name == name ? item.m_shared.m_maxStackSize - item.m_stack : 0;
        }
        return free;
    }

    public bool CanAddItem(GameObject prefab, int stack)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
        return FindFreeStackSpace(item.m_shared.m_name, Game.m_worldLevel) + GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize) >= stack;
    }

    // Tops up the stacks already held, then fills empty slots; adds nothing when it all won't fit.
    public bool AddItem(GameObject prefab, int amount)
    {
        if (!CanAddItem(prefab, amount))
        {
            return false;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
        foreach (ItemDrop.ItemData held in m_inventory)
        {
            if (held.m_shared.m_name == item.m_shared.m_name)
            {
                int add = Math.Min(amount, held.m_shared.m_maxStackSize - held.m_stack);
                held.m_stack += add;
                amount -= add;
            }
        }
        while (amount > 0)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
            amount -= stack.m_stack;
            m_inventory.Add(stack);
        }
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;

        public int GetAmount(int qualityLevel) => m_amount;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    // A chest locked to one player; 0 lets everyone open it.
    public long m_lockedTo;
    public ZNetView m_nview;
    private readonly Inventory m_inventory = new Inventory("Chest", 6, 4);

    private void Awake()
    {
        m_nview = gameObject.GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
    }

    public Inventory GetInventory() => m_inventory;

    public bool CheckAccess(long playerID) => m_lockedTo == 0 || m_lockedTo == playerID;
}

public class Character : MonoBehaviour
{
    public bool m_dead;

    public bool IsDead() => m_dead;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;

    private ItemDrop.ItemData GetRightItem() => m_rightItem;
}

public class Player : Humanoid
{
    private const int BuildGridColumns = 15;

    public static Player m_localPlayer;

    public long m_playerID = 1;
    public List<Piece> m_buildPieces = new List<Piece>();
    // Pieces that the game would refuse in any mode (unknown station or material, ...).
    public HashSet<Piece> m_cantBuild = new HashSet<Piece>();
    private readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public enum RequirementMode
    {
        CanBuild,
        IsKnown
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public Inventory GetInventory() => m_inventory;

    public long GetPlayerID() => m_playerID;

    // CanBuild also wants every material carried; IsKnown does not look at the inventory.
    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        !m_cantBuild.Contains(piece) && (mode != RequirementMode.CanBuild
            || Array.TrueForAll(piece.m_resources, r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount));

    // The build menu's grid cell (column, row) of the available pieces.
    public Piece GetPiece(Vector2Int p)
    {
        int index = p.y * BuildGridColumns + p.x;
        return p.x >= 0 && p.x < BuildGridColumns && index >= 0 && index < m_buildPieces.Count ? m_buildPieces[index] : null;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine($"[{type}] {msg}");
        if (type == MessageHud.MessageType.TopLeft)
        {
            MessageHud.m_topLeft.Add(msg);
        }
    }
}

public class UIInputHandler : MonoBehaviour, IPointerDownHandler
{
    public Action<UIInputHandler> m_onRightDown;

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            m_onRightDown?.Invoke(this);
        }
    }
}

public class BuildUiPieceButton : MonoBehaviour
{
    public Piece Piece;
}

public class BuildUi : MonoBehaviour
{
    public BuildUiPieceButton m_currentHoveredPieceButton;

    // The menu's own per-frame work is not modelled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

public class Hud : MonoBehaviour
{
    private const int GridColumns = 15;
    private const float IconSize = 64f;

    public static Hud instance;

    public GameObject m_pieceSelectionWindow;
    public BuildUi m_buildUi;
    public EffectList m_selectItemEffect = new EffectList();
    public Piece m_hoveredPiece;
    public List<PieceIconData> m_pieceIcons = new List<PieceIconData>();
    // How often the game's own right-click on a piece icon ran.
    public int m_ownRightClicks;

    public class PieceIconData
    {
        public GameObject m_go;
    }

    private void Awake()
    {
        instance = this;
        m_pieceSelectionWindow = new GameObject("PieceSelection", typeof(RectTransform));
        m_pieceSelectionWindow.transform.SetParent(transform);
        m_pieceSelectionWindow.SetActive(false);
        m_buildUi = new GameObject("BuildUi").AddComponent<BuildUi>();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow.activeInHierarchy;

    // Opens the build menu with one icon a piece, 15 to a row, the first centred at (100, 600).
    public void ShowPieceSelection(Player player)
    {
        m_pieceSelectionWindow.SetActive(true);
        for (int i = 0; i < player.m_buildPieces.Count; i++)
        {
            var icon = new GameObject("Icon" + i, typeof(RectTransform), typeof(UIInputHandler));
            icon.transform.SetParent(m_pieceSelectionWindow.transform);
            icon.transform.position = new Vector3(100f + i % GridColumns * IconSize, 600f - i / GridColumns * IconSize, 0f);
            ((RectTransform)icon.transform).sizeDelta = new Vector2(IconSize, IconSize);
            icon.GetComponent<UIInputHandler>().m_onRightDown = OnRightClickPiece;
            m_pieceIcons.Add(new PieceIconData { m_go = icon });
        }
    }

    private Vector2Int GetSelectedGrid(UIInputHandler ih)
    {
        int index = m_pieceIcons.FindIndex(icon => icon.m_go == ih.gameObject);
        return index < 0 ? new Vector2Int(-1, -1) : new Vector2Int(index % GridColumns, index / GridColumns);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickPiece(UIInputHandler ih)
    {
        m_ownRightClicks++;
        Console.WriteLine("[game] its own right-click on " + ih.name);
    }
}
