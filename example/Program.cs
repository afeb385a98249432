// The host's part, and no more: it does what BepInEx and the game would do, so that the plug-in
// runs the way a player uses it. Nothing of the plug-in's own logic is here.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;

// BepInEx loads every plug-in in its folder: here the add-on replacements and the plug-in.
Chainloader.Start(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "AddOns.dll")), Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BuildMaterials.dll")));
Console.WriteLine("Loaded: " + string.Join(", ", Chainloader.PluginInfos.Keys));

// The scene: the player with the hammer in hand, three chests, the build menu open.
Player player = Scene.New();
ItemDrop wood = Scene.Item("Wood");
ItemDrop stone = Scene.Item("Stone");
ItemDrop nails = Scene.Item("BronzeNails");
Scene.Piece("Workbench", (wood, 10));
Scene.Piece("StoneFloor", (stone, 6));
Scene.Piece("DvergrDoor", (wood, 4), (nails, 8));
Container[] chests = { Scene.Chest(3f, (wood, 40)), Scene.Chest(5f, (stone, 4)), Scene.Chest(8f, (nails, 20)) };
// The third chest is linked by Dvergr Automation and is another peer's until its ownership arrives.
chests[2].m_nview.m_owner = false;
DvergerAutomation.ContainerNetwork.Linked.Add(chests[2]);
Scene.OpenMenu();

for (int icon = 0; icon < player.m_buildPieces.Count; icon++)
{
    Console.WriteLine();
    Console.WriteLine("> right-click on " + player.m_buildPieces[icon].m_name);
    Scene.Click(Scene.Icon(icon).gameObject);
    for (int frame = 0; frame < 3; frame++)
    {
        UnityEngine.Engine.RunFrame();
    }
}

Console.WriteLine();
Console.WriteLine("Inventory: " + string.Join(", ", player.GetInventory().GetAllItems().Select(item => item.m_stack + " " + item.m_shared.m_name)));
for (int i = 0; i < chests.Length; i++)
{
    Console.WriteLine("Chest " + (i + 1) + ": " + string.Join(", ", chests[i].GetInventory().GetAllItems().Select(item => item.m_stack + " " + item.m_shared.m_name)));
}
