// Replacement for the SeneaL UI add-on, written from the plug-in's calls (not its code): its two
// chest settings and range, taking by name from the chests in range that the player may open, and
// its build menu view (shown, hovered piece).
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SeneaLUI
{
    [BepInPlugin("seneaL.valheim.ui", "SeneaL UI", "1.2.8")]
    public class SeneaLUIPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> CraftFromChests;
        public static ConfigEntry<bool> BuildFromChests;
        public static ConfigEntry<float> ChestRange;

        private void Awake()
        {
            CraftFromChests = Config.Bind("Chests", "CraftFromChests", true, "Craft with materials from nearby chests.");
            BuildFromChests = Config.Bind("Chests", "BuildFromChests", true, "Build with materials from nearby chests.");
            ChestRange = Config.Bind("Chests", "ChestRange", 20f, "How far away chests are used.");
        }
    }
}

namespace SeneaLUI.Core
{
    public static class Stock
    {
        public static bool CraftOn => SeneaLUIPlugin.CraftFromChests.Value;
        public static bool BuildOn => SeneaLUIPlugin.BuildFromChests.Value;

        public static int TakeByName(Player player, string name, int amount) =>
            Chests.Take(Chests.Near(player.transform.position, SeneaLUIPlugin.ChestRange.Value).FindAll(chest => chest.CheckAccess(player.GetPlayerID())), name, amount);
    }
}

namespace SeneaLUI.Hud
{
    public class BuildMenuView : MonoBehaviour
    {
        public static BuildMenuView _instance;
        public bool _shown;
        public Piece _hoverPiece;

        private void Awake() => _instance = this;

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
