// Stand-in for Jotunn, the modding library, which no registry serves: the configs, entities and
// managers that the plug-in calls. The managers keep what is registered, as the library does
// before it hands it to the game, and the host reads it back from them.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using YamlDotNet.Serialization;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "Jotunn";
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly { get; set; }
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }
        /// <summary>The amount to craft; 0 for an item needed only to upgrade.</summary>
        public int Amount { get; }
        /// <summary>The amount for each quality level the item is upgraded to.</summary>
        public int AmountPerLevel { get; }
        public bool Recover { get; }
    }

    public class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; }
        public bool Enabled { get; set; } = true;
        public List<RequirementConfig> Requirements { get; } = new();

        public void AddRequirement(string item, int amount, int amountPerLevel) =>
            AddRequirement(new RequirementConfig(item, amount, amountPerLevel, true));

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }

    public class PieceConfig
    {
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public bool Enabled { get; set; } = true;
        public bool AllowedInDungeons { get; set; }
        public List<RequirementConfig> Requirements { get; } = new();

        public void AddRequirement(string item, int amount, bool recover) =>
            Requirements.Add(new RequirementConfig(item, amount, 0, recover));
    }
}

namespace Jotunn.Entities
{
    /// <summary>
    /// fixReference asks the library to resolve references to the game's own assets; the
    /// placeholder prefabs hold none.
    /// </summary>
    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference) => ItemPrefab = itemPrefab;

        public GameObject ItemPrefab { get; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(RecipeConfig recipeConfig)
        {
            RecipeConfig = recipeConfig;
            Recipe = new Recipe { m_enabled = recipeConfig.Enabled };
        }

        public RecipeConfig RecipeConfig { get; }
        public Recipe Recipe { get; }
    }

    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            PieceConfig = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public PieceConfig PieceConfig { get; }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new();

        /// <summary>
        /// Adds a YAML mapping of token to text to the language's table; other YAML throws.
        /// </summary>
        public void AddYamlFile(string language, string fileContent)
        {
            Dictionary<string, string> tokens = new Deserializer().Deserialize<Dictionary<string, string>>(fileContent);
            if (!_languages.TryGetValue(language, out Dictionary<string, string> table))
                _languages.Add(language, table = new Dictionary<string, string>());
            foreach ((string token, string text) in tokens) table[token] = text;
        }

        public IReadOnlyDictionary<string, string> GetTranslations(string language) => _languages[language];
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> _prefabs = new();

        public static PrefabManager Instance { get; } = new();

        public void AddPrefab(GameObject prefab) => _prefabs.TryAdd(prefab.name, prefab);

        /// <summary>
        /// Any prefab registered with the library, custom items' and pieces' too; else null.
        /// </summary>
        public GameObject GetPrefab(string name) => _prefabs.GetValueOrDefault(name);
    }

    public class ItemManager
    {
        private readonly List<CustomItem> _items = new();
        private readonly List<CustomRecipe> _recipes = new();

        public static ItemManager Instance { get; } = new();

        public IReadOnlyList<CustomItem> Items => _items;
        public IReadOnlyList<CustomRecipe> Recipes => _recipes;

        /// <summary>
        /// False for a second item of the same name.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            if (_items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            return true;
        }

        /// <summary>
        /// False for a second recipe of the same name.
        /// </summary>
        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (_recipes.Any(r => r.RecipeConfig.Name == customRecipe.RecipeConfig.Name)) return false;
            _recipes.Add(customRecipe);
            return true;
        }
    }

    public class PieceManager
    {
        private readonly Dictionary<string, Dictionary<string, List<CustomPiece>>> _tables = new();

        public static PieceManager Instance { get; } = new();

        /// <summary>
        /// Each piece table's pieces, by category.
        /// </summary>
        public IReadOnlyDictionary<string, Dictionary<string, List<CustomPiece>>> PieceTables => _tables;

        /// <summary>
        /// Keeps the piece in the table that its config names, under its category; false for a
        /// second piece of the same name.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (_tables.Values.SelectMany(t => t.Values).SelectMany(c => c)
                .Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            PieceConfig config = customPiece.PieceConfig;
            if (!_tables.TryGetValue(config.PieceTable, out Dictionary<string, List<CustomPiece>> table))
                _tables.Add(config.PieceTable, table = new Dictionary<string, List<CustomPiece>>());
            if (!table.TryGetValue(config.Category, out List<CustomPiece> category))
                table.Add(config.Category, category = new List<CustomPiece>());
            category.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }
    }

    public class LocalizationManager
    {
        private readonly CustomLocalization _localization = new();

        public static LocalizationManager Instance { get; } = new();

        public CustomLocalization GetLocalization() => _localization;
    }
}
