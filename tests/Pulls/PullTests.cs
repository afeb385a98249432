/*
 * Checks how a right-click on a build-menu icon sizes a pull and reports it, with CraftyBoxes as
 * the only storage source in every test. Each test resets through Loaded.Scene, adds items, pieces
 * and chests, opens the menu and clicks an icon; icon indexes follow the order the pieces were
 * added. Results are read from Scene.LastMessage, from item counts, and from the select-item
 * effect's m_created counter.
 */
using BuildMaterials;
using UnityEngine;
using Xunit;

public class PullTests
{
    [Fact]
    public void RequirementsAreMergedByItemAndMultiplied()
    {
        Loaded.Scene(BuildMaterialsPlugin.UseCraftyBoxes);
        ItemDrop wood = Scene.Item("Wood");
        ItemDrop stone = Scene.Item("Stone");
        Scene.Piece("Wall", (wood, 2), (stone, 1), (wood, 1));
        Scene.Chest(2f, (wood, 100), (stone, 100));
        Scene.OpenMenu();
        // The multiplier changes after the menu opens, so it is read at click time. The two wood
        // entries merge to 3, and 3 × 3 gives 9 wood; 1 stone × 3 gives 3.
        BuildMaterialsPlugin.Multiplier.Value = 3;

        Scene.RightClickIcon(Scene.Icon(0));

        Assert.Equal("Pulled 9 $item_wood, 3 $item_stone", Scene.LastMessage);
        // Writing 500 reads back as 100, so the setting keeps a ceiling of 100.
        BuildMaterialsPlugin.Multiplier.Value = 500;
        Assert.Equal(100, BuildMaterialsPlugin.Multiplier.Value);
    }

    [Fact]
    public void PullEvenIfCarryingOffPullsOnlyWhatIsShort()
    {
        Player player = Loaded.Scene(BuildMaterialsPlugin.UseCraftyBoxes);
        ItemDrop wood = Scene.Item("Wood");
        Scene.Piece("Wall", (wood, 3));
        Scene.Chest(2f, (wood, 100));
        Scene.OpenMenu();
        player.GetInventory().AddItem(wood.gameObject, 4);
        BuildMaterialsPlugin.Multiplier.Value = 2;
        // The need is 3 × 2 = 6 and the player already holds 4, so only the 2 that are short get
        // pulled, leaving 6.
        BuildMaterialsPlugin.PullEvenIfCarrying.Value = false;

        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal(6, Scene.Count(wood));
        // Now 6 are carried against a need of 6, so nothing is short and the pull is refused.
        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal("You are already carrying the materials for $piece_wall", Scene.LastMessage);

        // With the switch back on, the full 6 is pulled regardless of what is carried, giving 12.
        BuildMaterialsPlugin.PullEvenIfCarrying.Value = true;
        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal(12, Scene.Count(wood));
    }

    [Fact]
    public void RefusalsSayWhyEvenWithMessagesOff()
    {
        Player player = Loaded.Scene(BuildMaterialsPlugin.UseCraftyBoxes);
        // Refusal messages below still appear with this off; only the success message follows it,
        // as the last test shows.
        BuildMaterialsPlugin.ShowMessage.Value = false;
        ItemDrop wood = Scene.Item("Wood");
        Piece wall = Scene.Piece("Wall", (wood, 2));
        Scene.Piece("Stake");
        Scene.OpenMenu();

        // Icon 1 is Stake, added second and with no requirements.
        Scene.RightClickIcon(Scene.Icon(1));
        Assert.Equal("$piece_stake needs no materials", Scene.LastMessage);
        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal("No storage in range to pull from", Scene.LastMessage);
        Scene.Chest(2f, (Scene.Item("Stone"), 5));
        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal("No $item_wood in nearby storage", Scene.LastMessage);
        player.m_cantBuild.Add(wall);
        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal("You can't build $piece_wall right now", Scene.LastMessage);
        // Four refusals were shown but the counter records three, so not every refusal creates the
        // effect.
        Assert.Equal(3, Hud.instance.m_selectItemEffect.m_created);
    }

    [Fact]
    public void ThePullIsCappedByInventoryRoomAndByWhatStorageHolds()
    {
        Player player = Loaded.Scene(BuildMaterialsPlugin.UseCraftyBoxes);
        ItemDrop wood = Scene.Item("Wood");
        ItemDrop stone = Scene.Item("Stone");
        Scene.Piece("Wall", (wood, 60));
        Scene.Piece("Hearth", (stone, 3));
        Container chest = Scene.Chest(2f, (wood, 100), (stone, 1));
        Scene.OpenMenu();
        // Thirty Gems with a stack size of 1 fill slots, leaving room for only part of the wood.
        player.GetInventory().AddItem(Scene.Item("Gem", 1).gameObject, 30);

        // Hearth needs 3 stone but the chest holds 1, so storage is what limits this pull.
        Scene.RightClickIcon(Scene.Icon(1));
        Assert.Equal("Pulled 1 $item_stone (storage ran short)", Scene.LastMessage);
        // Wall asks for 60 wood and the chest has 100, but inventory room stops the pull at 50.
        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal("Pulled 50 $item_wood (inventory full)", Scene.LastMessage);
        Scene.RightClickIcon(Scene.Icon(0));
        Assert.Equal("Your inventory is full", Scene.LastMessage);
        // The 50 not taken stay in the chest.
        Assert.Equal(50, Scene.Count(wood, chest));
    }

    [Fact]
    public void SoundAndSuccessMessageFollowTheirSettings()
    {
        Loaded.Scene(BuildMaterialsPlugin.UseCraftyBoxes);
        BuildMaterialsPlugin.PlaySound.Value = false;
        BuildMaterialsPlugin.ShowMessage.Value = false;
        ItemDrop wood = Scene.Item("Wood");
        Scene.Piece("Wall", (wood, 2));
        Scene.Chest(2f, (wood, 10));
        Scene.OpenMenu();

        // With both settings off the pull still happens silently: wood arrives, no top-left
        // message is posted, and no effect is created.
        Scene.RightClickIcon(Scene.Icon(0));

        Assert.Equal(2, Scene.Count(wood));
        Assert.Empty(MessageHud.m_topLeft);
        Assert.Equal(0, Hud.instance.m_selectItemEffect.m_created);
    }
}
