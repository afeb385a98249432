// The host's part, shared by the example and the tests: a small scene built through the stand-in,
// and right-clicks delivered as the game delivers them.
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

internal static class Scene
{
    // A fresh scene: the local player at the origin with the hammer in hand, the Hud with its build
    // menu closed, and an event system. The plug-ins' own objects stay.
    internal static Player New()
    {
        Engine.Clear();
        MessageHud.m_topLeft.Clear();
        Input.mousePosition = default;
        Player player = new GameObject("Player").AddComponent<Player>();
        player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_name = "$item_hammer" } };
        Player.m_localPlayer = player;
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        return player;
    }

    // An item prefab; inactive, as prefabs are not in the world.
    internal static ItemDrop Item(string name, int maxStack = 50)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        ItemDrop item = prefab.AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        item.m_itemData.m_shared.m_maxStackSize = maxStack;
        return item;
    }

    // A piece in the local player's build menu.
    internal static Piece Piece(string name, params (ItemDrop item, int amount)[] cost)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = "$piece_" + name.ToLowerInvariant();
        piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = c.item, m_amount = c.amount }).ToArray();
        Player.m_localPlayer.m_buildPieces.Add(piece);
        return piece;
    }

    internal static Container Chest(float distance, params (ItemDrop item, int amount)[] contents)
    {
        Container chest = new GameObject("piece_chest_wood").AddComponent<Container>();
        chest.transform.position = new Vector3(distance, 0f, 0f);
        foreach ((ItemDrop item, int amount) in contents)
        {
            chest.GetInventory().AddItem(item.gameObject, amount);
        }
        return chest;
    }

    internal static int Count(ItemDrop item, Container chest = null) =>
        (chest != null ? chest.GetInventory() : Player.m_localPlayer.GetInventory()).CountItems(item.m_itemData.m_shared.m_name);

    internal static string LastMessage => MessageHud.m_topLeft.LastOrDefault();

    internal static void OpenMenu() => Hud.instance.ShowPieceSelection(Player.m_localPlayer);

    internal static UIInputHandler Icon(int index) => Hud.instance.m_pieceIcons[index].m_go.GetComponent<UIInputHandler>();

    // The pointer moves to the object, the button goes down, and one frame runs.
    internal static void Click(GameObject target, int button = 1)
    {
        Input.mousePosition = target.transform.position;
        Input.PressMouseButton(button);
        Engine.RunFrame();
    }

    // The game's UI hands a right-click to one icon, in a frame of its own.
    internal static void RightClickIcon(UIInputHandler icon)
    {
        Engine.RunFrame();
        icon.OnPointerDown(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right });
    }
}
