/*
 * Loads prefabs from asset bundles embedded in the assembly and registers them with Jotunn as
 * items and crafting recipes. PrefabManager caches each bundle by name, so RegisterAssetBundle
 * must run before Load or the Item constructor can find a prefab. Each Item joins a static list
 * when it is constructed. Callers then fill its stations and requirement sets, and RegisterAll
 * later turns each listed item into a Jotunn item plus one recipe per station. Recipes can follow
 * a BepInEx toggle, both at registration and when the setting changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using static AlbeRa.AlbeRaPlugin;

namespace ItemManager;

public static class PrefabManager
{
    /// <summary>
    /// Keyed by the short bundle name, not the full resource name, and filled only by
    /// RegisterAssetBundle.
    /// </summary>
    private static readonly Dictionary<string, AssetBundle> Bundles = new();

    public static AssetBundle RegisterAssetBundle(string name)
    {
        // Registering a name again returns the cached bundle instead of reading the stream a
        // second time.
        if (Bundles.TryGetValue(name, out AssetBundle? cached)) return cached;
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"AlbeRa.assets.{name}") ??
            throw new InvalidOperationException($"Workshop AssetBundle resource missing: {name}");
        AssetBundle bundle = AssetBundle.LoadFromStream(stream);
        if (bundle == null)
            throw new InvalidOperationException($"Workshop AssetBundle cannot be loaded: {name}");
        // Caching happens only after a successful load, so a bundle that failed to load is not
        // stored and a later call tries again.
        Bundles.Add(name, bundle);
        return bundle;
    }

    public static GameObject Load(string bundleName, string prefabId)
    {
        // Load never loads bundles itself, so a name that was never passed to RegisterAssetBundle
        // fails here.
        if (!Bundles.TryGetValue(bundleName, out AssetBundle? bundle))
            throw new InvalidOperationException($"Unregistered bundle: {bundleName}");
        GameObject prefab = bundle.LoadAsset<GameObject>(prefabId);
        // The loaded object's name must equal the requested id exactly; otherwise it is treated as
        // missing.
        if (prefab == null || prefab.name != prefabId)
            throw new InvalidOperationException($"Missing Workshop prefab: {prefabId}");
        return prefab;
    }

    /// <summary>
    /// Unlike Load, this takes the bundle directly and also hands the prefab to Jotunn's prefab
    /// registry.
    /// </summary>
    public static GameObject RegisterPrefab(AssetBundle bundle, string prefabId)
    {
        GameObject prefab = bundle.LoadAsset<GameObject>(prefabId);
        if (prefab == null || prefab.name != prefabId)
            throw new InvalidOperationException($"Missing Workshop prefab: {prefabId}");
        Jotunn.Managers.PrefabManager.Instance.AddPrefab(prefab);
        return prefab;
    }
}

public sealed class Item
{
    /// <summary>
    /// Each constructed Item is added here, and RegisterAll walks this list in construction order.
    /// </summary>
    private static readonly List<Item> Items = new();

    public GameObject Prefab { get; }
    public RecipeSet Crafting { get; } = new();
    public RequirementSet RequiredItems { get; } = new();
    public RequirementSet RequiredUpgradeItems { get; } = new();

    /// <summary>
    /// Optional on/off setting; when it is null, recipes are registered as enabled.
    /// </summary>
    public ConfigEntryBase? RecipeIsActive { get; set; }
    public int CraftAmount { get; set; } = 1;

    /// <summary>
    /// Throws if the bundle is unregistered, the prefab is missing or the prefab has no ItemDrop,
    /// and in those cases the item is not added to the list.
    /// </summary>
    public Item(string bundleName, string prefabId)
    {
        Prefab = PrefabManager.Load(bundleName, prefabId);
        if (Prefab.GetComponent<ItemDrop>() == null) throw new InvalidOperationException($"Missing ItemDrop: {prefabId}");
        Items.Add(this);
    }

    public static void RegisterAll()
    {
        foreach (Item item in Items)
        {
            // The item itself stays registered even when all of its recipes are skipped further
            // down.
            if (!Jotunn.Managers.ItemManager.Instance.AddItem(new CustomItem(item.Prefab, true)))
                throw new InvalidOperationException($"Jotunn rejected Workshop item: {item.Prefab.name}");

            // Counts only recipes that are actually built, and supplies the numeric suffix in the
            // recipe name.
            int recipeNumber = 0;
            foreach ((string station, int level) in item.Crafting.Stations)
            {
                // The same check runs for every station, so if one required listed prefab is
                // absent or lacks an ItemDrop, no station gets a recipe for this item.
                List<string> missingMines = new();
                foreach (KeyValuePair<string, int> req in item.RequiredItems.Values)
                    if (IsMithrilMineItem(req.Key))
                    {
                        GameObject? mine = Jotunn.Managers.PrefabManager.Instance.GetPrefab(req.Key);
                        if (mine == null || mine.GetComponent<ItemDrop>() == null)
                            missingMines.Add(req.Key);
                    }

                if (missingMines.Count > 0)
                {
                    AlbeRaLogger.LogWarning(
                        $"Recipe {item.Prefab.name} requires MithrilMine ItemDrop prefabs: {string.Join(", ", missingMines)}. Recipe not registered.");
                    continue;
                }

                // Enabled when there is no toggle, or when the toggle's boxed value converts to On.
                // The first recipe keeps the plain name; later station entries are numbered from 2.
                RecipeConfig cfg = new()
                {
                    Name = ++recipeNumber == 1 ? $"{item.Prefab.name}_Recipe_Custom"
                        : $"{item.Prefab.name}_Recipe_Custom{recipeNumber}",
                    Item = item.Prefab.name,
                    Amount = item.CraftAmount,
                    CraftingStation = station,
                    MinStationLevel = level,
                    Enabled = item.RecipeIsActive is null || Convert.ToInt32(item.RecipeIsActive.BoxedValue) == (int)Toggle.On
                };

                // Worked example: RequiredItems {Iron:10} with RequiredUpgradeItems {Iron:5,
                // Silver:2} gives Iron an amount of 10 and an upgrade amount of 5 here; upAmt
                // stays 0 for items that have no upgrade entry.
                foreach (KeyValuePair<string, int> req in item.RequiredItems.Values)
                {
                    item.RequiredUpgradeItems.Values.TryGetValue(req.Key, out int upAmt);
                    cfg.AddRequirement(req.Key, req.Value, upAmt);
                }

                // Items listed only for upgrades are added with a base amount of 0 and recover
                // false, so Silver in the example becomes amount 0 with upgrade amount 2.
                foreach (KeyValuePair<string, int> upOnly in item.RequiredUpgradeItems.Values)
                    if (!item.RequiredItems.Values.ContainsKey(upOnly.Key))
                        cfg.AddRequirement(new RequirementConfig(upOnly.Key, 0, upOnly.Value, false));

                CustomRecipe recipe = new(cfg);
                if (!Jotunn.Managers.ItemManager.Instance.AddRecipe(recipe))
                    throw new InvalidOperationException($"Jotunn rejected recipe: {cfg.Name}");
                // Only a ConfigEntry<Toggle> gets live updates, while other entry types set
                // Enabled once at registration. Each handler captures its own recipe, so every
                // station's recipe follows the toggle.
                if (item.RecipeIsActive is ConfigEntry<Toggle> toggle)
                    toggle.SettingChanged += (_, _) =>
                        recipe.Recipe.m_enabled = toggle.Value == Toggle.On;
            }
        }
    }

    /// <summary>
    /// Exact, case-sensitive match against a fixed set of prefab names.
    /// </summary>
    private static bool IsMithrilMineItem(string prefabName)
    {
        return prefabName is "BMM_Mithril" or "BMM_Warpstone" or "BMM_Meteorite"
                       or "BMM_CorpseBonePowder" or "BMM_MithrilOre";
    }
}

public sealed class RecipeSet
{
    /// <summary>
    /// Duplicates are kept, so adding the same station twice produces two recipes.
    /// </summary>
    internal readonly List<(string Station, int Level)> Stations = new();

    public void Add(string station, int level) => Stations.Add((station, level));
}

public sealed class RequirementSet
{
    internal readonly Dictionary<string, int> Values = new();

    /// <summary>
    /// Assigning through the indexer means that adding an item again replaces its amount instead of
    /// throwing.
    /// </summary>
    public void Add(string item, int amount) => Values[item] = amount;
}
