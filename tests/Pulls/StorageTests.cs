/*
 * Checks which containers each of the five storage add-ons lets a pull draw from, with one add-on
 * switch on per test through Loaded.Scene. Each chest is placed with a float that the range tests
 * treat as its distance, and per-container counts afterward show which chests gave and which were
 * left whole. Add-on settings are flipped between clicks to show which switch gates each add-on.
 * The Dverger tests also step Engine.RunFrame to show a pull waiting on chest ownership.
 */
using BuildMaterials;
using UnityEngine;
using Xunit;

public class StorageTests
{
    [Fact]
    public void DvergrSpendsItsReserveFirstThenItsLinkedChests()
    {
        Loaded.Scene(BuildMaterialsPlugin.UseDverger);
        ItemDrop wood = Scene.Item("Wood");
        Scene.Piece("Wall", (wood, 5));
        Container linked = Scene.Chest(2f, (wood, 10));
        Container loose = Scene.Chest(3f, (wood, 10));
        DvergerAutomation.ContainerNetwork.Linked.Add(linked);
        // The reserve is spent before any chest: 5 are needed, 3 come from the reserve and 2 from
        // the linked chest, leaving it at 8. The loose chest is not in the network and stays at
        // 10.
        DvergerAutomation.StorageReserve.Held["$item_wood"] = 3;
        Scene.OpenMenu();

        Scene.RightClickIcon(Scene.Icon(0));

        Assert.Equal("Pulled 5 $item_wood", Scene.LastMessage);
        Assert.Equal((0, 8, 10), (DvergerAutomation.StorageReserve.Held["$item_wood"], Scene.Count(wood, linked), Scene.Count(wood, loose)));
    }

    [Fact]
    public void DvergrPendingIsWaitedOutUntilItsChestIsReady()
    {
        Loaded.Scene(BuildMaterialsPlugin.UseDverger);
        ItemDrop wood = Scene.Item("Wood");
        Scene.Piece("Wall", (wood, 5));
        Container chest = Scene.Chest(2f, (wood, 10));
        // The chest's network view is not owned locally, so the pull cannot take from it at once
        // and waits as pending.
        chest.m_nview.m_owner = false;
        DvergerAutomation.ContainerNetwork.Linked.Add(chest);
        Scene.OpenMenu();

        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal("Fetching materials for $piece_wall from storage...", Scene.LastMessage);
        Assert.Equal(0, Scene.Count(wood));
        // Two frames are enough here for the pending pull to finish and deliver all 5.
        Engine.RunFrame();
        Engine.RunFrame();

        Assert.Equal(5, Scene.Count(wood));
        Assert.Equal("Pulled 5 $item_wood", Scene.LastMessage);
    }

    [Fact]
    public void DvergrPendingGivesUpAfterFiveSecondsAndPullsWhatIsThere()
    {
        Loaded.Scene(BuildMaterialsPlugin.UseDverger);
        ItemDrop wood = Scene.Item("Wood");
        Scene.Piece("Wall", (wood, 5));
        Container chest = Scene.Chest(2f, (wood, 10));
        chest.m_nview.m_owner = false;
        // Holding ownership keeps the chest unowned through every frame, so the wait runs into the
        // time limit.
        chest.m_nview.m_holdOwnership = true;
        DvergerAutomation.ContainerNetwork.Linked.Add(chest);
        Scene.OpenMenu();

        Scene.RightClickIcon(Scene.Icon(0));
        // At 4.5 seconds nothing has arrived; one more second passes the 5-second limit, and the
        // pull then takes the 5 anyway.
        Engine.RunFrame(4.5f);
        Assert.Equal(0, Scene.Count(wood));
        Engine.RunFrame(1f);

        Assert.Equal(5, Scene.Count(wood));
    }

    [Fact]
    public void CraftyBoxesPullsFromContainersInItsRangeThatItsRulesAllow()
    {
        Loaded.Scene(BuildMaterialsPlugin.UseCraftyBoxes);
        ItemDrop wood = Scene.Item("Wood");
        Scene.Piece("Wall", (wood, 5));
        Container barred = Scene.Chest(2f, (wood, 10));
        // This name is the key of the Blocked rule below, which bars Wood from this chest.
        barred.name = "piece_chest_private";
        Container near = Scene.Chest(3f, (wood, 3));
        Container far = Scene.Chest(25f, (wood, 10));
        AzuCraftyBoxes.API.Blocked["piece_chest_private"] = new System.Collections.Generic.HashSet<string> { "Wood" };
        Scene.OpenMenu();

        Scene.RightClickIcon(Scene.Icon(0));
        // Only the near chest can give, because the barred one is ruled out and the one at 25 is
        // out of range. That yields 3 of 5, reported as storage running short.
        Assert.Equal("Pulled 3 $item_wood (storage ran short)", Scene.LastMessage);
        Assert.Equal((10, 0, 10), (Scene.Count(wood, barred), Scene.Count(wood, near), Scene.Count(wood, far)));

        // With Prevent set, CraftyBoxes offers no containers at all.
        AzuCraftyBoxes.Util.Functions.MiscFunctions.Prevent = true;
        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal("No storage in range to pull from", Scene.LastMessage);
    }

