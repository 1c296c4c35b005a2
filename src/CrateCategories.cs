/*
 * Sorts the weapon crate's build menu into collapsible sections. Assign gives each prefab a type
 * label, taken from its item and skill type, and a section. The section is Vanilla when the prefab
 * is in the game's own prefab list. Otherwise it is the mod found through the asset bundle holding
 * the prefab, or Other mods. Harmony patches on the crate's piece list turn sections into tag
 * entries, listing the types of the one open section under its header. They also filter pieces by
 * the picked entry, and picking a tag changes the open section and asks for a redraw on the next
 * BuildUi update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BraviNia;

/// <summary>Build menu sections for the weapon crate: one per mod, or vanilla for the base game.</summary>
[HarmonyPatch]
public static class CrateCategories
{
    // asset bundle name to the mod that ships it
    private static readonly Dictionary<string, string> s_bundleMod = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Prefab name to its section, filled by Assign; a prefab that was never assigned has no
    /// section and is left out of the crate's tags.
    /// </summary>
    private static readonly Dictionary<string, string> s_section = new();
    /// <summary>
    /// Prefab name to its type label from TypeOf, also filled by Assign.
    /// </summary>
    private static readonly Dictionary<string, string> s_type = new();
    // prefab names shipped with the game itself.
    private static HashSet<string> s_vanilla;

    /// <summary>
    /// s_vanilla is set before anything is read, so this runs at most once even when both sources
    /// yield no prefabs.
    /// </summary>
    private static void LoadGamePrefabs()
    {
        // The game's bundle manifest lists every prefab it ships; the loaded game bundles are the fallback.
        s_vanilla = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string source;
        string manifest = Path.Combine(Path.Combine(Application.streamingAssetsPath, "SoftRef"), "manifest_extended");
        try
        {
            // Only trimmed lines of the form "path in bundle: <path>.prefab" count; the file name
            // without extension is kept, so a path ending in AxeBronze.prefab adds AxeBronze.
            foreach (string line in File.ReadAllLines(manifest))
            {
                string entry = line.Trim();
                if (entry.StartsWith("path in bundle: ", StringComparison.Ordinal) &&
                    entry.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                    s_vanilla.Add(Path.GetFileNameWithoutExtension(entry.Substring("path in bundle: ".Length)));
            }
            source = "manifest " + manifest;
        }
        catch (Exception e)
        {
            // Any read failure, such as a missing file, falls through to the loaded bundles with
            // the reason kept for the log.
            source = "loaded game bundles (manifest not read: " + e.Message + ")";
        }
        if (s_vanilla.Count == 0)
        {
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                // Only bundles whose names are six to eight lowercase hex digits are taken as the
                // game's own, the same test that IndexBundles uses in reverse to skip them.
                if (bundle == null || string.IsNullOrEmpty(bundle.name) || !GameBundleName.IsMatch(bundle.name))
                    continue;
                // Scene bundles are skipped before GetAllAssetNames is called on them.
                if (bundle.isStreamedSceneAssetBundle)
                    continue;
                try
                {
                    foreach (string asset in bundle.GetAllAssetNames())
                        if (asset.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                            s_vanilla.Add(Path.GetFileNameWithoutExtension(asset));
                }
                catch (Exception)
                {
                }
            }
            // Keeps the manifest error text when the catch already set the source, and otherwise
            // records that the manifest read but listed no prefabs.
            if (!source.StartsWith("loaded"))
                source = "loaded game bundles (manifest had no prefabs)";
        }
        // The log names the source and whether AxeBronze was found.
        Launch.Log("Game prefabs: " + s_vanilla.Count + " from " + source + "; AxeBronze " + 
            (s_vanilla.Contains("AxeBronze") ? "found" : "NOT found"));
    }

    /// <summary>Vanilla means it ships in one of the game's own asset bundles.</summary>
    public static bool IsGamePrefab(string prefabName)
    {
        // Loads lazily on first use.
        if (s_vanilla == null)
            LoadGamePrefabs();
        return s_vanilla.Contains(prefabName);
    }

    public static void Assign(GameObject prefab, ItemDrop drop, bool isWeapon)
    {
        // The type is stored before the try, so it survives a failure in the section lookup.
        s_type[prefab.name] = TypeOf(drop, isWeapon);
        try
        {
            if (s_vanilla == null)
                LoadGamePrefabs();
            // With an empty vanilla list nothing can be told apart, so every prefab lands in
            // Vanilla instead of being looked up in mod bundles.
            s_section[prefab.name] = s_vanilla.Count > 0 && !s_vanilla.Contains(prefab.name)
                ? ModOf(prefab.name) : VanillaSection;
        }
        catch (Exception e)
        {
            // On failure the prefab still gets a section, so it stays visible in the crate.
            s_section[prefab.name] = VanillaSection;
            Launch.Log("Category for " + prefab.name + " failed: " + e.Message);
        }
    }

    /// <summary>
    /// Gives "section &gt; type", for example "Vanilla &gt; Swords", with "none" for whichever half
    /// was never assigned.
    /// </summary>
    public static string GroupName(string prefabName)
    {
        s_section.TryGetValue(prefabName, out string section);
        s_type.TryGetValue(prefabName, out string type);
        return (section ?? "none") + " > " + (type ?? "none");
    }

    /// <summary>Debug log of the sections and the bundles they came from.</summary>
    public static void LogSummary()
    {
        // Builds both summaries only when debug logging is on.
        if (!Launch.DebugLog)
            return;
        // One entry per section in menu order, with its prefab count and per-type counts, for
        // example "Vanilla 12 (Swords 3, Axes 9)"; a prefab without a type counts under "?".
        IEnumerable<string> counts = s_section
            .GroupBy(kv => kv.Value)
            .OrderBy(g => SectionOrder(g.Key)).ThenBy(g => g.Key)
            .Select(g => g.Key + " " + g.Count() + " (" + string.Join(", ",
                g.GroupBy(kv => s_type.TryGetValue(kv.Key, out string t) ? t : "?")
                    .OrderBy(t => Order(t.Key)).Select(t => t.Key + " " + t.Count()).ToArray()) + ")");
        Debug.Log(Launch.projectName + " Menu sections: " + string.Join("; ", counts.ToArray()));
        // Lists each bundle resolved so far by ModOf together with the mod it was mapped to.
        IEnumerable<string> bundles = s_bundleMod.Select(kv => kv.Key + " -> " + kv.Value);
        Debug.Log(Launch.projectName + " Mod bundles: " + string.Join(", ", bundles.ToArray()));
    }

    /// <summary>
    /// Armor, shields, torches and bows are decided by item type; everything else falls to the
    /// skill type, where one- or two-handedness splits axes and clubs.
    /// </summary>
    private static string TypeOf(ItemDrop drop, bool isWeapon)
    {
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
                return "Helmets";
            case ItemDrop.ItemData.ItemType.Chest:
                return "Chest armor";
            case ItemDrop.ItemData.ItemType.Legs:
                return "Leg armor";
            case ItemDrop.ItemData.ItemType.Shoulder:
                return "Capes";
            case ItemDrop.ItemData.ItemType.Utility:
                return "Utility";
            case ItemDrop.ItemData.ItemType.Shield:
                return "Shields";
            case ItemDrop.ItemData.ItemType.Torch:
                return "Torches";
            case ItemDrop.ItemData.ItemType.Bow:
                // A bow-type item using the Crossbows skill is labelled Crossbows.
                return shared.m_skillType == Skills.SkillType.Crossbows ? "Crossbows" : "Bows";
        }
        // Both two-handed item types count, so a two-handed item with the Clubs skill becomes
        // Sledges and a one-handed one Maces.
        bool twoHanded = shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                         shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        switch (shared.m_skillType)
        {
            case Skills.SkillType.Swords:
                return "Swords";
            case Skills.SkillType.Axes:
                return twoHanded ? "Battleaxes" : "Axes";
            case Skills.SkillType.Clubs:
                return twoHanded ? "Sledges" : "Maces";
            case Skills.SkillType.Knives:
                return "Knives";
            case Skills.SkillType.Spears:
                return "Spears";
            case Skills.SkillType.Polearms:
                return "Atgeirs";
            case Skills.SkillType.Unarmed:
                return "Fists";
            case Skills.SkillType.Bows:
                return "Bows";
            case Skills.SkillType.Crossbows:
                return "Crossbows";
            case Skills.SkillType.ElementalMagic:
            case Skills.SkillType.BloodMagic:
                return "Staffs";
            case Skills.SkillType.Pickaxes:
            case Skills.SkillType.WoodCutting:
            case Skills.SkillType.Fishing:
                return "Tools";
        }
        // Items matching no case are split by the caller's weapon flag.
        return isWeapon ? "Other weapons" : "Other armor";
    }

    /// <summary>Mod that ships the source prefab, from the asset bundle that contains it.</summary>
    private static string ModOf(string prefabName)
    {
        // The bundle index is built on first use and then reused.
        if (s_prefabBundle == null)
            IndexBundles();
        // Keys are lower case, so the name is lowered to match; a prefab in no mod bundle goes to
        // Other mods.
        if (!s_prefabBundle.TryGetValue(prefabName.ToLowerInvariant(), out string bundle))
            return OtherModsSection;
        if (!s_bundleMod.TryGetValue(bundle, out string mod))
        {
            // When no plugin claims the bundle, the bundle name itself becomes the section; the
            // result is cached either way, so PluginFor runs once per bundle.
            mod = PluginFor(bundle) ?? bundle;
            s_bundleMod[bundle] = mod;
        }
        return mod;
    }

    /// <summary>prefab name (lower case) to the asset bundle that contains it, mod bundles only. Read once, in memory.</summary>
    private static void IndexBundles()
    {
        // Built only from bundles loaded at this moment; bundles loaded later are not indexed.
        s_prefabBundle = new Dictionary<string, string>();
        foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
        {
            // The hex-named game bundles are skipped, so only mod bundles are indexed.
            if (bundle == null || string.IsNullOrEmpty(bundle.name) || GameBundleName.IsMatch(bundle.name))
                continue;
            if (bundle.isStreamedSceneAssetBundle)
                continue;
            string[] assets;
            try
            {
                assets = bundle.GetAllAssetNames();
            }
            catch (Exception)
            {
                // A bundle whose asset list cannot be read is skipped rather than stopping the
                // index.
                continue;
            }
            foreach (string asset in assets)
                if (asset.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                {
                    string prefab = Path.GetFileNameWithoutExtension(asset).ToLowerInvariant();
                    // When two bundles ship a prefab with the same name, the first bundle
                    // enumerated keeps it.
                    if (!s_prefabBundle.ContainsKey(prefab))
                        s_prefabBundle[prefab] = bundle.name;
                }
        }
        Launch.Log("Mod bundles indexed: " + s_prefabBundle.Count + " prefabs");
    }

    /// <summary>
    /// Returns the plugin's metadata name, or null when no plugin can be tied to the bundle.
    /// </summary>
    private static string PluginFor(string bundle)
    {
        // a bundle embedded as a resource belongs to the plugin whose assembly holds it
        foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
        {
            try
            {
                // A match is any manifest resource name of the plugin assembly that ends with the
                // bundle name, ignoring case; a plugin that throws is skipped.
                if (plugin.Instance != null && plugin.Instance.GetType().Assembly.GetManifestResourceNames()
                        .Any(r => r.EndsWith(bundle, StringComparison.OrdinalIgnoreCase)))
                    return plugin.Metadata.Name;
            }
            catch (Exception)
            {
            }
        }
        // not embedded: the asset bundle lives next to the DLL.
        if (s_fileOwner == null)
        {
            // The file-owner map is built once from all plugin folders and reused for later
            // bundles.
            s_fileOwner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                try
                {
                    string folder = Path.GetDirectoryName(plugin.Location);
                    // Plugins sitting directly in the plugin root are skipped, since that folder
                    // and its subfolders hold every plugin's files; plugins sharing a folder are
                    // scanned once, under the first.
                    if (string.IsNullOrEmpty(folder) ||
                        string.Equals(Path.GetFullPath(folder).TrimEnd('\\', '/'),
                            Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) ||
                        !seen.Add(folder) || !Directory.Exists(folder))
                        continue;
                    // Subfolders are searched too, and the first plugin to claim a file name keeps
                    // it.
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        string name = Path.GetFileName(file);
                        if (!s_fileOwner.ContainsKey(name))
                            s_fileOwner[name] = plugin.Metadata.Name;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        // Bundle names are compared to plain file names, ignoring case.
        return s_fileOwner.TryGetValue(bundle, out string owner) ? owner : null;
    }

    /// <summary>
    /// Looks up by the piece's prefab name, so a piece whose prefab was never assigned returns null
    /// and is left out of the menu.
    /// </summary>
    private static string SectionOf(Piece piece) =>
        s_section.TryGetValue(Utils.GetPrefabName(piece.gameObject), out string section) ? section : null;

    private static string TypeOfPiece(Piece piece) =>
        s_type.TryGetValue(Utils.GetPrefabName(piece.gameObject), out string type) ? type : null;

    private static int Order(string type)
    {
        int index = Array.IndexOf(TypeOrder, type);
        // Types not in TypeOrder sort after every listed one, at index 24.
        return index < 0 ? TypeOrder.Length : index;
    }

    /// <summary>
    /// Vanilla comes first, mod sections next, Other mods last; ties are broken by name at the call
    /// sites.
    /// </summary>
    private static int SectionOrder(string section)
    {
        if (section == VanillaSection)
            return 1;
        if (section == OtherModsSection)
            return 3;
        return 2;
    }

    /// <summary>
    /// Hands out ids in order of first request, so the first key gets 1000 and the next 1001; an id
    /// stays bound to its key for the whole session.
    /// </summary>
    private static int IdOf(string key)
    {
        if (!s_entryIds.TryGetValue(key, out int id))
        {
            id = FirstId + s_entryKeys.Count;
            s_entryIds[key] = id;
            s_entryKeys.Add(key);
        }
        return id;
    }

    private static string KeyOf(int id)
    {
        // Ids below FirstId or past the handed-out range map to null, which the patches treat as a
        // tag that is not theirs.
        int index = id - FirstId;
        return index < 0 || index >= s_entryKeys.Count ? null : s_entryKeys[index];
    }

    /// <summary>A key is a section, or a section and a type separated by a tab.</summary>
    private static void Split(string key, out string section, out string type)
    {
        // For example "Vanilla\tSwords" splits into "Vanilla" and "Swords", while "Vanilla" alone
        // has a null type.
        int tab = key.IndexOf('\t');
        section = tab < 0 ? key : key.Substring(0, tab);
        type = tab < 0 ? null : key.Substring(tab + 1);
    }

    // Tag ids handed out to section and type entries start here.
    private const int FirstId = 1000;
    /// <summary>
    /// Piece lists whose last tag update was for the crate table; the other patches act only on
    /// these.
    /// </summary>
    private static readonly HashSet<ByUsagePieceList> s_crateLists = new HashSet<ByUsagePieceList>();
    private static readonly Dictionary<string, int> s_entryIds = new Dictionary<string, int>();
    private static readonly List<string> s_entryKeys = new List<string>();
    /// <summary>
    /// Section currently expanded, or null when all are closed.
    /// </summary>
    private static string s_open;
    /// <summary>
    /// Set when the open section changes, and consumed by the next BuildUi update.
    /// </summary>
    private static bool s_redrawPending;

    public const string VanillaSection = "Vanilla";
    public const string OtherModsSection = "Other mods";

    [HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.UpdateAvailableTags))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Low)]
    private static void UpdateAvailableTags_Postfix(ByUsagePieceList __instance, PieceTable pieceTable)
    {
        // A list showing another table is dropped from the set, so its display names and piece
        // filters go back to the game's.
        if (pieceTable == null || pieceTable != WeaponCrateBuilder.CrateTable)
        {
            s_crateLists.Remove(__instance);
            return;
        }
        s_crateLists.Add(__instance);
        Dictionary<string, HashSet<string>> wanted = new Dictionary<string, HashSet<string>>();
        foreach (Piece piece in pieceTable.m_availablePieces)
        {
            string section = SectionOf(piece);
            if (section == null)
                continue;
            if (!wanted.TryGetValue(section, out HashSet<string> types))
            {
                types = new HashSet<string>();
                wanted[section] = types;
            }
            string type = TypeOfPiece(piece);
            if (type != null)
                types.Add(type);
        }
        // Every section header is added, but type entries only under the open section, which is
        // what lets sections collapse.
        foreach (string section in wanted.Keys.OrderBy(SectionOrder).ThenBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            __instance.m_availableTags.Add(IdOf(section));
            if (section != s_open)
                continue;
            foreach (string type in wanted[section].OrderBy(Order).ThenBy(x => x, StringComparer.OrdinalIgnoreCase))
                __instance.m_availableTags.Add(IdOf(section + "\t" + type));
        }
    }

    [HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetTagDisplayName))]
    [HarmonyPrefix]
    private static bool GetTagDisplayName_Prefix(ByUsagePieceList __instance, int index, ref string __result)
    {
        // An index outside the tag list or an id that is not one of ours falls through to the
        // game's method.
        if (!s_crateLists.Contains(__instance) || index < 0 || index >= __instance.m_availableTags.Count)
            return true;
        string key = KeyOf(__instance.m_availableTags[index]);
        if (key == null)
            return true;
        Split(key, out string section, out string type);
        // A header is bold with "- " when open and "+ " when closed; a type entry is indented by
        // five spaces.
        __result = type == null ? "<b>" + (section == s_open ? "- " : "+ ") + Label(section) + "</b>" : "     " + Label(type);
        return false;
    }

    [HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetAvailablePiecesWithTag))]
    [HarmonyPrefix]
    private static bool GetAvailablePiecesWithTag_Prefix(ByUsagePieceList __instance, int tagId,
        PieceTable pieceTable, IList<Piece> resultOut)
    {
        string key = s_crateLists.Contains(__instance) ? KeyOf(tagId) : null;
        if (key == null)
            return true;
        Split(key, out string section, out string type);
        // The repair and remove pieces are always kept; a header tag shows the whole section, a
        // type tag only pieces of that type.
        foreach (Piece piece in pieceTable.m_availablePieces)
            if (piece.m_repairPiece || piece.m_removePiece ||
                (SectionOf(piece) == section && (type == null || TypeOfPiece(piece) == type)))
                resultOut.Add(piece);
        return false;
    }

    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OnSelectTag))]
    [HarmonyPostfix]
    private static void OnSelectTag_Postfix(BuildUi __instance, int tagId)
    {
        // Only acts while the crate is the current build tool; a tag id of -10 is ignored.
        if (__instance.m_currentBuildTool == null ||
            __instance.m_currentBuildTool != WeaponCrateBuilder.CrateTable || tagId == -10)
            return;
        // picking any other category closes the open one
        string clicked = null;
        string picked = KeyOf(tagId);
        if (picked != null)
            Split(picked, out clicked, out _);
        // Picking a type under the open section keeps it open, and picking its header again
        // changes nothing; any tag that is not ours closes the section.
        if (clicked != s_open)
        {
            s_open = clicked;
            s_redrawPending = true;
        }
    }

    /// <summary>Redraws the tag buttons on the update after a section was opened or closed.</summary>
    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.Update))]
    [HarmonyPostfix]
    private static void BuildUi_Update_Postfix(BuildUi __instance)
    {
        if (!s_redrawPending)
            return;
        // The flag is cleared before the work, so a failed redraw is not retried every frame.
        s_redrawPending = false;
        try
        {
            // Nothing is redrawn when the crate is no longer shown; the pending change then
            // appears at the next tag update.
            if (__instance.m_currentBuildTool != WeaponCrateBuilder.CrateTable ||
                !__instance.gameObject.activeInHierarchy)
                return;
            // Tag buttons are rebuilt first and navigation after, then the current tag's button is
            // selected again.
            __instance.UpdateTagButtons(true);
            __instance.ConfigureButtonNavigation();
            if (__instance.TryGetTagButtonById(__instance.m_currentTagId, out BuildUiTagButton button) &&
                button != null)
                button.GetComponent<Selectable>()?.Select();
        }
        catch (Exception e)
        {
            Debug.LogWarning(Launch.projectName + " Build menu sections redraw failed: " + e);
        }
    }

    private static string Label(string name)
    {
        // Mod section names are shown as they are; only known type labels and the two fixed
        // sections are localized.
        if (Array.IndexOf(TypeOrder, name) < 0 && name != OtherModsSection && name != VanillaSection)
            return name;
        // The key is made from the lowered name with spaces turned to underscores, so "Chest
        // armor" looks up "tag_weaponcrate_type_chest_armor_bal".
        string key = "tag_weaponcrate_type_" + name.ToLowerInvariant().Replace(' ', '_') + "_bal";
        string text = Localization.instance.Localize("$" + key);
        // An empty result, or one still holding the key, counts as untranslated, and the plain
        // name is shown.
        return string.IsNullOrEmpty(text) || text.Contains(key) ? name : text;
    }

    // file name in a plugin's folder to the plugin that lives there.
    private static Dictionary<string, string> s_fileOwner;

    // prefab name (lower case) to the mod bundle that contains it.
    private static Dictionary<string, string> s_prefabBundle;

    /// <summary>
    /// Six to eight lowercase hex digits, the shape taken for the game's own bundle names.
    /// </summary>
    private static readonly Regex GameBundleName = new Regex(@"^[0-9a-f]{6,8}$");

    /// <summary>Order of the types within a section.</summary>
    private static readonly string[] TypeOrder =
    {
        "Male", "Female",
        "Swords", "Axes", "Battleaxes", "Maces", "Sledges", "Knives", "Spears", "Atgeirs", "Fists",
        "Bows", "Crossbows", "Staffs", "Shields", "Torches", "Tools", "Other weapons",
        "Helmets", "Chest armor", "Leg armor", "Capes", "Utility", "Other armor"
    };
}
