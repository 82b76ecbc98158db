/*
 * Checks one AlbeRa plug-in that is started once and shared by every test through the
 * StartedPlugin collection fixture. Most tests read the global Jotunn managers after Awake has
 * run, so their counts include whatever the fixture registered beforehand. Other tests call the
 * loaders directly and expect the exact InvalidOperationException messages, or build a ZDOMan and
 * group portals by sector. One test destroys the host, so it changes the shared fixture that the
 * other tests use.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using Xunit;

/// <summary>
/// The "plugin" collection makes xUnit build StartedPlugin once and pass it to the primary
/// constructor. Tests in one collection do not run in parallel.
/// </summary>
[Collection("plugin")]
public class PluginTests(StartedPlugin started)
{
    [Fact]
    public void Awake_registers_the_pieces_items_and_recipes()
    {
        Assert.Equal(7, Jotunn.Managers.PieceManager.Instance.PieceTables["_HammerPieceTable"]["Mithril Forge"].Count);
        // The 3 matches the MithrilMine items the fixture adds before the plug-in starts.
        Assert.Equal(37 + 3 + 1, Jotunn.Managers.ItemManager.Instance.Items.Count);
        // The 2 matches the two station recipes of the fixture's TwoStationItem, which are checked
        // below.
        Assert.Equal(22 + 2, Jotunn.Managers.ItemManager.Instance.Recipes.Count);
        Assert.NotNull(Jotunn.Managers.PrefabManager.Instance.GetPrefab("vfx_horn_staff_shield_sphere_Evtavel"));
    }

    [Fact]
    public void Destroying_the_plugin_saves_the_config_file()
    {
        // The file is deleted first, so any settings read back must have been written during the
        // destroy, not left over from the file the fixture seeded.
        File.Delete(started.ConfigFile);
        UnityEngine.Object.Destroy(started.Host);
        // Only lines containing " = " are counted as settings, so section headers and comments are
        // not counted.
        string[] settings = File.ReadAllLines(started.ConfigFile).Where(l => l.Contains(" = ")).ToArray();
        Assert.Equal(38, settings.Length);
    }

    [Fact]
    public void Pieces_land_in_the_hammer_table_with_their_requirements()
    {
        var pieces = Jotunn.Managers.PieceManager.Instance.PieceTables["_HammerPieceTable"]["Mithril Forge"];
        CustomPiece forge = pieces.Single(p => p.PiecePrefab.name == "MithrilForge_Evtavel");
        Assert.Equal(new[] { ("Copper", 20, true), ("RoundLog", 20, true) },
            forge.PieceConfig.Requirements.Select(r => (r.Item, r.Amount, r.Recover)));
        Piece piece = forge.PiecePrefab.GetComponent<Piece>();
        // The flags on the prefab's Piece component must equal the piece's config flags.
        Assert.Equal((piece.m_enabled, piece.m_allowedInDungeons),
            (forge.PieceConfig.Enabled, forge.PieceConfig.AllowedInDungeons));
        // Level 3 of the forge extension costs 30 for its first requirement, not the base forge's
        // 20.
        Assert.Equal(30, pieces.Single(p => p.PiecePrefab.name == "MithrilForge_ext3_Evtavel").PieceConfig.Requirements[0].Amount);
    }

    [Fact]
    public void Items_and_recipes_land_and_a_recipe_missing_MithrilMine_items_is_skipped()
    {
        var mirror = StartedPlugin.Recipe("ArmorMirrorHelmetEvtavel").RecipeConfig;
        Assert.Equal(("MithrilForge_Evtavel", 2, 1), (mirror.CraftingStation, mirror.MinStationLevel, mirror.Amount));
        Assert.Equal(new[] { ("TrophyDragonQueen", 1, 0), ("Silver", 20, 10), ("FreezeGland", 0, 5) },
            mirror.Requirements.Select(r => (r.Item, r.Amount, r.AmountPerLevel)));
        Assert.DoesNotContain(Jotunn.Managers.ItemManager.Instance.Recipes, r => r.RecipeConfig.Item.StartsWith("Token"));

        // The fixture registers BMM_Meteorite without an ItemDrop and never registers
        // BMM_Warpstone, so both appear in the message.
        Assert.Contains("Recipe BMM_Sunstone requires MithrilMine ItemDrop prefabs: BMM_Warpstone, BMM_Meteorite. " +
                        "Recipe not registered.", started.Log);
        Assert.DoesNotContain(Jotunn.Managers.ItemManager.Instance.Recipes, r => r.RecipeConfig.Item == "BMM_Sunstone");
        // Only the recipe is skipped. The BMM_Sunstone item itself stays registered.
        Assert.Contains(Jotunn.Managers.ItemManager.Instance.Items, i => i.ItemPrefab.name == "BMM_Sunstone");
        Assert.Equal(4, StartedPlugin.Recipe("BMM_Black_Mitril").RecipeConfig.Requirements.Count);
        Assert.Equal(4, StartedPlugin.Recipe("LeatherHardenedWhite_Evtavel").RecipeConfig.Requirements.Count);
        // Each Crafting.Add call produces its own recipe, keeping its station and minimum level.
        Assert.Equal(new[] { ("MithrilForge_Evtavel", 1), ("MithrilForge_ext1_Evtavel", 2) },
            Jotunn.Managers.ItemManager.Instance.Recipes.Select(r => r.RecipeConfig)
                .Where(r => r.Item == StartedPlugin.TwoStationItem).Select(r => (r.CraftingStation, r.MinStationLevel)));
    }

    [Fact]
    public void The_loaders_checks_and_Jotunns_refusals_throw_the_codes_messages()
    {
        static void Throws(string message, Action action) =>
            Assert.Equal(message, Assert.Throws<InvalidOperationException>(action).Message);

        Throws("Workshop AssetBundle resource missing: nothere", () => ItemManager.PrefabManager.RegisterAssetBundle("nothere"));
        Throws("Unregistered bundle: nothere", () => ItemManager.PrefabManager.Load("nothere", "MithrilForge_Evtavel"));
        Throws("Missing Workshop prefab: NoSuchPrefab", () => ItemManager.PrefabManager.Load("albera", "NoSuchPrefab"));
        // Prefab lookup is case-sensitive, so a lower-case name is reported as missing.
        Throws("Missing Workshop prefab: mithrilforge_evtavel", () => ItemManager.PrefabManager.Load("albera", "mithrilforge_evtavel"));
        // A piece prefab has no ItemDrop, so it cannot be wrapped as an item.
        Throws("Missing ItemDrop: MithrilForge_Evtavel", () => new ItemManager.Item("albera", "MithrilForge_Evtavel"));
        Throws("Missing Piece: BMM_Sunstone", () => new PieceManager.BuildPiece("albera", "BMM_Sunstone"));
        // Awake has already registered everything, so a second RegisterAll is refused. The fixture
        // queued TwoStationItem first, so its name is the one reported.
        Throws($"Jotunn rejected Workshop item: {StartedPlugin.TwoStationItem}", ItemManager.Item.RegisterAll);
        Throws("Jotunn rejected Workshop piece: MithrilForge_Evtavel", PieceManager.BuildPiece.RegisterAll);
    }

    [Fact]
    public void English_names_reach_Jotunn()
    {
        var english = Jotunn.Managers.LocalizationManager.Instance.GetLocalization().GetTranslations("English");
        Assert.Equal("Mithril Forge", english["piece_mithrilforge_evtavel"]);
        Assert.Equal("Horn Shield Staff", english["item_staffhornshield_evtavel"]);
    }

    [Fact]
    public void GetPortals_holds_each_custom_portal_once_in_its_sector()
    {
        ZDOMan world = new();
        ZDO wood = world.Place("portal_wood", 10, 10);
        ZDO near = world.Place("PortalFehu_Evtavel", 60, 5);
        ZDO stone = world.Place("portal_stone", 100, 20);
        ZDO far = world.Place("PortalFehu_Evtavel", -70, 200);

        var portals = world.GetPortals();

        // Portals are listed in the order they were placed.
        Assert.Equal(new[] { wood, near }, portals[new ZoneSystem.SectorIndex(0, 0)]);
        Assert.Equal(new[] { stone }, portals[new ZoneSystem.SectorIndex(1, 0)]);
        // -70 must fall in sector -2, so coordinates are floored; truncating toward zero would
        // give -1.
        Assert.Equal(new[] { far }, portals[new ZoneSystem.SectorIndex(-2, 3)]);
        // The two vanilla portals make up the rest of the total of 4.
        Assert.Contains("[PortalCustomAdd] GetPortals(): added 2 custom portal ZDO(s). Total now: 4", started.Log);
    }
}