    [Fact]
    public void SeneaLPullsFromChestsInItsRangeThePlayerMayOpenWhileItsChestsAreOn()
    {
        Player player = Loaded.Scene(BuildMaterialsPlugin.UseSeneaL);
        ItemDrop wood = Scene.Item("Wood");
        Scene.Piece("Wall", (wood, 5));
        Container locked = Scene.Chest(2f, (wood, 10));
        // Locked to another player's ID, so this player may not open it and it is skipped.
        locked.m_lockedTo = player.GetPlayerID() + 1;
        Container open = Scene.Chest(3f, (wood, 10));
        Scene.OpenMenu();
        // Only the crafting switch is off, and the pull below still takes 5 from the open chest,
        // so SeneaL pulls follow BuildFromChests.
        SeneaLUI.SeneaLUIPlugin.CraftFromChests.Value = false;

        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal((10, 5), (Scene.Count(wood, locked), Scene.Count(wood, open)));

        SeneaLUI.SeneaLUIPlugin.BuildFromChests.Value = false;
        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal("No storage in range to pull from", Scene.LastMessage);
    }

    [Fact]
    public void JatifyPullsFromNearChestsItsWardAndAccessAllowWhileItsChestsAreOn()
    {
        Player player = Loaded.Scene(BuildMaterialsPlugin.UseJatify);
        ItemDrop wood = Scene.Item("Wood");
        Scene.Piece("Wall", (wood, 5));
        Container excluded = Scene.Chest(2f, (wood, 10));
        Jatify.UI.Stock.ExcludedFromCrafting.Add(excluded);
        Container warded = Scene.Chest(2f, (wood, 10));
        Jatify.UI.Stock.Warded.Add(warded);
        Container locked = Scene.Chest(2f, (wood, 10));
        locked.m_lockedTo = player.GetPlayerID() + 1;
        Container open = Scene.Chest(3f, (wood, 10));
        // An unowned chest does not delay Jatify as it does Dverger: it gives 5 at once.
        open.m_nview.m_owner = false;
        Scene.OpenMenu();
        // This is the opposite of SeneaL: the pull still goes with BuildFromChests off, while
        // CraftFromChests off, set below, stops it.
        Jatify.UI.Cfg.BuildFromChests.Value = false;

        Scene.RightClickIcon(Scene.Icon(0));
        // The excluded, warded and locked chests each keep 10.
        Assert.Equal((10, 10, 10, 5), (Scene.Count(wood, excluded), Scene.Count(wood, warded), Scene.Count(wood, locked), Scene.Count(wood, open)));

        // Setting Stock.Other stops every pull until it is cleared.
        Jatify.UI.Stock.Other = true;
        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal("No storage in range to pull from", Scene.LastMessage);
        Jatify.UI.Stock.Other = false;
        Jatify.UI.Cfg.CraftFromChests.Value = false;
        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal("No storage in range to pull from", Scene.LastMessage);
    }

    [Fact]
    public void ValheimanPullsFromChestsInItsRadiusOnceTheAbilityIsLearnedForThePiece()
    {
        Player player = Loaded.Scene(BuildMaterialsPlugin.UseValheiman);
        ItemDrop wood = Scene.Item("Wood");
        Piece wall = Scene.Piece("Wall", (wood, 5));
        Container locked = Scene.Chest(2f, (wood, 10));
        locked.m_lockedTo = player.GetPlayerID() + 1;
        // The chest at 18 is created before the one at 10, so the choice is made by radius, not by
        // creation order.
        Container far = Scene.Chest(18f, (wood, 10));
        Container near = Scene.Chest(10f, (wood, 10));
        Scene.OpenMenu();

        // This player has learned no ability yet, so no chest is offered.
        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal("No storage in range to pull from", Scene.LastMessage);

        // Abilities are keyed by player ID and hold the piece's m_name.
        PathOfValheiman.NearbyChests.Abilities[player.GetPlayerID()] = new System.Collections.Generic.HashSet<string> { wall.m_name };
        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal((10, 10, 5), (Scene.Count(wood, locked), Scene.Count(wood, far), Scene.Count(wood, near)));
    }

    [Fact]
    public void EachStorageSwitchTurnsItsAddOnOff()
    {
        // With no arguments, all five switches start off and nothing can be pulled.
        Player player = Loaded.Scene();
        ItemDrop wood = Scene.Item("Wood");
        Piece wall = Scene.Piece("Wall", (wood, 1));
        Container chest = Scene.Chest(2f, (wood, 10));
        // The chest is linked for Dverger, and the ability is learned for Valheiman, so each
        // add-on can reach it once its switch is on.
        DvergerAutomation.ContainerNetwork.Linked.Add(chest);
        PathOfValheiman.NearbyChests.Abilities[player.GetPlayerID()] = new System.Collections.Generic.HashSet<string> { wall.m_name };
        Scene.OpenMenu();

        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal("No storage in range to pull from", Scene.LastMessage);
        // Each switch is turned on alone for one click, which pulls the Wall's 1 wood, and then
        // turned off. A total of 5 shows each add-on pulled once.
        foreach (var use in new[] { BuildMaterialsPlugin.UseDverger, BuildMaterialsPlugin.UseCraftyBoxes, BuildMaterialsPlugin.UseSeneaL, BuildMaterialsPlugin.UseJatify, BuildMaterialsPlugin.UseValheiman })
        {
            use.Value = true;
            Scene.RightClickIcon(Scene.Icon(0));
            use.Value = false;
        }
        Assert.Equal(5, Scene.Count(wood));
    }
}
