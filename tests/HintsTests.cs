/*
 * Tests the five crate control hints that are added to the build hint panel's Keyboard group. They
 * show while placing from the crate with keyboard input, hide under a gamepad or when the hammer
 * is the build tool, and are added again to a newly made HUD.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("World")]
    public class HintsTests
    {
        [Fact]
        public void TheCrateRowsShowInTheBuildHintsWhilePlacingFromTheCrate()
        {
            GameHost.EnterWorld();
            World.HoldCrate();
            Engine.StepFrame();
            Transform keyboard = BuildUi.instance.GetComponent<KeyHints>().m_buildHints.transform.Find("Keyboard");
            // Hint rows are found by their name prefix among the Keyboard group's children.
            GameObject[] rows = keyboard.Cast<Transform>().Where(t => t.name.StartsWith("WeaponCrateHint ")).Select(t => t.gameObject).ToArray();
            // Each row is read as its label, then its key text.
            string Row(GameObject row) => row.transform.Find("Text").GetComponent<TMP_Text>().text + ": " +
                row.transform.Find("key_bkg/Key").GetComponent<TMP_Text>().text;
            Assert.Equal(new[] { "Tilt: Ctrl / Alt + Wheel", "Move: Arrow keys", "Away / Closer: PgUp / PgDn",
                "Pose: Keypad9 / End", "Free place (hold): Left Shift" }, rows.Select(Row));
            Assert.All(rows, row => Assert.True(row.activeSelf));

            ZInput.SetGamepadActive(true);
            Engine.StepFrame();
            Assert.All(rows, row => Assert.False(row.activeSelf));
            ZInput.SetGamepadActive(false);
            Engine.StepFrame();
            Assert.All(rows, row => Assert.True(row.activeSelf));

            Player.m_localPlayer.EquipItem(Player.m_localPlayer.GetInventory().AddItem("Hammer", 1, 1));
            Engine.StepFrame();
            Assert.All(rows, row => Assert.False(row.activeSelf));

            // Back to the main menu and into a world again: the game makes a new HUD.
            Object.DestroyImmediate(BuildUi.instance.transform.root.gameObject);
            Object.Instantiate(GameHost.GameBundle.LoadAsset<GameObject>("_Hud"));
            GameHost.EnterWorld();
            World.HoldCrate();
            Engine.StepFrame();
            keyboard = BuildUi.instance.GetComponent<KeyHints>().m_buildHints.transform.Find("Keyboard");
            // The new HUD gets exactly five active rows, neither missing nor duplicated.
            Assert.Equal(5, keyboard.Cast<Transform>().Count(t => t.name.StartsWith("WeaponCrateHint ") && t.gameObject.activeSelf));
        }
    }
}
