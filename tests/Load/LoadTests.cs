/*
 * Starts the plug-in with none of its storage add-ons set up, then checks that it logs an error,
 * patches no method, and leaves a right-click on a build icon wholly to the game.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

public class LoadTests
{
    [Fact]
    public void WithNoStorageAddOnAwakeLogsTheErrorAndTheGameKeepsItsRightClick()
    {
        // The error is read back from the console, so output is captured here and restored in the
        // finally even when starting throws.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Chainloader.Start(typeof(BuildMaterials.BuildMaterialsPlugin).Assembly);
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.True(Chainloader.PluginInfos["com.drabevex.buildmaterials"].Instance != null);
        Assert.Contains("[Error  :Build Materials] None of Dvergr Automation", log.ToString());
        Assert.Empty(Harmony.GetAllPatchedMethods());

        Scene.New();
        ItemDrop wood = Scene.Item("Wood");
        Scene.Piece("Wall", (wood, 2));
        Scene.Chest(2f, (wood, 10));
        Scene.OpenMenu();
        Scene.Click(Scene.Icon(0).gameObject);

        Assert.Equal(1, Hud.instance.m_ownRightClicks);
        Assert.Equal(0, Scene.Count(wood));
        Assert.Empty(MessageHud.m_topLeft);
        Assert.Equal(0, Hud.instance.m_selectItemEffect.m_created);
    }
}
