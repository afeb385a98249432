// Starts the game once for this test assembly, with the five add-on replacements and the plug-in
// loaded through the stand-in loader; each test then begins with a fresh scene and default settings.
using System;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BuildMaterials;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Loaded
{
    [ModuleInitializer]
    internal static void Start()
    {
        Chainloader.Start(typeof(DvergerAutomation.DvergerAutomationPlugin).Assembly, typeof(BuildMaterialsPlugin).Assembly);
    }

    // A fresh scene in which only the given storage switches are on.
    internal static Player Scene(params ConfigEntry<bool>[] storages)
    {
        foreach (ConfigEntry<bool> use in new[] { BuildMaterialsPlugin.UseDverger, BuildMaterialsPlugin.UseCraftyBoxes, BuildMaterialsPlugin.UseSeneaL, BuildMaterialsPlugin.UseJatify, BuildMaterialsPlugin.UseValheiman })
        {
            use.Value = Array.IndexOf(storages, use) >= 0;
        }
        BuildMaterialsPlugin.Enabled.Value = true;
        BuildMaterialsPlugin.Multiplier.Value = 1;
        BuildMaterialsPlugin.PullEvenIfCarrying.Value = true;
        BuildMaterialsPlugin.PlaySound.Value = true;
        BuildMaterialsPlugin.ShowMessage.Value = true;
        DvergerAutomation.StorageReserve.Held.Clear();
        AzuCraftyBoxes.API.Blocked.Clear();
        AzuCraftyBoxes.Util.Functions.MiscFunctions.Prevent = false;
        SeneaLUI.SeneaLUIPlugin.CraftFromChests.Value = true;
        SeneaLUI.SeneaLUIPlugin.BuildFromChests.Value = true;
        Jatify.UI.Cfg.CraftFromChests.Value = true;
        Jatify.UI.Cfg.BuildFromChests.Value = true;
        Jatify.UI.Stock.Other = false;
        Jatify.UI.BuildMenu._root = null;
        Jatify.UI.RightPick.Picked.Clear();
        PathOfValheiman.NearbyChests.Abilities.Clear();
        return global::Scene.New();
    }
}
