using System;
using System.IO;
using System.Linq;
using System.Threading;
using AlbeRa;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using UnityEngine;
using Xunit;

/// <summary>
/// The plug-in, started once as the host starts it, after MithrilMine has registered three of its
/// items (BMM_Meteorite has no ItemDrop, BMM_Warpstone is absent) and with the Mirror helmet's
/// recipe toggled off in the file, and with one more item queued first, crafted at two stations.
/// The console is kept.
/// </summary>
public sealed class StartedPlugin
{
    private readonly StringWriter _output = new();
    private readonly TextWriter _console;

    public StartedPlugin()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory("albera").FullName;
        File.WriteAllText(ConfigFile, "[ArmorMirrorHelmetEvtavel]\nIsRecipeEnabled = Off\n");
        foreach (string mine in new[] { "BMM_Mithril", "BMM_CorpseBonePowder", "BMM_MithrilOre" })
        {
            GameObject prefab = new(mine);
            prefab.AddComponent<ItemDrop>();
            Jotunn.Managers.ItemManager.Instance.AddItem(new CustomItem(prefab, true));
        }
        Jotunn.Managers.PrefabManager.Instance.AddPrefab(new GameObject("BMM_Meteorite"));
        ItemManager.PrefabManager.RegisterAssetBundle("albera");
        ItemManager.PrefabManager.Load("albera", TwoStationItem).AddComponent<ItemDrop>();
        ItemManager.Item twoStations = new("albera", TwoStationItem);
        twoStations.Crafting.Add("MithrilForge_Evtavel", 1);
        twoStations.Crafting.Add("MithrilForge_ext1_Evtavel", 2);
        Console.SetOut(_console = TextWriter.Synchronized(_output));
        Host = new GameObject("BepInEx_Manager");
        Plugin = Host.AddComponent<AlbeRaPlugin>();
    }

    public const string TwoStationItem = "fx_horn_staff_shield_hit_Evtavel";

    public string ConfigFile => Path.Combine(Paths.ConfigPath, "Evtavel.AlbeRa.cfg");
    public GameObject Host { get; }
    public AlbeRaPlugin Plugin { get; }

    public string Log
    {
        get { lock (_console) return _output.ToString(); }
    }

    /// <summary>
    /// The entry that the plug-in bound: binding it again gives the same one.
    /// </summary>
    public ConfigEntry<AlbeRaPlugin.Toggle> Setting(string section, string key = "IsRecipeEnabled") =>
        Plugin.Config.Bind(section, key, AlbeRaPlugin.Toggle.On, new ConfigDescription(""));

    public static CustomRecipe Recipe(string item) =>
        Jotunn.Managers.ItemManager.Instance.Recipes.Single(r => r.RecipeConfig.Item == item);

    public static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }
}

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<StartedPlugin>
{
}
