// The start: plays BepInEx's chainloader for the plug-in and no more, then prints what landed.
// Usage: dotnet run --project example -- <config folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeRa;
using Jotunn.Configs;
using UnityEngine;

// Must come before the plug-in is made: BaseUnityPlugin's constructor reads
// <ConfigPath>/<GUID>.cfg at once. args[0] is the config folder from the command line.
BepInEx.Paths.ConfigPath = Path.GetFullPath(args[0]);
GameObject host = new("BepInEx_Manager");
// AddComponent constructs the plug-in and runs its Awake at once, so the managers read below
// already hold what it registered.
host.AddComponent<AlbeRaPlugin>();

// For example, ("Iron", 5, 2, true) prints "Iron 5 (+2/level, recover)"; with Recover false the ",
// recover" part is dropped.
static string Requirements(IEnumerable<RequirementConfig> requirements) => string.Join(", ",
    requirements.Select(r => $"{r.Item} {r.Amount} (+{r.AmountPerLevel}/level{(r.Recover ? ", recover" : "")})"));

foreach ((string table, Dictionary<string, List<Jotunn.Entities.CustomPiece>> categories) in
         Jotunn.Managers.PieceManager.Instance.PieceTables)
    foreach ((string category, List<Jotunn.Entities.CustomPiece> pieces) in categories)
    {
        Console.WriteLine($"{pieces.Count} pieces in {table}, \"{category}\":");
        foreach (Jotunn.Entities.CustomPiece piece in pieces)
            Console.WriteLine($"  {piece.PiecePrefab.name} (enabled {piece.PieceConfig.Enabled}, " +
                              $"in dungeons {piece.PieceConfig.AllowedInDungeons}): {Requirements(piece.PieceConfig.Requirements)}");
    }

var items = Jotunn.Managers.ItemManager.Instance.Items;
Console.WriteLine($"{items.Count} items: {string.Join(", ", items.Select(i => i.ItemPrefab.name))}");

var recipes = Jotunn.Managers.ItemManager.Instance.Recipes;
Console.WriteLine($"{recipes.Count} recipes:");
foreach (Jotunn.Entities.CustomRecipe recipe in recipes)
{
    RecipeConfig c = recipe.RecipeConfig;
    // Prints the Recipe's m_enabled rather than c.Enabled: CustomRecipe copies Enabled only when
    // built, so the two can differ afterwards.
    Console.WriteLine($"  {c.Name}: {c.Amount} {c.Item} at {c.CraftingStation} level {c.MinStationLevel}, " +
                      $"enabled {recipe.Recipe.m_enabled}: {Requirements(c.Requirements)}");
}

// Either index throws if no English YAML was added or it lacks the forge's token.
var english = Jotunn.Managers.LocalizationManager.Instance.GetLocalization().GetTranslations("English");
Console.WriteLine($"{english.Count} English names; the forge is \"{english["piece_mithrilforge_evtavel"]}\"");

// GetPortals itself keeps only portal_wood and portal_stone and floors by 64: (100, 20) lands in
// sector (1, 0) and (-70, 200) in (-2, 3).
ZDOMan world = new();
world.Place("portal_wood", 10, 10);
world.Place("PortalFehu_Evtavel", 30, 50);
world.Place("portal_stone", 100, 20);
world.Place("PortalFehu_Evtavel", -70, 200);
foreach ((ZoneSystem.SectorIndex sector, List<ZDO> portals) in world.GetPortals())
    Console.WriteLine($"sector ({sector.x}, {sector.y}): " +
                      string.Join(", ", portals.Select(z => $"{z.Prefab} #{z.m_uid.ID} at ({z.X}, {z.Z})")));

// Destroy runs each component's OnDestroy at once, so the plug-in's shutdown work ends before the
// last line prints.
UnityEngine.Object.Destroy(host);
Console.WriteLine($"saved {Path.Combine(BepInEx.Paths.ConfigPath, "Evtavel.AlbeRa.cfg")}");
