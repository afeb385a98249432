// Shared by the add-on replacements in this folder (none of it is any add-on's code): the chests in
// the scene within a range of a point, and taking an item out of a list of chests.
using System.Collections.Generic;
using UnityEngine;

internal static class Chests
{
    internal static List<Container> Near(Vector3 point, float range)
    {
        var near = new List<Container>();
        foreach (Container chest in Object.FindObjectsOfType<Container>())
        {
            if (Vector3.Distance(chest.transform.position, point) <= range)
            {
                near.Add(chest);
            }
        }
        return near;
    }

    // Takes up to amount of the item, chest by chest; returns how many were taken.
    internal static int Take(IEnumerable<Container> chests, string name, int amount)
    {
        int taken = 0;
        foreach (Container chest in chests)
        {
            int take = Mathf.Min(amount - taken, chest.GetInventory().CountItems(name));
            if (take > 0)
            {
                chest.GetInventory().RemoveItem(name, take);
                taken += take;
            }
        }
        return taken;
    }
}
