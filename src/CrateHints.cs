/*
 * Adds rows for the crate's extra building keys to the build hint panel, copied from the game's
 * own Place row. UpdateHints_Postfix runs on each hint update. It shows the rows only while the
 * local player places from the crate table with the build hints shown and no gamepad active, and
 * hides them otherwise. The rows are built lazily the first time they should show, and rebuilt
 * after the panel holding them is destroyed. Any failure sets a flag that stops all further
 * building.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BraviNia;

/// <summary>
/// Adds the new building controls to the build menu bar's key hints. Only on the crate, and hidden
/// when the game turns the hints off in the menu.
/// </summary>
[HarmonyPatch]
public static class CrateHints
{
    private const string RowPrefix = "WeaponCrateHint ";
    private static readonly List<GameObject> s_rows = new List<GameObject>();
    /// <summary>
    /// Once set, no rows are built again for the rest of the session.
    /// </summary>
    private static bool s_failed;

    [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
    [HarmonyPostfix]
    private static void UpdateHints_Postfix(KeyHints __instance)
    {
        try
        {
            Player player = Player.m_localPlayer;
            bool visible = player != null && __instance.m_buildHints != null && __instance.m_buildHints.activeSelf &&
                player.InPlaceMode() && WeaponCrateBuilder.CrateTable != null &&
                player.m_buildPieces == WeaponCrateBuilder.CrateTable && !ZInput.IsGamepadActive();
            // Rows are built the first time they would be visible, and again once the hint panel
            // that held them is destroyed.
            s_rows.RemoveAll(row => row == null);
            // Rows are built only when they would be seen, and once all are gone again.
            if (visible && s_rows.Count == 0 && !s_failed)
                Build(__instance);
            // SetActive is called only when the state differs from what is wanted.
            for (int i = 0; i < s_rows.Count; i++)
                if (s_rows[i] != null && s_rows[i].activeSelf != visible)
                    s_rows[i].SetActive(visible);
        }
        catch (Exception e)
        {
            s_failed = true;
            Debug.LogWarning(Launch.projectName + " Key hints not added: " + e);
        }
    }

    private static void Build(KeyHints hints)
    {
        // The game's Place row is the template; if it or its text and key children are missing,
        // building stops for good.
        Transform place = hints.m_buildHints.transform.Find("Keyboard/Place");
        if (place == null || place.Find("Text") == null || place.Find("key_bkg/Key") == null)
        {
            Fail("BuildHints/Keyboard/Place (Text, key_bkg/Key) not found");
            return;
        }
        // the game's own binding for free placement
        Add(place, Text("tag_weaponcrate_hint_free_bal", "Free place (hold)"), Localization.instance.Localize("$KEY_AltPlace"));
        // Pose and depth hints show both configured keys, for example "PgUp / PgDn".
        Add(place, Text("tag_weaponcrate_hint_pose_bal", "Pose"), KeyName(WeaponCrateConfig.NextPoseKey) + " / " + KeyName(WeaponCrateConfig.PrevPoseKey));
        Add(place, Text("tag_weaponcrate_hint_depth_bal", "Away / Closer"), KeyName(WeaponCrateConfig.AwayKey) + " / " + KeyName(WeaponCrateConfig.CloserKey));
        Add(place, Text("tag_weaponcrate_hint_move_bal", "Move"), MoveKeys());
        // Each row is put first among its siblings, so the rows appear in reverse order of these
        // calls, with Tilt on top.
        Add(place, Text("tag_weaponcrate_hint_tilt_bal", "Tilt"), "Ctrl / Alt + " + Text("tag_weaponcrate_hint_wheel_bal", "Wheel"));
    }

    private static void Add(Transform template, string label, string key)
    {
        // The copy shares the template's parent, so it lives and is destroyed with the game's hint
        // panel.
        GameObject row = Object.Instantiate(template.gameObject, template.parent, false);
        row.name = RowPrefix + label;
        row.transform.SetSiblingIndex(0);
        // the copy would fight the game's own text once a key is rebound
        foreach (MonoBehaviour leftover in row.GetComponentsInChildren<MonoBehaviour>(true))
        {
            string space = leftover.GetType().Namespace ?? "";
            // Only Unity and TextMeshPro components stay, so the copy keeps its layout and text
            // but none of the game's own scripts.
            if (!space.StartsWith("UnityEngine") && !space.StartsWith("TMPro"))
                Object.DestroyImmediate(leftover);
        }
        TMP_Text labelText = row.transform.Find("Text").GetComponent<TMP_Text>();
        TMP_Text keyText = row.transform.Find("key_bkg/Key").GetComponent<TMP_Text>();
        if (labelText != null)
            labelText.text = label;
        if (keyText != null)
            keyText.text = key;
        // Rows start hidden; UpdateHints_Postfix decides their visibility.
        row.SetActive(false);
        s_rows.Add(row);
    }

    /// <summary>Child names from root down, joined with /.</summary>
    private static string PathFrom(Transform root, Transform t)
    {
        List<string> parts = new List<string>();
        for (; t != null && t != root; t = t.parent)
            parts.Insert(0, t.name);
        return string.Join("/", parts.ToArray());
    }

    private static string MoveKeys()
    {
        // The default arrow layout collapses into one label; any rebinding lists all four keys in
        // left, right, raise, lower order.
        if (WeaponCrateConfig.LeftKey.Value == KeyCode.LeftArrow && WeaponCrateConfig.RightKey.Value == KeyCode.RightArrow &&
            WeaponCrateConfig.RaiseKey.Value == KeyCode.UpArrow && WeaponCrateConfig.LowerKey.Value == KeyCode.DownArrow)
            return Text("tag_weaponcrate_hint_arrows_bal", "Arrow keys");
        return KeyName(WeaponCrateConfig.LeftKey) + " " + KeyName(WeaponCrateConfig.RightKey) + " " +
            KeyName(WeaponCrateConfig.RaiseKey) + " " + KeyName(WeaponCrateConfig.LowerKey);
    }

    private static string KeyName(ConfigEntry<KeyCode> key)
    {
        // Paging, arrow, Home and End keys get short names; any other key shows its KeyCode name,
        // such as "Keypad8".
        switch (key.Value)
        {
            case KeyCode.PageUp:
                return "PgUp";
            case KeyCode.PageDown:
                return "PgDn";
            case KeyCode.UpArrow:
                return "Up";
            case KeyCode.DownArrow:
                return "Down";
            case KeyCode.LeftArrow:
                return "Left";
            case KeyCode.RightArrow:
                return "Right";
            case KeyCode.Home:
                return "Home";
            case KeyCode.End:
                return "End";
        }
        return key.Value.ToString();
    }

    /// <summary>Localized text or the English fallback when the key is unknown to the game.</summary>
    private static string Text(string key, string english)
    {
        string text = Localization.instance.Localize("$" + key);
        // An empty result, or one still containing the key, counts as a missing translation.
        return string.IsNullOrEmpty(text) || text.Contains(key) ? english : text;
    }

    private static void Fail(string why)
    {
        // Sets the same flag as a thrown exception, so building is not tried again.
        s_failed = true;
        Debug.LogWarning(Launch.projectName + " Key hints not added: " + why);
    }
}
