/*
 * Drives the game's build menu with the plug-in loaded. A right-click on a piece icon moves that
 * piece's materials from a nearby chest into the player's inventory, reports them top-left and
 * plays the select effect, and the game's own handler does not run. The other tests cover when the
 * plug-in leaves the click to the game, a click seen by more than one entry point in a frame, and
 * the order of sources asked for the clicked piece.
 */
using System;
using BepInEx.Bootstrap;
using BuildMaterials;
using UnityEngine;
using Xunit;

public class GameMenuTests
{
    [Fact]
    public void RightClickOnAnIconPullsItsPiece()
    {
        Loaded.Scene(BuildMaterialsPlugin.UseCraftyBoxes);
        ItemDrop wood = Scene.Item("Wood");
        ItemDrop stone = Scene.Item("Stone");
        Scene.Piece("Wall", (wood, 2), (stone, 1));
        Container chest = Scene.Chest(2f, (wood, 10), (stone, 5));
        Scene.OpenMenu();

        Scene.RightClickIcon(Scene.Icon(0));

        // The wall needs 2 wood and 1 stone. The chest held 10 wood, so it keeps 8, and the player
        // ends with exactly what the piece needs, not whole stacks.
        Assert.Equal((2, 1, 8), (Scene.Count(wood), Scene.Count(stone), Scene.Count(wood, chest)));
        Assert.Equal("Pulled 2 $item_wood, 1 $item_stone", Scene.LastMessage);
        Assert.Equal(1, Hud.instance.m_selectItemEffect.m_created);
        // Once the plug-in has taken the click, the game's own handler must not run.
        Assert.Equal(0, Hud.instance.m_ownRightClicks);
    }

    [Fact]
    public void TheGameKeepsTheRightClickWhenThePlugInDeclines()
    {
        // Each case changes one thing after the menu is open. In every case the game's handler
        // runs once and the chest keeps all 10 wood.
        var declines = new (string why, Action<Player> setUp)[]
        {
            ("no hammer", player => player.m_rightItem = null),
            ("Enabled off", player => BuildMaterialsPlugin.Enabled.Value = false),
            ("dead", player => player.m_dead = true),
            ("no player", player => UnityEngine.Object.Destroy(player.gameObject)),
            ("no piece", player => Player.m_localPlayer.m_buildPieces.Clear()),
        };
        foreach ((string why, Action<Player> setUp) in declines)
        {
            Player player = Loaded.Scene(BuildMaterialsPlugin.UseCraftyBoxes);
            ItemDrop wood = Scene.Item("Wood");
            Scene.Piece("Wall", (wood, 2));
            Container chest = Scene.Chest(2f, (wood, 10));
            Scene.OpenMenu();
            setUp(player);

            Scene.RightClickIcon(Scene.Icon(0));

            // The case's reason is the assertion's message, so a failure names the case.
            Assert.True(Hud.instance.m_ownRightClicks == 1 && Scene.Count(wood, chest) == 10, why);
        }
    }

    [Fact]
    public void PollingPullsOncePerFrameWhicheverEntryPointSeesItFirst()
    {
        Loaded.Scene(BuildMaterialsPlugin.UseCraftyBoxes);
        ItemDrop wood = Scene.Item("Wood");
        Scene.Piece("Wall", (wood, 2));
        Scene.Chest(2f, (wood, 10));
        Scene.OpenMenu();

        // One click pulls the wall's 2 wood once, though more than one entry point can see it in
        // the same frame.
        Scene.Click(Scene.Icon(0).gameObject);
        Assert.Equal(2, Scene.Count(wood));
        Assert.Equal(0, Hud.instance.m_ownRightClicks);

        BuildMaterialsPlugin plugIn = (BuildMaterialsPlugin)Chainloader.PluginInfos[BuildMaterialsPlugin.PluginGuid].Instance;
        // A disabled component gets no Update, so the plug-in's own polling stops. This click must
        // be caught by the other entry point, taking wood from 2 to 4. The finally turns it back
        // on for later tests.
        plugIn.enabled = false;
        try
        {
            Scene.Click(Scene.Icon(0).gameObject);
        }
        finally
        {
            plugIn.enabled = true;
        }
        Assert.Equal(4, Scene.Count(wood));
        Assert.Equal(0, Hud.instance.m_ownRightClicks);
    }

