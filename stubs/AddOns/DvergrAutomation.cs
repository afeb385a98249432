// Replacement for the Dvergr Automation add-on, written from the plug-in's calls (not its code): the
// chests its network links, its reserve, removal from chests and its storage check.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace DvergerAutomation
{
    [BepInPlugin("MidngightsFX.DvergerAutomation", "Dvergr Automation", "0.12.4")]
    public class DvergerAutomationPlugin : BaseUnityPlugin
    {
    }

    public static class ContainerNetwork
    {
        public static float Range = 30f;
        // The chests that an AutoSorter has linked to the network.
        public static readonly List<Container> Linked = new List<Container>();

        public static List<Container> GetContainersNearPoint(Vector3 point) =>
            Linked.FindAll(chest => chest.gameObject.activeInHierarchy && Vector3.Distance(chest.transform.position, point) <= Range);
    }

    // Materials already taken out of chests and held by the network, per item name.
    public static class StorageReserve
    {
        public static readonly Dictionary<string, int> Held = new Dictionary<string, int>();

        public static int Spend(string name, int amount, int quality)
        {
            Held.TryGetValue(name, out int held);
            int spent = Mathf.Min(held, amount);
            Held[name] = held - spent;
            return spent;
        }
    }

    public static class CraftFromStoragePatches
    {
        public static int RemoveFromContainers(List<Container> containers, string name, int amount, int quality) =>
            Chests.Take(containers, name, amount);
    }

    public static class StorageOwnership
    {
        private const int Covered = 0;
        private const int Pending = 1;
        private const int Short = 2;

        // Pending while a chest is not this peer's yet (ownership is asked for); else whether the
        // player, the reserve and the chests hold the requirements times the multiplier.
        public static int CheckStorage(Player player, List<Container> containers, Piece.Requirement[] requirements, CraftingStation station, int quality, int multiplier)
        {
            bool pending = false;
            foreach (Container chest in containers)
            {
                if (!chest.m_nview.IsOwner())
                {
                    chest.m_nview.ClaimOwnership();
                    pending = true;
                }
            }
            if (pending)
            {
                return Pending;
            }
            var needed = new Dictionary<string, int>();
            foreach (Piece.Requirement requirement in requirements)
            {
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                needed.TryGetValue(name, out int sum);
                needed[name] = sum + requirement.GetAmount(quality) * multiplier;
            }
            foreach (KeyValuePair<string, int> need in needed)
            {
                StorageReserve.Held.TryGetValue(need.Key, out int held);
                held += player.GetInventory().CountItems(need.Key);
                foreach (Container chest in containers)
                {
                    held += chest.GetInventory().CountItems(need.Key);
                }
                if (held < need.Value)
                {
                    return Short;
                }
            }
            return Covered;
        }
    }
}
