// Replacement for the AzuCraftyBoxes add-on, written from the plug-in's calls (not its code): its
// range setting, the containers in range as IContainer, its per-container pull rules and its
// ShouldPrevent switch.
using System.Collections.Generic;
using AzuCraftyBoxes.IContainers;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.8.28")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> mRange;

        private void Awake()
        {
            mRange = Config.Bind("General", "ContainerRange", 20f, "How far away containers are pulled from.");
        }
    }

    public static class API
    {
        // Item prefabs that may not be pulled, per container prefab.
        public static readonly Dictionary<string, HashSet<string>> Blocked = new Dictionary<string, HashSet<string>>();

        public static List<IContainer> GetNearbyContainers<T>(T gameObject, float rangeToUse) where T : Component
        {
            return Chests.Near(gameObject.transform.position, rangeToUse).ConvertAll(chest => (IContainer)new VanillaContainer(chest));
        }

        public static bool CanItemBePulled(string container, string prefab) =>
            !(Blocked.TryGetValue(container, out HashSet<string> items) && items.Contains(prefab));
    }
}

namespace AzuCraftyBoxes.IContainers
{
    public interface IContainer
    {
        int ItemCount(string name);
        int ProcessContainerInventory(string reqName, int totalAmount, int totalRequirement);
        string GetPrefabName();
    }

    public class VanillaContainer : IContainer
    {
        private readonly Container container;

        public VanillaContainer(Container container)
        {
            this.container = container;
        }

        public int ItemCount(string name) => container.GetInventory().CountItems(name);

        // Takes items until totalAmount reaches totalRequirement; returns the new total.
        public int ProcessContainerInventory(string reqName, int totalAmount, int totalRequirement) =>
            totalAmount + Chests.Take(new[] { container }, reqName, totalRequirement - totalAmount);

        public string GetPrefabName() => container.name;
    }
}

namespace AzuCraftyBoxes.Util.Functions
{
    public static class MiscFunctions
    {
        // Its own switch: on, it keeps every pull from its containers.
        public static bool Prevent;

        public static bool ShouldPrevent() => Prevent;
    }
}
