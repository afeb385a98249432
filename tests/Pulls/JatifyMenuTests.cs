/*
 * Checks that a right-click on a Jatify tile pulls its piece's materials, and that another button
 * reaches the tile's own handler.
 */
using BuildMaterials;
using UnityEngine;
using Xunit;

public class JatifyMenuTests
{
    [Fact]
    public void RightClickOnATilePullsItsPieceAndOtherButtonsPassThrough()
    {
        Loaded.Scene(BuildMaterialsPlugin.UseJatify);
        ItemDrop wood = Scene.Item("Wood");
        Piece wall = Scene.Piece("Wall", (wood, 2));
        Scene.Chest(2f, (wood, 10));
        var tile = new GameObject("Jatify UI tile", typeof(RectTransform), typeof(Jatify.UI.RightPick));
        tile.transform.position = new Vector3(500f, 300f, 0f);
        ((RectTransform)tile.transform).sizeDelta = new Vector2(50f, 50f);
        tile.GetComponent<Jatify.UI.RightPick>().Piece = wall;

        Scene.Click(tile);
        Assert.Equal(2, Scene.Count(wood));
        Assert.Empty(Jatify.UI.RightPick.Picked);

        // Button 0 pulls nothing more and reaches the tile, which records the wall.
        Scene.Click(tile, 0);
        Assert.Equal(2, Scene.Count(wood));
        Assert.Equal(new[] { wall }, Jatify.UI.RightPick.Picked);
    }
}
