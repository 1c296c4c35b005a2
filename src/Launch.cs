/*
 * Serves as the BepInEx plugin entry point. Awake binds config, routes audio logging to the plugin
 * logger, loads translations and assets, and runs audio routing over the loaded prefabs before
 * applying every Harmony patch. The patches add the loaded translation words when the game sets up
 * its language, loads CSV text or builds the main menu GUI. They also register prefabs in
 * ZNetScene and run a material fix once on non-dedicated instances. Items, recipes and weapon
 * crate pieces are added each time an ObjectDB awakes or copies another, provided it passes
 * IsObjectDBValid.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ItemDataShared = ItemDrop.ItemData.SharedData;
using Brivovel.Shared;

namespace BraviNia
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public sealed class Launch : BaseUnityPlugin
    {
        /// <summary>
        /// Static instances shared by Awake and every patch class. Patches reach them without
        /// holding a plugin instance.
        /// </summary>
        public static DatabaseAddMethods databaseAddMethods = new DatabaseAddMethods();
        public static readonly ModResourceLoader modResourceLoader = new ModResourceLoader();
        public static readonly WeaponCrateBuilder weaponCrateBuilder = new WeaponCrateBuilder();

        public static readonly RecipeFactory recipeFactory = new RecipeFactory();
        public static readonly JsonLoader jsonLoader = new JsonLoader();

        /// <summary>
        /// Prefix used by Log and by warnings elsewhere, for example "[ZBraviNia]".
        /// </summary>
        public static readonly string projectName = $"[{PluginName}]";

        [HarmonyPatch]
         private static class AudioMan_Initialize_Patch
        {
            /// <summary>
            /// Harmony calls TargetMethod to pick the patched method, taking the first of Awake,
            /// Start or OnEnable that AccessTools finds on AudioMan. If none exists, the exception
            /// makes PatchAll fail.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod()
            {
                // AudioMan ma różne sygnatury Initialize(...) zależnie od wersji gry.
                // Na potrzeby podpięcia zmiany miksera używamy najczęściej dostępnych hooków.
                return AccessTools.Method(typeof(AudioMan), "Awake")
                    ?? AccessTools.Method(typeof(AudioMan), "Start")
                    ?? AccessTools.Method(typeof(AudioMan), "OnEnable")
                    ?? throw new System.MissingMethodException(typeof(AudioMan).FullName, "Awake/Start/OnEnable");
            }

            private static void Postfix(AudioMan __instance)
            {
                AudioRoutingService.OnAudioManAwake(__instance);
            }
        }

        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.SetupGui))]
        static class FejdStartup_SetupGUI{
            /// <summary>
            /// English is loaded first as the fallback. If the selected language differs and has
            /// its own table, that table replaces English. For example, "German" with no German
            /// file adds the English words. If not even English exists, only a warning is logged.
            /// </summary>
            static void Postfix(){
                String languageName;
                Dictionary<string, string> language;
                languageName = Localization.instance.GetSelectedLanguage();

                language = BrivovelTranslator.getLanguage("English");
                if("English" != languageName ){
                    Dictionary<string, string> selectedLanguage = BrivovelTranslator.getLanguage(languageName);
                    if(selectedLanguage != null){
                        language = selectedLanguage;
                    }else{
                        Debug.Log($"{PluginName}: Did not find translation file loading English");
                    }
                }
                
                if (language != null){
                    foreach (var word in language){
                        Localization.instance.AddWord(word.Key, word.Value);
                    }
                }else{
                     Debug.LogWarning($"{PluginName}: No translation file found!");
                }
            }
        }
        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes on the same method, and as a
        /// prefix it adds the words before SetupLanguage itself runs. The language choice matches
        /// the main menu patch, but uses the language argument passed in.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
        static class Translation_SetupLanguage{
            static void Prefix(Localization __instance, string language){
                Dictionary<string, string> lang = BrivovelTranslator.getLanguage("English");
                if( "English" != language ){
                    Dictionary<string, string> selectedLanguage = BrivovelTranslator.getLanguage(language);
                    if(selectedLanguage != null){
                        lang = selectedLanguage;
                    }else{
                        Debug.Log($"{PluginName}: Did not find translation file loading English");
                    }
                }
                
                if (lang != null){
                    foreach (var word in lang){
                         __instance.AddWord(word.Key, word.Value);
                    }
                }else{
                     Debug.LogWarning($"{PluginName}: No translation file found!");
                }
            }
        }
        [HarmonyPriority(Priority.First)] //Force Translation if using Old Localization Manager
        [HarmonyPatch(typeof(Localization), nameof(Localization.LoadCSV))]
        static class Translation_LoadCSV{
            /// <summary>
            /// The same English fallback applies to the language being loaded from CSV.
            /// </summary>
            static void Prefix(Localization __instance, string language){
                Dictionary<string, string> lang = BrivovelTranslator.getLanguage("English");
                if( "English" != language ){
                    Dictionary<string, string> selectedLanguage = BrivovelTranslator.getLanguage(language);
                    if(selectedLanguage != null){
                        lang = selectedLanguage;
                    }else{
                        Debug.Log($"{PluginName}: Did not find translation file loading English");
                    }
                }
                
                if (lang != null){
                    foreach (var word in lang){
                              __instance.AddWord(word.Key, word.Value);
                    }
                }else{
                        Debug.LogWarning($"{PluginName}: No translation file found!");
                }
            }
        }


        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Path
        {
            /// <summary>
            /// Static, so it persists across every ZNetScene awake. It is set only after the fix
            /// runs on a non-dedicated instance, so on a dedicated server the check repeats on each
            /// awake and the fix never runs.
            /// </summary>
            private static bool ranFix;
            private static void Prefix(ZNetScene __instance)
            {
                if (!__instance)
                    return;

                // Runs on every awake, before the one-time material fix.
                Launch.modResourceLoader.AddPrefabsToZnetScene(__instance);

                if (!ranFix)
                {
                    bool isDedicated = new ZNet().IsDedicated();
                    if (!isDedicated)
                    {
                        ShaderReplacment.runMaterialFix();
                        ranFix = true;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake_Path
        { //Gets called everytime on ObjectDB creation. which is every login
            /// <summary>
            /// Items are added, then recipes ensured, then crate pieces built. The CopyOtherDB
            /// patch repeats the same three steps in the same order.
            /// </summary>
            private static void Postfix()
            {
                if (!IsObjectDBValid())
                    return;

                databaseAddMethods.AddItems(modResourceLoader.itemPrefabs);
                recipeFactory.EnsureRecipes();
                weaponCrateBuilder.BuildWeaponCratePieces();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class Object_CopyOtherDB_Path
        {
            private static void Postfix()
            {
                if (!IsObjectDBValid())
                    return;

                databaseAddMethods.AddItems(modResourceLoader.itemPrefabs);
                recipeFactory.EnsureRecipes();
                weaponCrateBuilder.BuildWeaponCratePieces();
            }
        }

        // ===== meta =====
        public const string PluginGUID = "brivovel.beldevio.ZBraviNia";
        public const string PluginName = "ZBraviNia";
        public const string PluginVersion = "0.1.1";
        public const bool Enabled = true;
        public const string WeaponCratePrefabName = "WeaponCrate_bal";
        public const string TemplatePrefabName = "FierySvinstew";

        // ===== runtime =====
        private Harmony harmony;

        public const Piece.PieceCategory WeaponCategory = Piece.PieceCategory.Meads;
        public const Piece.PieceCategory ArmorCategory = Piece.PieceCategory.Food;

        void Awake()
        {
            // 1) Config
            ServerSyncBridge.Initialize(PluginGUID, PluginName, PluginVersion);
            // Binding must come before the next lines, which read
            // WeaponCrateConfig.AudioDebugLogging.Value.
            WeaponCrateConfig.Bind(Config);

            AudioRoutingService.ConfigureLogging(message => Logger.LogInfo(message), message => Logger.LogWarning(message), message => Logger.LogError(message));
            AudioRoutingService.DebugLogging = WeaponCrateConfig.AudioDebugLogging.Value;
            // Keeps the audio debug flag in step with config changes made while the game runs.
            WeaponCrateConfig.AudioDebugLogging.SettingChanged += (_, __) => AudioRoutingService.DebugLogging = WeaponCrateConfig.AudioDebugLogging.Value;
            jsonLoader.loadJson();

            modResourceLoader.loadAssets();
            // Both prefab collections are processed after loadAssets has filled them.
            AudioRoutingService.Process(modResourceLoader.itemPrefabs);
            AudioRoutingService.Process(modResourceLoader.otherPrefabs);

            // 2) Harmony
            harmony = new Harmony(PluginGUID);
            // PatchAll runs last, so no patch can fire before config, translations and assets are
            // loaded.
            harmony.PatchAll();     
        }

        private void OnDestroy()
        {
            // The null-conditional covers a failure in Awake before harmony was assigned.
            harmony?.UnpatchAll(harmony.Id);
            ServerSyncBridge.Reset();
        }

        /// <summary>
        /// Treats the database as ready only when it exists, holds items, and can resolve the
        /// vanilla "Amber" prefab. The ObjectDB patches do nothing otherwise.
        /// </summary>
        public static bool IsObjectDBValid()
        {
            return ObjectDB.instance != null
                && ObjectDB.instance.m_items != null
                && ObjectDB.instance.m_items.Count != 0
                && ObjectDB.instance.GetItemPrefab("Amber") != null;
        }

        // ===== helpers =====
        public static bool DebugLog => WeaponCrateConfig.DebugLogging != null && WeaponCrateConfig.DebugLogging.Value;
        /// <summary>
        /// When a config entry is unbound, these fall back to defaults: ShieldsAreWeapons and
        /// ForceCostToSelf become true, CostAmount becomes 1, and DebugLog and RequireAttachChild
        /// become false.
        /// </summary>
        public static bool ShieldsAreWeapons => WeaponCrateConfig.ShieldsAreWeapons == null || WeaponCrateConfig.ShieldsAreWeapons.Value;
        public static bool ForceCostToSelf => WeaponCrateConfig.ForceCostToSelf == null || WeaponCrateConfig.ForceCostToSelf.Value;
        /// <summary>
        /// Clamped to at least 1, so a configured 0 or -3 becomes 1.
        /// </summary>
        public static int CostAmount => WeaponCrateConfig.CostAmount == null ? 1 : Math.Max(1, WeaponCrateConfig.CostAmount.Value);
        public static bool RequireAttachChild => WeaponCrateConfig.RequireAttachChild != null && WeaponCrateConfig.RequireAttachChild.Value;
        /// <summary>
        /// Parsed again on every access, so config edits show up on the next read.
        /// </summary>
        public static string[] ManualIncludeWeapons => WeaponCrateConfig.ParsePrefabList(WeaponCrateConfig.ManualIncludeWeapons);
        public static string[] ManualIncludeArmors => WeaponCrateConfig.ParsePrefabList(WeaponCrateConfig.ManualIncludeArmors);
        public static string[] ManualExclude => WeaponCrateConfig.ParsePrefabList(WeaponCrateConfig.ManualExclude);

        internal static void Log(string msg) { if (DebugLog) Debug.Log($"{projectName} {msg}"); }
    }
}
