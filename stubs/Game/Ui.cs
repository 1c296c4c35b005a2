// Stand-in for the game's front end (global namespace): localization with its word tables,
// the start menu, the audio manager with its sound-effect mixer group, the build hints and the
// build menu with its usage tags and tag buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

/// <summary>
/// Localization fills its table through Initialize, SetupLanguage and LoadCSV. For Polish, the
/// English words are read first and the Polish ones after, so AddWord's overwrite leaves item_wood
/// as Drewno while item_hammer stays Hammer. BuildUi.Update rebuilds the tag buttons only when the
/// local player changes or the build tool changes, and the tool counts only in place mode.
/// ByUsagePieceList turns the available pieces' usages into sorted, distinct, non-zero tags, so
/// usages 2, 0, 1, 2 give tags 1 and 2, labelled Building and Furniture. OnSelectTag lists the
/// pieces under one tag, and KeyHints shows the build hints only in place mode.
/// </summary>
public class Localization
{
    private static string s_selectedLanguage = "English";
    private static readonly Regex Word = new Regex(@"\$([A-Za-z0-9_]+)");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance { get; private set; }

    /// <summary>The game's start: the selected language is set up.</summary>
    public static void Initialize(string language)
    {
        s_selectedLanguage = language;
        instance = new Localization();
        instance.SetupLanguage(language);
    }

    public string GetSelectedLanguage() => s_selectedLanguage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_translations.Clear();
        LoadCSV(language);
    }

    /// <summary>The game's own words; a language without a table of its own reads English.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadCSV(string language)
    {
        foreach (KeyValuePair<string, string> word in GameWords.For(language))
            AddWord(word.Key, word.Value);
    }

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each known $word; an unknown one stays as it is.</summary>
    public string Localize(string text) =>
        text == null ? "" : Word.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

public class FejdStartup : MonoBehaviour
{
    private void Awake() => SetupGui();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupGui() { }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    /// <summary>The mixer group that sound effects play through.</summary>
    public AudioMixerGroup m_sfxMixer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
}

public class KeyHints : MonoBehaviour
{
    public GameObject m_buildHints;

    private void Update() => UpdateHints();

    /// <summary>The build hints show while the local player builds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        if (m_buildHints != null) m_buildHints.SetActive(player != null && player.InPlaceMode());
    }
}

/// <summary>The build menu's tags: one a usage found among the available pieces.</summary>
public class ByUsagePieceList
{
    public List<int> m_availableTags = new List<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        m_availableTags.Clear();
        m_availableTags.AddRange(pieceTable.m_availablePieces.Select(p => p.m_usage).Where(u => u != 0).Distinct().OrderBy(u => u));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetTagDisplayName(int index) => "$piece_usage_" + m_availableTags[index];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        foreach (Piece piece in pieceTable.m_availablePieces)
            if (piece.m_usage == tagId) resultOut.Add(piece);
    }
}

public class BuildUiTagButton : MonoBehaviour
{
    public int m_tagId;
    public TMP_Text m_label;
}

public class BuildUi : MonoBehaviour
{
    public static BuildUi instance;
    [NonSerialized] public PieceTable m_currentBuildTool;
    [NonSerialized] public int m_currentTagId = -1;
    [NonSerialized] public ByUsagePieceList m_pieceList = new ByUsagePieceList();
    /// <summary>The pieces listed under the current tag.</summary>
    [NonSerialized] public List<Piece> m_shownPieces = new List<Piece>();
    private readonly List<BuildUiTagButton> m_tagButtons = new List<BuildUiTagButton>();
    private Player m_player;

    private void Awake() => instance = this;

    /// <summary>Follows the local player's build tool and lists its tags, anew for a new player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        PieceTable tool = player != null && player.InPlaceMode() ? player.m_buildPieces : null;
        if (tool == m_currentBuildTool && player == m_player) return;
        m_player = player;
        m_currentBuildTool = tool;
        UpdateTagButtons(true);
    }

    public void UpdateTagButtons(bool force)
    {
        foreach (BuildUiTagButton old in m_tagButtons) Destroy(old.gameObject);
        m_tagButtons.Clear();
        if (m_currentBuildTool == null) return;
        m_pieceList.UpdateAvailableTags(m_currentBuildTool);
        for (int i = 0; i < m_pieceList.m_availableTags.Count; i++)
        {
            var go = new GameObject("TagButton");
            go.transform.SetParent(transform, false);
            BuildUiTagButton button = go.AddComponent<BuildUiTagButton>();
            button.m_tagId = m_pieceList.m_availableTags[i];
            button.m_label = go.AddComponent<TMP_Text>();
            button.m_label.text = Localization.instance.Localize(m_pieceList.GetTagDisplayName(i));
            go.AddComponent<Selectable>();
            m_tagButtons.Add(button);
        }
    }

    /// <summary>Links each tag button to its neighbours for gamepad navigation; nothing to link here.</summary>
    public void ConfigureButtonNavigation() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectTag(int tagId)
    {
        m_currentTagId = tagId;
        m_shownPieces.Clear();
        if (m_currentBuildTool != null) m_pieceList.GetAvailablePiecesWithTag(tagId, m_currentBuildTool, m_shownPieces);
    }

    public bool TryGetTagButtonById(int tagId, out BuildUiTagButton button)
    {
        button = m_tagButtons.FirstOrDefault(b => b.m_tagId == tagId);
        return button != null;
    }
}

/// <summary>The game's own word tables.</summary>
internal static class GameWords
{
    private static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        ["KEY_AltPlace"] = "Left Shift",
        ["piece_usage_1"] = "Building",
        ["piece_usage_2"] = "Furniture",
        ["piece_repair"] = "Repair",
        ["msg_privatezone"] = "This area is protected",
        ["item_wood"] = "Wood",
        ["item_amber"] = "Amber",
        ["item_bronzenails"] = "Bronze nails",
        ["item_hammer"] = "Hammer",
        ["item_sword_bronze"] = "Bronze sword",
        ["item_sword_bronze_fw"] = "Bronze sword",
        ["item_axe_bronze"] = "Bronze axe",
        ["item_sledge_iron"] = "Iron sledge",
        ["item_bow"] = "Crude bow",
        ["item_crossbow"] = "Arbalest",
        ["item_shield_wood"] = "Wood shield",
        ["item_torch"] = "Torch",
        ["item_helmet_bronze"] = "Bronze helmet",
        ["item_chest_bronze"] = "Bronze plate cuirass",
        ["item_legs_bronze"] = "Bronze plate leggings",
        ["item_cape_deerhide"] = "Deer hide cape",
        ["item_belt"] = "Megingjord",
    };

    private static readonly Dictionary<string, string> Polish = new Dictionary<string, string>
    {
        ["item_wood"] = "Drewno",
        ["item_sword_bronze"] = "Brązowy miecz",
        ["item_shield_wood"] = "Drewniana tarcza",
    };

    internal static IEnumerable<KeyValuePair<string, string>> For(string language) =>
        language == "Polish" ? English.Concat(Polish) : English;
}
