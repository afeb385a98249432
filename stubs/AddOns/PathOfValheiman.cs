// Replacement for the Path of Valheiman add-on, written from the plug-in's calls (not its code): the
// From Nearby Chests ability per piece, the chest radius, the access rule and the take.
using System.Collections.Generic;
using BepInEx;

namespace PathOfValheiman
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "5.3.6")]
    public class PathOfValheimanPlugin : BaseUnityPlugin
    {
    }

    public static class NearbyChests
    {
        public static float Radius = 15f;
        // The pieces each character (by player ID) has the From Nearby Chests ability for.
        public static readonly Dictionary<long, HashSet<string>> Abilities = new Dictionary<long, HashSet<string>>();

        public static bool Unlocked(Player player, Piece piece) =>
            Abilities.TryGetValue(player.GetPlayerID(), out HashSet<string> pieces) && pieces.Contains(piece.m_name);

        // A chest may be used when it is on the network and the player may open it.
        public static bool MayOpen(Player player, Container chest) => chest.m_nview.IsValid() && chest.CheckAccess(player.GetPlayerID());

        public static int Take(Player player, string name, int amount) =>
            Chests.Take(Chests.Near(player.transform.position, Radius).FindAll(chest => MayOpen(player, chest)), name, amount);
    }
}