    [Fact]
    public void FindPieceAsksEachSourceInTurn()
    {
        Player player = Loaded.Scene();
        Piece icon = Scene.Piece("Icon");
        Piece cell = Scene.Piece("Cell");
        Scene.OpenMenu();
        var seneaL = new GameObject("SeneaL UI menu").AddComponent<SeneaLUI.Hud.BuildMenuView>();
        seneaL._shown = true;
        seneaL._hoverPiece = Scene.Piece("SeneaL");
        Jatify.UI.BuildMenu._root = new GameObject("Jatify UI menu").transform;
        Jatify.UI.BuildMenu._hover = Scene.Piece("JatifyHover");
        var tile = new GameObject("Jatify UI tile", typeof(RectTransform), typeof(Jatify.UI.TileHover));
        tile.GetComponent<Jatify.UI.TileHover>().Piece = Scene.Piece("JatifyTile");
        var button = new GameObject("BuildUi button", typeof(RectTransform), typeof(BuildUiPieceButton));
        button.GetComponent<BuildUiPieceButton>().Piece = Scene.Piece("Button");
        foreach (GameObject under in new[] { tile, button })
        {
            under.transform.position = new Vector3(900f, 100f, 0f);
            ((RectTransform)under.transform).sizeDelta = new Vector2(50f, 50f);
        }
        Hud.instance.m_buildUi.m_currentHoveredPieceButton = new GameObject("hovered").AddComponent<BuildUiPieceButton>();
        Hud.instance.m_buildUi.m_currentHoveredPieceButton.Piece = Scene.Piece("Hovered");
        Hud.instance.m_hoveredPiece = Scene.Piece("Hud");
        // Every piece in the build list is marked unbuildable, so each click ends in the
        // can't-build message naming the piece that was found.
        player.m_cantBuild.UnionWith(player.m_buildPieces);
        // Not one of the menu's icons, so GetSelectedGrid gives (-1, -1), no grid cell exists, and
        // only the Hud's hovered piece is left.
        UIInputHandler stray = new GameObject("stray", typeof(UIInputHandler)).GetComponent<UIInputHandler>();
        // Borrows icon 1's callback so the same right-click path runs for it.
        stray.m_onRightDown = Scene.Icon(1).m_onRightDown;
        // The tile and the button both sit under the pointer at (900, 100), so the sources that
        // look under the pointer find them.
        Input.mousePosition = tile.transform.position;

        string Found(UIInputHandler clicked)
        {
            Scene.RightClickIcon(clicked);
            return Scene.LastMessage;
        }
        // Each step switches one source off, showing the order: SeneaL view, Jatify hover, Jatify
        // tile, BuildUi button under the pointer, BuildUi's hovered button, icon under the
        // pointer, clicked cell, then the Hud's hovered piece.
        Assert.Equal("You can't build $piece_seneal right now", Found(Scene.Icon(1)));
        seneaL._shown = false;
        Assert.Equal("You can't build $piece_jatifyhover right now", Found(Scene.Icon(1)));
        Jatify.UI.BuildMenu._hover = null;
        Assert.Equal("You can't build $piece_jatifytile right now", Found(Scene.Icon(1)));
        tile.SetActive(false);
        Assert.Equal("You can't build $piece_button right now", Found(Scene.Icon(1)));
        button.SetActive(false);
        Assert.Equal("You can't build $piece_hovered right now", Found(Scene.Icon(1)));
        Hud.instance.m_buildUi.m_currentHoveredPieceButton = null;
        // Icon 0 is centred at (100, 600), so the pointer now picks the Icon piece, even though
        // icon 1 was clicked.
        Input.mousePosition = Scene.Icon(0).transform.position;
        Assert.Equal("You can't build $piece_icon right now", Found(Scene.Icon(1)));
        // No icon covers the origin, so icon 1's cell (1, 0) gives index 1, the Cell piece.
        Input.mousePosition = default;
        Assert.Equal("You can't build $piece_cell right now", Found(Scene.Icon(1)));
        Assert.Equal("You can't build $piece_hud right now", Found(stray));
        // A refused build plays no select effect.
        Assert.Equal(0, Hud.instance.m_selectItemEffect.m_created);
    }

    [Fact]
    public void SeneaLMenuShownWithNothingHoveredLeavesTheClickToTheGame()
    {
        Loaded.Scene(BuildMaterialsPlugin.UseCraftyBoxes);
        ItemDrop wood = Scene.Item("Wood");
        Scene.Piece("Wall", (wood, 2));
        Scene.Chest(2f, (wood, 10));
        Scene.OpenMenu();
        // A shown SeneaL view with nothing hovered still answers first. It offers no piece, so the
        // click goes to the game rather than on to the icon.
        new GameObject("SeneaL UI menu").AddComponent<SeneaLUI.Hud.BuildMenuView>()._shown = true;

        Scene.RightClickIcon(Scene.Icon(0));

        Assert.Equal(1, Hud.instance.m_ownRightClicks);
        Assert.Equal(0, Scene.Count(wood));
    }
}
