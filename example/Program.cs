// The host's part, and no more: it does what BepInEx and the game would do, so that the plug-in
// runs the way a player uses it. Nothing of the plug-in's own logic is here.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;

// BepInEx loads every plug-in in its folder: here the add-on replacements and the plug-in.
Chainloader.Start(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "AddOns.dll")), Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BuildMaterials.dll")));
Console.WriteLine("Loaded: " + string.Join(", ", Chainloader.PluginInfos.Keys));

ItemDrop Item(string name)
{
    var prefab = new GameObject(name);
    prefab.SetActive(false);
    ItemDrop item = prefab.AddComponent<ItemDrop>();
    item.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
    item.m_itemData.m_shared.m_maxStackSize = 50;
    return item;
}

Piece Piece(string name, params (ItemDrop item, int amount)[] cost)
{
    var prefab = new GameObject(name);
    prefab.SetActive(false);
    Piece piece = prefab.AddComponent<Piece>();
    piece.m_name = name;
    piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = c.item, m_amount = c.amount }).ToArray();
    Player.m_localPlayer.m_buildPieces.Add(piece);
    return piece;
}

Container Chest(string name, float distance, params (ItemDrop item, int amount)[] contents)
{
    Container chest = new GameObject(name).AddComponent<Container>();
    chest.transform.position = new Vector3(distance, 0f, 0f);
    foreach ((ItemDrop item, int amount) in contents)
    {
        chest.GetInventory().AddItem(item.gameObject, amount);
    }
    return chest;
}

void RightClick(int icon)
{
    Input.mousePosition = Hud.instance.m_pieceIcons[icon].m_go.transform.position;
    Input.PressMouseButton(1);
    Engine.RunFrame();
}

// The scene: the player with the hammer in hand, three chests, the build menu open.
Player player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_name = "$item_hammer" } };
new GameObject("Hud").AddComponent<Hud>();
new GameObject("EventSystem").AddComponent<EventSystem>();
ItemDrop wood = Item("Wood");
ItemDrop stone = Item("Stone");
ItemDrop nails = Item("BronzeNails");
Piece("Workbench", (wood, 10));
Piece("Stone floor", (stone, 6));
Piece("Dvergr door", (wood, 4), (nails, 8));
Container[] chests =
{
    Chest("Wood chest", 3f, (wood, 40)),
    Chest("Stone chest", 5f, (stone, 4)),
    Chest("Dvergr-linked chest", 8f, (nails, 20)),
};
// The linked chest is another peer's until its ownership arrives.
chests[2].m_nview.m_owner = false;
DvergerAutomation.ContainerNetwork.Linked.Add(chests[2]);
Hud.instance.ShowPieceSelection(player);

for (int icon = 0; icon < player.m_buildPieces.Count; icon++)
{
    Console.WriteLine();
    Console.WriteLine("> right-click on " + player.m_buildPieces[icon].m_name);
    RightClick(icon);
    for (int frame = 0; frame < 3; frame++)
    {
        Engine.RunFrame();
    }
}

Console.WriteLine();
Console.WriteLine("Inventory: " + string.Join(", ", player.GetInventory().GetAllItems().Select(item => item.m_stack + " " + item.m_shared.m_name)));
foreach (Container chest in chests)
{
    Console.WriteLine(chest.name + ": " + string.Join(", ", chest.GetInventory().GetAllItems().Select(item => item.m_stack + " " + item.m_shared.m_name)));
}
