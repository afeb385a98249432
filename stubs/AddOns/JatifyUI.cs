// Replacement for the Jatify UI add-on, written from the plug-in's calls (not its code): its chest
// settings, the chests near the player less those excluded from crafting, its ward rule, Other,
// and its build menu (hovered piece, root, tiles, and the right-click that picks a tile's piece).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Jatify.UI
{
    [BepInPlugin("jatify.ui", "Jatify UI", "0.3.0")]
    public class JatifyUIPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Cfg.CraftFromChests = Config.Bind("Chests", "CraftFromChests", true, "Craft with materials from nearby chests.");
            Cfg.BuildFromChests = Config.Bind("Chests", "BuildFromChests", true, "Build with materials from nearby chests.");
            Cfg.ChestRange = Config.Bind("Chests", "ChestRange", 20f, "How far away chests are used.");
        }
    }

    public static class Cfg
    {
        public static ConfigEntry<bool> CraftFromChests;
        public static ConfigEntry<bool> BuildFromChests;
        public static ConfigEntry<float> ChestRange;
    }

    public static class Stock
    {
        public static readonly HashSet<Container> ExcludedFromCrafting = new HashSet<Container>();
        // Chests inside a ward that does not let this player in.
        public static readonly HashSet<Container> Warded = new HashSet<Container>();

        // True while another add-on handles crafting from chests, which turns Jatify UI's off.
        public static bool Other { get; set; }

        public static List<Container> Near(Player player) =>
            Chests.Near(player.transform.position, Cfg.ChestRange.Value).FindAll(chest => !ExcludedFromCrafting.Contains(chest));

        public static bool Ward(Container chest) => !Warded.Contains(chest);
    }

    public static class BuildMenu
    {
        public static Piece _hover;
        public static Component _root;
    }

    public class TileHover : MonoBehaviour
    {
        public Piece Piece;
    }

    public class RightPick : MonoBehaviour, IPointerDownHandler
    {
        // The pieces the menu's own right-click picked.
        public static readonly List<Piece> Picked = new List<Piece>();

        public Piece Piece;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPointerDown(PointerEventData e)
        {
            Picked.Add(Piece);
            Console.WriteLine("[Jatify UI] its own " + e.button + " click picked " + Piece.m_name);
        }
    }
}
