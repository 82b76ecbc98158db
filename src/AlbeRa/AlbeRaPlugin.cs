/*
 * Registers a set of build pieces and craftable items from one asset bundle with the game's piece
 * and item managers, gives each item a server-synchronized recipe toggle, and keeps the plugin's
 * config file live-reloaded. Everything happens in Awake in a fixed order: localization, the lock
 * entry, the bundle and its effect prefabs, seven pieces, the item recipes, then the managers'
 * RegisterAll calls, the Harmony patches and the file watcher. Every config entry is created
 * through the private config helper, which marks it as synced or not, binds it to BepInEx's Config
 * and adds it to one shared ConfigSync instance. When the file changes on disk, the watcher's
 * handler reloads Config on the main thread and logs an error instead of throwing if the reload
 * fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Managers;
using ItemManager;
using static PieceManager.MaterialReplacer;

namespace AlbeRa
{
    /// <summary>
    /// Plugin entry point. It registers the forge pieces and crafted items from the "albera"
    /// bundle, binds one server-synced recipe toggle per item, applies the Harmony patches and
    /// watches the config file.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("examplemodder.MithrilMine", BepInDependency.DependencyFlags.SoftDependency)]
    public class AlbeRaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Feeds the log source name and the sync display name, and together with the Author
        /// constant forms the GUID, so changing it also changes the config file name and the
        /// Harmony id.
        /// </summary>
        internal const string ModName = "AlbeRa";
        /// <summary>
        /// Handed to ConfigSync as both the current and the minimum required version, so peers are
        /// compared against this single string.
        /// </summary>
        internal const string ModVersion = "420.101.1";
        internal const string Author = "Evtavel";
        /// <summary>
        /// The author and mod name joined by a dot; the same string is the BepInEx plugin id, the
        /// Harmony id, the ConfigSync name and the stem of the config file name.
        /// </summary>
        private const string ModGUID = Author + "." + ModName;
        /// <summary>
        /// GUID plus ".cfg" is the name BepInEx gives this plugin's own Config file, so the watcher
        /// follows the same file that Config.Reload reads.
        /// </summary>
        private static string ConfigFileName = ModGUID + ".cfg";
        /// <summary>
        /// Built with the platform's directory separator; ReadConfigValues checks this exact path
        /// before reloading, whatever path the watcher event reports.
        /// </summary>
        private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
        internal static string ConnectionError = "";
        /// <summary>
        /// Keyed by the GUID; PatchAll at the end of Awake applies this assembly's patches under
        /// that id.
        /// </summary>
        private readonly Harmony _harmony = new(ModGUID);

        /// <summary>
        /// Static so it is usable before and outside the plugin instance; ReadConfigValues writes
        /// its reload errors here.
        /// </summary>
        public static readonly ManualLogSource AlbeRaLogger =
            BepInEx.Logging.Logger.CreateLogSource(ModName);
        /// <summary>
        /// One synchronizer serves the whole plugin, and every entry made through config() is added
        /// to it. Because CurrentVersion and MinimumRequiredVersion are the same value, a peer on
        /// any older version falls below the minimum.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new(ModGUID)
            { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion};
        /// <summary>
        /// BepInEx stores enum entries by member name, so the file shows On or Off rather than true
        /// or false; the explicit values make Off 0 and On 1 wherever a caller casts.
        /// </summary>
        public enum Toggle
        {
            On = 1,
            Off = 0
        }
        /// <summary>
        /// Bound first in Awake and registered as ConfigSync's locking entry, so its value decides
        /// whether synchronized entries follow the server.
        /// </summary>
        private static ConfigEntry<Toggle>? _serverConfigLocked;
        /// <summary>
        /// Scratch holder reused for every item toggle; each item keeps its own entry through
        /// RecipeIsActive, and once Awake returns the field points at the last one bound, the horn
        /// shield's.
        /// </summary>
        private ConfigEntryBase? _recipeIsActiveConfig;
        /// <summary>
        /// Holds the config watcher: one that nothing references stops raising events once the
        /// garbage collector takes it.
        /// </summary>
        private FileSystemWatcher? _watcher;

        /// <summary>
        /// Runs once when BepInEx loads the plugin. The two RegisterAll calls stand after every
        /// Item and BuildPiece has been constructed, and the watcher is started last, after every
        /// entry has been bound.
        /// </summary>
        public void Awake()
        {
            // Loads translations before any piece or item is declared below.
            LocalizationManager.Localizer.Load();
            
            // Goes through config() with the default sync flag, so the lock entry is itself
            // server-synced and marked admin-only; the default of On keeps the configuration
            // locked.
            _serverConfigLocked = config("1 - General", "Lock Configuration", Toggle.On,
                "If on, the configuration is locked and can be changed by server admins only.");
            // ConfigSync reads this entry to decide whether synchronized entries are held to the
            // server's values.
            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);
            
            // The returned bundle is used only for the loose prefab registrations. Pieces and
            // items below reload it by the same "albera" name, so the strings must stay
            // identical.
            var assetBundle = ItemManager.PrefabManager.RegisterAssetBundle("albera");

            #region Piece
            
                // A static switch on the piece manager, set before the first BuildPiece below so
                // that every piece is created with it already on.
                PieceManager.BuildPiece.ConfigurationEnabled = true;
                    // These four effect prefabs are registered straight from the loaded bundle as
                    // loose prefabs, with no recipe, station or config toggle attached.
                    ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_horn_staff_shield_sphere_Evtavel");
                    ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_horn_staff_shield_hit_Evtavel");
                    ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_horn_staff_shield_break_Evtavel");
                    ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_horn_staff_shield_start_Evtavel");
        
                //Pieces
                var bhMF0 = new PieceManager.BuildPiece("albera", "MithrilForge_Evtavel");
                    // The third argument of RequiredItems.Add is the recover flag, true for both
                    // ingredients on every piece here; in total each piece asks for Copper and
                    // RoundLog in equal amounts.
                    bhMF0.RequiredItems.Add("Copper", 20,true);
                    bhMF0.RequiredItems.Add("RoundLog", 20, true);
                    // All seven pieces pass the same custom category string, which groups them in
                    // one build tab; a piece with a different spelling would land in a tab of its
                    // own.
                    bhMF0.Category.Set("Mithril Forge");
                    // Hands the prefab to the statically imported MaterialReplacer in
                    // UseUnityShader mode; every piece and item in Awake makes the same call
                    // straight after it is constructed.
                    RegisterGameObjectForShaderSwap(bhMF0.Prefab, ShaderType.UseUnityShader );
        
                // The base forge's and ext2's prefab names are reused below as crafting-station
                // names in the item recipes, so renaming either piece means updating those
                // Crafting.Add strings as well.
                var bhMF1 = new PieceManager.BuildPiece("albera", "MithrilForge_ext1_Evtavel");
                    bhMF1.RequiredItems.Add("Copper", 20,true);
                    bhMF1.RequiredItems.Add("RoundLog", 20, true);
                    bhMF1.Category.Set("Mithril Forge");
                    RegisterGameObjectForShaderSwap(bhMF1.Prefab, ShaderType.UseUnityShader );
        
                var bhMF2 = new PieceManager.BuildPiece("albera", "MithrilForge_ext2_Evtavel");
                    bhMF2.RequiredItems.Add("Copper", 20,true);
                    bhMF2.RequiredItems.Add("RoundLog", 20, true);
                    bhMF2.Category.Set("Mithril Forge");
                    RegisterGameObjectForShaderSwap(bhMF2.Prefab, ShaderType.UseUnityShader );
        
                var bhMF3 = new PieceManager.BuildPiece("albera", "MithrilForge_ext3_Evtavel");
                    // The third extension is the only piece priced at 30 Copper and 30 RoundLog;
                    // all the others cost 20 of each.
                    bhMF3.RequiredItems.Add("Copper", 30,true);
                    bhMF3.RequiredItems.Add("RoundLog", 30, true);
                    bhMF3.Category.Set("Mithril Forge");
                    RegisterGameObjectForShaderSwap(bhMF3.Prefab, ShaderType.UseUnityShader );
        
                // Portal, chest and statue share the forge category and the 20 Copper and 20
                // RoundLog cost, so they sit in the same build tab.
                var bhMF4 = new PieceManager.BuildPiece("albera", "PortalFehu_Evtavel");
                    bhMF4.RequiredItems.Add("Copper", 20,true);
                    bhMF4.RequiredItems.Add("RoundLog", 20, true);
                    bhMF4.Category.Set("Mithril Forge");
                    RegisterGameObjectForShaderSwap(bhMF4.Prefab, ShaderType.UseUnityShader );
        
                var bhMF5 = new PieceManager.BuildPiece("albera", "ChestFehu_Evtavel");
                    bhMF5.RequiredItems.Add("Copper", 20,true);
                    bhMF5.RequiredItems.Add("RoundLog", 20, true);
                    bhMF5.Category.Set("Mithril Forge");
                    RegisterGameObjectForShaderSwap(bhMF5.Prefab, ShaderType.UseUnityShader );
                
                var bhO = new PieceManager.BuildPiece("albera", "StatueOdin_Evtavel");
                    bhO.RequiredItems.Add("Copper", 20,true);
                    bhO.RequiredItems.Add("RoundLog", 20, true);
                    bhO.Category.Set("Mithril Forge");
                    RegisterGameObjectForShaderSwap(bhO.Prefab, ShaderType.UseUnityShader );

            #endregion
            #region Recipe
            #region BlackMitril

            // The station is the second forge extension rather than the base forge, at station
            // level 1, and all four ingredients are BMM_ items at one each.
            var bhBM0 = new ItemManager.Item("albera", "BMM_Sunstone");
                    bhBM0.Crafting.Add("MithrilForge_ext2_Evtavel", 1);
                    bhBM0.RequiredItems.Add("BMM_Mithril", 1);
                    bhBM0.RequiredItems.Add("BMM_Warpstone", 1);
                    bhBM0.RequiredItems.Add("BMM_Meteorite", 1);
                    bhBM0.RequiredItems.Add("BMM_CorpseBonePowder", 1);
                    // One item is produced per craft; every recipe in Awake that sets CraftAmount
                    // uses 1.
                    bhBM0.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhBM0.Prefab, ShaderType.UseUnityShader );

                    // config() returns a ConfigEntry<Toggle>, which is kept through the base type
                    // because RecipeIsActive holds a ConfigEntryBase. Every item toggle uses the
                    // key IsRecipeEnabled, so the section name alone keeps the entries apart, and
                    // each defaults to On and is server-synced.
                    _recipeIsActiveConfig =
                        config("Sunstone", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhBM0.RecipeIsActive = _recipeIsActiveConfig;


            // At ext2 level 1, one Black Mitril costs 1 BMM_MithrilOre, 1 BlackMetalScrap, 3
            // Ectoplasm and 4 BMM_CorpseBonePowder.
            var bhBM1 = new ItemManager.Item("albera", "BMM_Black_Mitril");
                    bhBM1.Crafting.Add("MithrilForge_ext2_Evtavel", 1);
                    bhBM1.RequiredItems.Add("BMM_MithrilOre", 1);
                    bhBM1.RequiredItems.Add("BlackMetalScrap", 1);
                    bhBM1.RequiredItems.Add("Ectoplasm", 3);
                    bhBM1.RequiredItems.Add("BMM_CorpseBonePowder", 4);
                    bhBM1.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhBM1.Prefab, ShaderType.UseUnityShader );

                    _recipeIsActiveConfig =
                        config("Black Mitril", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhBM1.RecipeIsActive = _recipeIsActiveConfig;

            #endregion
            #region Tokens

            // Tokens set only the shader swap and the toggle; no Crafting, RequiredItems or
            // CraftAmount call is made for them here, so these lines give them no station or
            // ingredients.
            var bhT1 = new ItemManager.Item("albera", "TokenCopper_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT1.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Copper", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT1.RecipeIsActive = _recipeIsActiveConfig;

            var bhT2 = new ItemManager.Item("albera", "TokenTin_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT2.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Tin", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT2.RecipeIsActive = _recipeIsActiveConfig;

            var bhT3 = new ItemManager.Item("albera", "TokenBronze_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT3.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Bronze", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT3.RecipeIsActive = _recipeIsActiveConfig;

            // Token section names carry spaces, for example "Token Iron", and those spaced strings
            // are what appear as section headers in the config file.
            var bhT4 = new ItemManager.Item("albera", "TokenIron_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT4.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Iron", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT4.RecipeIsActive = _recipeIsActiveConfig;

            var bhT5 = new ItemManager.Item("albera", "TokenSilver_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT5.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Silver", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT5.RecipeIsActive = _recipeIsActiveConfig;

            var bhT6 = new ItemManager.Item("albera", "TokenGold_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT6.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Gold", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT6.RecipeIsActive = _recipeIsActiveConfig;

            var bhT7 = new ItemManager.Item("albera", "TokenBlackmetal_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT7.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Black Metal", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT7.RecipeIsActive = _recipeIsActiveConfig;

            var bhT8 = new ItemManager.Item("albera", "TokenEitr_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT8.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Eitr", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT8.RecipeIsActive = _recipeIsActiveConfig;

            var bhT9 = new ItemManager.Item("albera", "TokenFlametal_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT9.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Flametal", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT9.RecipeIsActive = _recipeIsActiveConfig;

            var bhT10 = new ItemManager.Item("albera", "TokenAncientmetal_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT10.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Ancient Metal", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT10.RecipeIsActive = _recipeIsActiveConfig;

            var bhT11 = new ItemManager.Item("albera", "TokenMithril_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT11.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Mithril", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT11.RecipeIsActive = _recipeIsActiveConfig;

            var bhT12 = new ItemManager.Item("albera", "TokenMeteorite_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT12.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Meteorite", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT12.RecipeIsActive = _recipeIsActiveConfig;

            var bhT13 = new ItemManager.Item("albera", "TokenWarpstone_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT13.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Warpstone", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT13.RecipeIsActive = _recipeIsActiveConfig;

            // Last of the fourteen tokens; each one repeats the same construct, shader swap and
            // toggle steps under its own section.
            var bhT14 = new ItemManager.Item("albera", "TokenSunstone_Evtavel");
                    RegisterGameObjectForShaderSwap(bhT14.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Token Sunstone", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhT14.RecipeIsActive = _recipeIsActiveConfig;

            #endregion
            #region Leather

            // The four hardened-leather variants are crafted at the base forge at level 1 from 1
            // TrollHide, 2 DeerHide and 3 LeatherScraps, plus one variant-specific ingredient.
            var bhLea1 = new ItemManager.Item("albera", "LeatherHardenedBlack_Evtavel");
                    bhLea1.Crafting.Add("MithrilForge_Evtavel", 1);
                    bhLea1.RequiredItems.Add("TrollHide", 1);
                    bhLea1.RequiredItems.Add("DeerHide", 2);
                    bhLea1.RequiredItems.Add("LeatherScraps", 3);
                    bhLea1.RequiredItems.Add("Coal", 3);
                    bhLea1.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhLea1.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Hardened Leather Black", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhLea1.RecipeIsActive = _recipeIsActiveConfig;
                    

            var bhLea2 = new ItemManager.Item("albera", "LeatherHardenedWhite_Evtavel");
                    bhLea2.Crafting.Add("MithrilForge_Evtavel", 1);
                    bhLea2.RequiredItems.Add("TrollHide", 1);
                    bhLea2.RequiredItems.Add("DeerHide", 2);
                    bhLea2.RequiredItems.Add("LeatherScraps", 3);
                    // The white variant replaces the 3 Coal used by the black, grey and brown
                    // variants with 2 BMM_CorpseBonePowder.
                    bhLea2.RequiredItems.Add("BMM_CorpseBonePowder", 2);
                    bhLea2.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhLea2.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Hardened Leather White", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhLea2.RecipeIsActive = _recipeIsActiveConfig;

            var bhLea3 = new ItemManager.Item("albera", "LeatherHardenedGrey_Evtavel");
                    bhLea3.Crafting.Add("MithrilForge_Evtavel", 1);
                    bhLea3.RequiredItems.Add("TrollHide", 1);
                    bhLea3.RequiredItems.Add("DeerHide", 2);
                    bhLea3.RequiredItems.Add("LeatherScraps", 3);
                    bhLea3.RequiredItems.Add("Coal", 3);
                    bhLea3.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhLea3.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Hardened Leather Grey", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhLea3.RecipeIsActive = _recipeIsActiveConfig;

            var bhLea4 = new ItemManager.Item("albera", "LeatherHardenedBrown_Evtavel");
                    bhLea4.Crafting.Add("MithrilForge_Evtavel", 1);
                    bhLea4.RequiredItems.Add("TrollHide", 1);
                    bhLea4.RequiredItems.Add("DeerHide", 2);
                    bhLea4.RequiredItems.Add("LeatherScraps", 3);
                    bhLea4.RequiredItems.Add("Coal", 3);
                    bhLea4.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhLea4.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("Hardened Leather Brown", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhLea4.RecipeIsActive = _recipeIsActiveConfig;
                    
            #endregion
            #region Mirror
            // The mirror set needs base forge level 2 and a first craft of 1 TrophyDragonQueen and
            // 20 Silver. RequiredUpgradeItems are per-level upgrade costs, and the game scales
            // them by level, so going to quality 2 asks for 5 FreezeGland and 10 Silver and going
            // to quality 3 asks for 10 and 20.
            var bhMir1 = new ItemManager.Item("albera", "ArmorMirrorHelmetEvtavel");
                    bhMir1.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhMir1.RequiredItems.Add("TrophyDragonQueen", 1);
                    bhMir1.RequiredItems.Add("Silver", 20);
                    bhMir1.RequiredUpgradeItems.Add("FreezeGland", 5);
                    bhMir1.RequiredUpgradeItems.Add("Silver", 10);
                    bhMir1.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhMir1.Prefab, ShaderType.UseUnityShader );

                    // Mirror, Jarl and Fehu sections are named after the prefab itself; if a
                    // section is renamed, BepInEx binds a fresh entry with the default On and
                    // leaves the old value behind in the file.
                    _recipeIsActiveConfig =
                        config("ArmorMirrorHelmetEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhMir1.RecipeIsActive = _recipeIsActiveConfig;

            var bhMir2 = new ItemManager.Item("albera", "ArmorMirrorChestEvtavel");
                    bhMir2.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhMir2.RequiredItems.Add("TrophyDragonQueen", 1);
                    bhMir2.RequiredItems.Add("Silver", 20);
                    bhMir2.RequiredUpgradeItems.Add("FreezeGland", 5);
                    bhMir2.RequiredUpgradeItems.Add("Silver", 10);
                    bhMir2.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhMir2.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("ArmorMirrorChestEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhMir2.RecipeIsActive = _recipeIsActiveConfig;

            var bhMir3 = new ItemManager.Item("albera", "ArmorMirrorLegsEvtavel");
                    bhMir3.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhMir3.RequiredItems.Add("TrophyDragonQueen", 1);
                    bhMir3.RequiredItems.Add("Silver", 20);
                    bhMir3.RequiredUpgradeItems.Add("FreezeGland", 5);
                    bhMir3.RequiredUpgradeItems.Add("Silver", 10);
                    bhMir3.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhMir3.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("ArmorMirrorLegsEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhMir3.RecipeIsActive = _recipeIsActiveConfig;

            var bhMir4 = new ItemManager.Item("albera", "ArmorMirrorCapeEvtavel");
                    bhMir4.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhMir4.RequiredItems.Add("TrophyDragonQueen", 1);
                    bhMir4.RequiredItems.Add("Silver", 20);
                    bhMir4.RequiredUpgradeItems.Add("FreezeGland", 5);
                    bhMir4.RequiredUpgradeItems.Add("Silver", 10);
                    bhMir4.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhMir4.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("ArmorMirrorCapeEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhMir4.RecipeIsActive = _recipeIsActiveConfig;

            var bhMir5 = new ItemManager.Item("albera", "ShieldMirrorEvtavel");
                    bhMir5.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhMir5.RequiredItems.Add("TrophyDragonQueen", 1);
                    bhMir5.RequiredItems.Add("Silver", 20);
                    bhMir5.RequiredUpgradeItems.Add("FreezeGland", 5);
                    bhMir5.RequiredUpgradeItems.Add("Silver", 10);
                    bhMir5.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhMir5.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("ShieldMirrorEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhMir5.RecipeIsActive = _recipeIsActiveConfig;

            var bhMir6 = new ItemManager.Item("albera", "SwordMirrorEvtavel");
                    bhMir6.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhMir6.RequiredItems.Add("TrophyDragonQueen", 1);
                    bhMir6.RequiredItems.Add("Silver", 20);
                    bhMir6.RequiredUpgradeItems.Add("FreezeGland", 5);
                    bhMir6.RequiredUpgradeItems.Add("Silver", 10);
                    bhMir6.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhMir6.Prefab, ShaderType.UseUnityShader );
                    _recipeIsActiveConfig =
                        config("SwordMirrorEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhMir6.RecipeIsActive = _recipeIsActiveConfig;
            #endregion
            #region Jarl
            // Jarl chest, legs and helmet each consume one padded armour piece as an ingredient,
            // alongside 20 BlackMetal, one trophy and one LoxPelt, at base forge level 2.
            var bhJar1 = new ItemManager.Item("albera", "ArmorJarlChestEvtavel");
                    bhJar1.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhJar1.RequiredItems.Add("ArmorPaddedCuirass", 1);
                    bhJar1.RequiredItems.Add("BlackMetal", 20);
                    bhJar1.RequiredItems.Add("TrophyGoblinShaman", 1);
                    bhJar1.RequiredItems.Add("LoxPelt", 1);
                    bhJar1.RequiredUpgradeItems.Add("BlackMetal", 10);
                    bhJar1.RequiredUpgradeItems.Add("LinenThread", 5);
                    bhJar1.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhJar1.Prefab, ShaderType.UseUnityShader );

                    _recipeIsActiveConfig =
                        config("ArmorJarlChestEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhJar1.RecipeIsActive = _recipeIsActiveConfig;

            var bhJar2 = new ItemManager.Item("albera", "ArmorJarlLegsEvtavel");
                    bhJar2.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhJar2.RequiredItems.Add("ArmorPaddedGreaves", 1);
                    bhJar2.RequiredItems.Add("BlackMetal", 20);
                    bhJar2.RequiredItems.Add("TrophyGrowth", 1);
                    bhJar2.RequiredItems.Add("LoxPelt", 1);
                    bhJar2.RequiredUpgradeItems.Add("BlackMetal", 10);
                    bhJar2.RequiredUpgradeItems.Add("LinenThread", 5);
                    bhJar2.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhJar2.Prefab, ShaderType.UseUnityShader );

                    _recipeIsActiveConfig =
                        config("ArmorJarlLegsEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhJar2.RecipeIsActive = _recipeIsActiveConfig;

            var bhJar3 = new ItemManager.Item("albera", "ArmorJarlHelmetEvtavel");
                    bhJar3.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhJar3.RequiredItems.Add("HelmetPadded", 1);
                    bhJar3.RequiredItems.Add("BlackMetal", 20);
                    bhJar3.RequiredItems.Add("TrophyGoblin", 1);
                    bhJar3.RequiredItems.Add("LoxPelt", 1);
                    bhJar3.RequiredUpgradeItems.Add("BlackMetal", 10);
                    bhJar3.RequiredUpgradeItems.Add("LinenThread", 5);
                    bhJar3.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhJar3.Prefab, ShaderType.UseUnityShader );

                    _recipeIsActiveConfig =
                        config("ArmorJarlHelmetEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhJar3.RecipeIsActive = _recipeIsActiveConfig;

            // The crown's cost is identical to the Jarl helmet's, ingredient for ingredient.
            var bhJar4 = new ItemManager.Item("albera", "ArmorJarlCrownEvtavel");
                    bhJar4.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhJar4.RequiredItems.Add("HelmetPadded", 1);
                    bhJar4.RequiredItems.Add("BlackMetal", 20);
                    bhJar4.RequiredItems.Add("TrophyGoblin", 1);
                    bhJar4.RequiredItems.Add("LoxPelt", 1);
                    bhJar4.RequiredUpgradeItems.Add("BlackMetal", 10);
                    bhJar4.RequiredUpgradeItems.Add("LinenThread", 5);
                    bhJar4.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhJar4.Prefab, ShaderType.UseUnityShader );

                    _recipeIsActiveConfig =
                        config("ArmorJarlCrownEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhJar4.RecipeIsActive = _recipeIsActiveConfig;

            // The cape asks half the BlackMetal of the body pieces: 10 for the first craft and 5
            // per upgrade level, plus 5 LinenThread per level.
            var bhJar5 = new ItemManager.Item("albera", "ArmorJarlCapeEvtavel");
                    bhJar5.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhJar5.RequiredItems.Add("CapeLox", 1);
                    bhJar5.RequiredItems.Add("BlackMetal", 10);
                    bhJar5.RequiredItems.Add("TrophyLox", 1);
                    bhJar5.RequiredItems.Add("LoxPelt", 1);
                    bhJar5.RequiredUpgradeItems.Add("BlackMetal", 5);
                    bhJar5.RequiredUpgradeItems.Add("LinenThread", 5);
                    bhJar5.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhJar5.Prefab, ShaderType.UseUnityShader );

                    _recipeIsActiveConfig =
                        config("ArmorJarlCapeEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhJar5.RecipeIsActive = _recipeIsActiveConfig;

            // Uses the same ingredient list and upgrade costs as the Jarl cape directly above it.
            var bhJar6 = new ItemManager.Item("albera", "AxeDualJarlEvtavel");
                    bhJar6.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhJar6.RequiredItems.Add("CapeLox", 1);
                    bhJar6.RequiredItems.Add("BlackMetal", 10);
                    bhJar6.RequiredItems.Add("TrophyLox", 1);
                    bhJar6.RequiredItems.Add("LoxPelt", 1);
                    bhJar6.RequiredUpgradeItems.Add("BlackMetal", 5);
                    bhJar6.RequiredUpgradeItems.Add("LinenThread", 5);
                    bhJar6.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhJar6.Prefab, ShaderType.UseUnityShader );

                    _recipeIsActiveConfig =
                        config("AxeDualJarlEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhJar6.RecipeIsActive = _recipeIsActiveConfig;
            #endregion
            #region Fehu
            // Fehu recipes match the Jarl ones cost for cost: chest, legs and helmet take 20
            // BlackMetal, and the cape takes 10.
            var bhFe1 = new ItemManager.Item("albera", "ArmorFehuChestEvtavel");
                    bhFe1.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhFe1.RequiredItems.Add("ArmorPaddedCuirass", 1);
                    bhFe1.RequiredItems.Add("BlackMetal", 20);
                    bhFe1.RequiredItems.Add("TrophyGoblinShaman", 1);
                    bhFe1.RequiredItems.Add("LoxPelt", 1);
                    bhFe1.RequiredUpgradeItems.Add("BlackMetal", 10);
                    bhFe1.RequiredUpgradeItems.Add("LinenThread", 5);
                    bhFe1.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhFe1.Prefab, ShaderType.UseUnityShader );

                    _recipeIsActiveConfig =
                        config("ArmorFehuChestEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhFe1.RecipeIsActive = _recipeIsActiveConfig;

            var bhFe2 = new ItemManager.Item("albera", "ArmorFehuLegsEvtavel");
                    bhFe2.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhFe2.RequiredItems.Add("ArmorPaddedGreaves", 1);
                    bhFe2.RequiredItems.Add("BlackMetal", 20);
                    bhFe2.RequiredItems.Add("TrophyGrowth", 1);
                    bhFe2.RequiredItems.Add("LoxPelt", 1);
                    bhFe2.RequiredUpgradeItems.Add("BlackMetal", 10);
                    bhFe2.RequiredUpgradeItems.Add("LinenThread", 5);
                    bhFe2.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhFe2.Prefab, ShaderType.UseUnityShader );

                    _recipeIsActiveConfig =
                        config("ArmorFehuLegsEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhFe2.RecipeIsActive = _recipeIsActiveConfig;

            var bhFe3 = new ItemManager.Item("albera", "ArmorFehuHelmetEvtavel");
                    bhFe3.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhFe3.RequiredItems.Add("HelmetPadded", 1);
                    bhFe3.RequiredItems.Add("BlackMetal", 20);
                    bhFe3.RequiredItems.Add("TrophyGoblin", 1);
                    bhFe3.RequiredItems.Add("LoxPelt", 1);
                    bhFe3.RequiredUpgradeItems.Add("BlackMetal", 10);
                    bhFe3.RequiredUpgradeItems.Add("LinenThread", 5);
                    bhFe3.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhFe3.Prefab, ShaderType.UseUnityShader );

                    _recipeIsActiveConfig =
                        config("ArmorFehuHelmetEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhFe3.RecipeIsActive = _recipeIsActiveConfig;

            var bhFe4 = new ItemManager.Item("albera", "ArmorFehuCapeEvtavel");
                    bhFe4.Crafting.Add("MithrilForge_Evtavel", 2);
                    bhFe4.RequiredItems.Add("CapeLox", 1);
                    bhFe4.RequiredItems.Add("BlackMetal", 10);
                    bhFe4.RequiredItems.Add("TrophyLox", 1);
                    bhFe4.RequiredItems.Add("LoxPelt", 1);
                    bhFe4.RequiredUpgradeItems.Add("BlackMetal", 5);
                    bhFe4.RequiredUpgradeItems.Add("LinenThread", 5);
                    bhFe4.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhFe4.Prefab, ShaderType.UseUnityShader );

                    _recipeIsActiveConfig =
                        config("ArmorFehuCapeEvtavel", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhFe4.RecipeIsActive = _recipeIsActiveConfig;
            #endregion
            #region StaffHornShield
            // Costs the same as the mirror set but needs only base forge level 1.
            var bhShe1 = new ItemManager.Item("albera", "StaffHornShield_Evtavel");
                    bhShe1.Crafting.Add("MithrilForge_Evtavel", 1);
                    bhShe1.RequiredItems.Add("TrophyDragonQueen", 1);
                    bhShe1.RequiredItems.Add("Silver", 20);
                    bhShe1.RequiredUpgradeItems.Add("FreezeGland", 5);
                    bhShe1.RequiredUpgradeItems.Add("Silver", 10);
                    bhShe1.CraftAmount = 1;
                    RegisterGameObjectForShaderSwap(bhShe1.Prefab, ShaderType.UseUnityShader );

                    // The section is "Horn Shield", not the prefab name, so this toggle appears
                    // under that header in the config file.
                    _recipeIsActiveConfig =
                        config("Horn Shield", "IsRecipeEnabled", Toggle.On, "Determines if the recipe is enabled for this prefab");
                    bhShe1.RecipeIsActive = _recipeIsActiveConfig;
            #endregion
            #endregion
            
            // Placed after every Item above has been constructed; the pieces are registered right
            // after it.
            ItemManager.Item.RegisterAll();
            PieceManager.BuildPiece.RegisterAll();

            // Scans this assembly for Harmony patch classes and applies them under the GUID-keyed
            // Harmony instance.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            // Started only after every entry has been bound, so a reload triggered by the watcher
            // reads into entries that already exist.
            SetupWatcher();
        }
        
        /// <summary>
        /// Writes every bound entry's current value back to the config file when the plugin object
        /// is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Config.Save();
        }


        /// <summary>
        /// Watches the BepInEx config folder filtered to this plugin's file name and stores the
        /// watcher in _watcher, so the instance stays referenced.
        /// </summary>
        private void SetupWatcher()
        {
            FileSystemWatcher watcher = _watcher = new(BepInEx.Paths.ConfigPath, ConfigFileName);
            // Changed, Created and Renamed all lead to the same reload, which also covers editors
            // that write a temporary file and rename it over the original; deletion has no
            // handler.
            watcher.Changed += ReadConfigValues;
            watcher.Created += ReadConfigValues;
            watcher.Renamed += ReadConfigValues;
            // With subdirectories included, a file of the same name in a subfolder also raises
            // events, yet the handler always reloads the top-level file.
            watcher.IncludeSubdirectories = true;
            // Raises events through BepInEx's ThreadingHelper, so the handler and Config.Reload
            // run on the main thread instead of a thread-pool thread.
            watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            // Enabled last, once the handlers and options are in place, so no event fires before
            // the watcher is fully configured.
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Ignores the event's path and kind; every event leads to the same existence check and a
        /// full reload of this plugin's Config.
        /// </summary>
        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            // If the file is missing, for instance after being renamed away, the handler returns
            // and the values already loaded stay in place.
            if(!File.Exists(ConfigFileFullPath)) return;
            try
            {
                // Re-reads every bound entry from the file.
                Config.Reload();
            }
            catch
            {
                // Any exception is caught and logged as two error lines without being rethrown, so
                // the watcher stays alive and the next save triggers another attempt.
                AlbeRaLogger.LogError($"There was an issue loading your {ConfigFileName}");
                AlbeRaLogger.LogError("Please check your config entries for spelling and format!");
            }
        }

        #region ConfigOptions
        
        /// <summary>
        /// Shared by every entry in Awake. It appends a sync label to the description, adds a
        /// configuration-manager tag with IsAdminOnly equal to the sync flag, binds the entry and
        /// registers it with ConfigSync. For a recipe toggle, "Determines if the recipe is enabled
        /// for this prefab" becomes the same text followed by " [Synced with Server]", marked
        /// admin-only.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            // The caller's tags are kept and the new attributes object is appended to them;
            // AcceptableValues is carried over unchanged.
            ConfigDescription extendedDescription =
                new(
                    description.Description +
                    (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags
                    .Append(new ConfigurationManagerAttributes
                        { IsAdminOnly = synchronizedSetting }).ToArray());
            // When the file already holds this section and key, that value wins over the default;
            // binding the same section and key again returns the entry already bound.
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

            // Every entry is added to ConfigSync, synced or not; only the SynchronizedConfig flag
            // set on the returned sync entry differs.
            ConfigSync.Entry syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }

        /// <summary>
        /// Wraps a plain string in a ConfigDescription with no acceptable values and no tags, then
        /// defers to the overload above.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true)
        {
            return config(group, name, value, new ConfigDescription(description), synchronizedSetting);
        }

        /// <summary>
        /// A validator typed for KeyboardShortcut that accepts anything: Clamp returns its input
        /// unchanged and IsValid returns true. Its only effect is the description text.
        /// </summary>
        private class AcceptableShortcuts : AcceptableValueBase
        {
            public AcceptableShortcuts() : base(typeof(KeyboardShortcut))
            {
            }

            public override object Clamp(object value) => value;
            public override bool IsValid(object value) => true;

            /// <summary>
            /// Lists every KeyCode name, joined by a comma and a space, after the "# Acceptable
            /// values: " prefix.
            /// </summary>
            public override string ToDescriptionString() =>
                "# Acceptable values: " + string.Join(", ", Enum.GetNames(typeof(KeyCode)));
        }
        #endregion
    }
}
