/*
 * Tests the crate's grouped build menu. The top-level tags are one bold "+" header per source: the
 * game itself, an asset bundle, each named mod and a shared "Other mods" bucket. Selecting a
 * header shows that source's pieces and expands it to "-" with indented type rows under it. The
 * extra items come from OtherModPlugin.Items plus a copied StrayBlade. The tag buttons must mirror
 * the tag names, keep focus on the open header, not be rebuilt on the next frame, and give way to
 * the plain game categories when the hammer is equipped.
 */
using System.Linq;
using BraviNia;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    [Collection("World")]
    public class MenuTests
    {
        private static string[] Tags(BuildUi ui) =>
            ui.m_pieceList.m_availableTags.Select((tag, i) => ui.m_pieceList.GetTagDisplayName(i)).ToArray();

        private static string[] Buttons(BuildUi ui) =>
            ui.GetComponentsInChildren<BuildUiTagButton>().Select(b => b.m_label.text).ToArray();

        [Fact]
        public void TheCrateMenuHasAHeaderASectionAndOpensTheTypesOfOne()
        {
            World.Restoring(() =>
            {
                GameObject stray = World.Copy("SwordBronze", "StrayBlade");
                ObjectDB.instance.CopyOtherDB(World.Database(OtherModPlugin.Items.Append(stray)));
                // GroupName gives "source > type" for each item.
                Assert.Equal("OtherMod > Swords", CrateCategories.GroupName("OtherSword"));
                Assert.Equal("OtherMod > Maces", CrateCategories.GroupName("LooseMace"));
                Assert.Equal("Vanilla > Shields", CrateCategories.GroupName("ShieldWood"));

                World.HoldCrate();
                Engine.StepFrame();
                BuildUi ui = BuildUi.instance;
                Assert.Equal(new[] { "<b>+ Vanilla</b>", "<b>+ orphan_bundle</b>", "<b>+ OtherMod</b>", "<b>+ Other mods</b>" }, Tags(ui));

                // Index 2 is the OtherMod header. It shows the repair piece first, then that mod's
                // items.
                ui.OnSelectTag(ui.m_pieceList.m_availableTags[2]);
                Assert.Equal(new[] { "WeaponCrate_repair_bal", "OtherSword", "LooseMace" }, ui.m_shownPieces.Select(p => p.name));
                ui.OnSelectTag(ui.m_pieceList.m_availableTags[0]);
                Engine.StepFrame();
                Assert.Equal(new[] { "<b>- Vanilla</b>", "     Blades", "     Axes", "     Sledges", "     Bows", "     Crossbows",
                    "     Shields", "     Helmets", "     Chest armor", "     Leg armor", "     Capes", "     Utility",
                    "<b>+ orphan_bundle</b>", "<b>+ OtherMod</b>", "<b>+ Other mods</b>" }, Tags(ui));
                Assert.Equal(Tags(ui), Buttons(ui));
                ui.TryGetTagButtonById(ui.m_currentTagId, out BuildUiTagButton open);
                Assert.Same(open.GetComponent<Selectable>(), Selectable.current);

                // After the expansion, index 1 is the "Blades" row. It shows the blades while the
                // header stays open.
                ui.OnSelectTag(ui.m_pieceList.m_availableTags[1]);
                Assert.Equal(new[] { "WeaponCrate_repair_bal", "SwordBronze" }, ui.m_shownPieces.Select(p => p.name));
                BuildUiTagButton first = ui.GetComponentInChildren<BuildUiTagButton>();
                Engine.StepFrame();
                // One more frame keeps the same button object, so the buttons are not rebuilt
                // every frame.
                Assert.Same(first, ui.GetComponentInChildren<BuildUiTagButton>());
                Assert.Equal("<b>- Vanilla</b>", ui.m_pieceList.GetTagDisplayName(0));

                Player.m_localPlayer.EquipItem(Player.m_localPlayer.GetInventory().AddItem("Hammer", 1, 1));
                Engine.StepFrame();
                Assert.Equal(new[] { "Building", "Furniture" }, Buttons(ui));
            });
        }
    }
}
