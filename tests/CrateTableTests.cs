/*
 * Tests how the crate's piece table is built from the item database. A repair piece comes first,
 * then one display piece for each weapon and armour item, each carrying its item's name,
 * description, icon and category along with shared placement settings. Rebuilds are triggered with
 * ObjectDB.CopyOtherDB inside World.Restoring, adding extra item prefabs. Config values are set
 * before each rebuild and reset in finally blocks. ItemUtils decides which item types are weapons
 * or armour and which child is the visible model.
 */
using System.Collections.Generic;
using System.Linq;
using BraviNia;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    [Collection("World")]
    public class CrateTableTests
    {
        /// <summary>
        /// Both arrays are listed in expected table order, and every weapon comes before every
        /// armour.
        /// </summary>
        private static readonly string[] Weapons = { "SwordBronze", "AxeBronze", "SledgeIron", "Bow", "CrossbowArbalest", "ShieldWood" };
        private static readonly string[] Armours = { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide", "BeltStrength" };

        private static PieceTable Table => WeaponCrateBuilder.CrateTable;
        private static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name);
        private static IEnumerable<string> Names() => Table.m_pieces.Select(p => p.name);

        [Fact]
        public void EachWeaponAndArmourBecomesADisplayPieceAfterTheRepairPiece()
        {
            GameHost.EnterWorld();
            // Entering the world a second time still gives exactly the asserted list, so a rebuild
            // adds no duplicate pieces.
            GameHost.EnterWorld();
            ItemDrop crate = Prefab(Launch.WeaponCratePrefabName).GetComponent<ItemDrop>();
            Assert.Same(crate.m_itemData.m_shared.m_buildPieces, Table);
            Piece repair = Table.m_pieces[0].GetComponent<Piece>();
            Assert.True(repair.m_repairPiece);
            // The repair piece borrows the crate's own first icon.
            Assert.Same(crate.m_itemData.m_shared.m_icons[0], repair.m_icon);
            Assert.Equal(new[] { "WeaponCrate_repair_bal" }.Concat(Weapons).Concat(Armours), Names());

            // Every display piece shares FierySvinstew's place effect.
            GameObject template = ZNetScene.instance.GetPrefab("FierySvinstew");
            foreach (GameObject prefab in Table.m_pieces.Skip(1))
            {
                Piece piece = prefab.GetComponent<Piece>();
                ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal(Weapons.Contains(prefab.name) ? Launch.WeaponCategory : Launch.ArmorCategory, piece.m_category);
                Assert.Equal((shared.m_name, shared.m_description, shared.m_icons[0]), (piece.m_name, piece.m_description, piece.m_icon));
                Assert.Same(template.GetComponent<Piece>().m_placeEffect, piece.m_placeEffect);
                Assert.True(piece.m_allowAltGroundPlacement && piece.m_canBeRemoved);
                Assert.Equal(50f, prefab.GetComponent<WearNTear>().m_health);
                Assert.False(prefab.GetComponent<WearNTear>().m_supports);
                Assert.NotNull(prefab.GetComponent<WeaponCrateRotatePatch.WeaponCratePieceMarker>());
                GameObject sparkles = prefab.GetComponent<ItemDrop>().m_pieceDisabledObj;
                Assert.Equal("fx_ItemSparkles", sparkles.name);
                // Exactly one particle system exists, the item sparkles.
                Assert.Single(prefab.GetComponentsInChildren<ParticleSystem>(true));
                Assert.NotNull(ItemUtils.PickVisualRoot(prefab).GetComponentInChildren<Collider>(true));
                // The only build cost is the item prefab itself.
                Assert.Equal(prefab, piece.m_resources.Single().m_resItem.gameObject);
            }
            Assert.Equal("effects", Prefab("AxeBronze").GetComponent<ItemDrop>().m_pieceEnableObj.name);
            // FW_SwordBronze already has a Piece, yet it is missing from the list asserted above.
            Assert.NotNull(Prefab("FW_SwordBronze").GetComponent<Piece>());
        }

        /// <summary>
        /// With the flag on, shields count as weapons. With it off they count as armour. Utility
        /// items are armour when the flag is on, and tools are neither.
        /// </summary>
        [Theory]
        [InlineData(ItemType.OneHandedWeapon, true, true, false)]
        [InlineData(ItemType.Shield, true, true, false)]
        [InlineData(ItemType.Shield, false, false, true)]
        [InlineData(ItemType.Utility, true, false, true)]
        [InlineData(ItemType.Tool, true, false, false)]
        public void ItemTypesAreWeaponsOrArmourWithShieldsOnOneSide(ItemType type, bool shieldsAreWeapons, bool weapon, bool armour)
        {
            Assert.Equal(weapon, ItemUtils.IsWeaponType(type, shieldsAreWeapons));
            Assert.Equal(armour, ItemUtils.IsArmorType(type, shieldsAreWeapons));
        }

        /// <summary>
        /// The child named "attach" wins, and otherwise the "model" mesh is used. With "model"
        /// removed, the chest copy has no usable visual left.
        /// </summary>
        [Fact]
        public void TheVisualIsTheAttachChildElseAnUnskinnedMesh()
        {
            GameObject sword = GameHost.GameBundle.LoadAsset<GameObject>("SwordBronze");
            GameObject chest = GameHost.GameBundle.LoadAsset<GameObject>("ArmorBronzeChest");
            Assert.Equal("attach", ItemUtils.PickVisualRoot(sword).name);
            Assert.Equal("model", ItemUtils.PickVisualRoot(chest).name);

            GameObject skinOnly = World.Copy("ArmorBronzeChest", "SkinOnlyChest");
            Object.DestroyImmediate(skinOnly.transform.Find("model").gameObject);
            Assert.Null(ItemUtils.PickVisualRoot(skinOnly));
            Assert.False(ItemUtils.HasUsableVisual(skinOnly));
            Assert.True(ItemUtils.HasUsableVisual(chest));
        }

        /// <summary>
        /// The copied SP_SwordBronze is added to the table. FW_SwordBronze is forced into the
        /// armour category and goes last. Torch stays out even when listed manually. SledgeIron,
        /// which is already included, appears only once.
        /// </summary>
        [Fact]
        public void CopiesAndManualListsFollowTheirRules()
        {
            World.Restoring(() =>
            {
                GameObject modCopy = World.Copy("SwordBronze", "SP_SwordBronze");
                WeaponCrateConfig.ManualIncludeArmors.Value = "FW_SwordBronze";
                WeaponCrateConfig.ManualIncludeWeapons.Value = "Torch, SledgeIron";
                try
                {
                    ObjectDB.instance.CopyOtherDB(World.Database(new[] { modCopy }));
                }
                finally
                {
                    WeaponCrateConfig.ManualIncludeArmors.Value = "";
                    WeaponCrateConfig.ManualIncludeWeapons.Value = "";
                }
                Assert.Contains("SP_SwordBronze", Names());
                Assert.Equal(Launch.ArmorCategory, Prefab("FW_SwordBronze").GetComponent<Piece>().m_category);
                Assert.Equal("FW_SwordBronze", Names().Last());
                Assert.DoesNotContain("Torch", Names());
                Assert.Single(Names(), n => n == "SledgeIron");
            });
        }

        /// <summary>
        /// With ShieldsAreWeapons off, ShieldWood becomes armour. With RequireAttachChild on, the
        /// chest copy has no attach child and is left out. The items without an icon or a visual
        /// are skipped, and each skip is counted in the log.
        /// </summary>
        [Fact]
        public void ShieldsAttachChildrenAndSkippedItemsFollowTheSettings()
        {
            World.Restoring(() =>
            {
                GameObject noIcon = World.Copy("SwordBronze", "ModSwordNoIcon");
                noIcon.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new Sprite[0];
                GameObject noVisual = World.Copy("SwordBronze", "ModSwordNoVisual");
                Object.DestroyImmediate(noVisual.transform.Find("attach").gameObject);
                GameObject chest = World.Copy("ArmorBronzeChest", "ModChest");
                GameObject sword = World.Copy("SwordBronze", "ModSword");
                WeaponCrateConfig.ShieldsAreWeapons.Value = false;
                WeaponCrateConfig.RequireAttachChild.Value = true;
                World.Log.Clear();
                try
                {
                    ObjectDB.instance.CopyOtherDB(World.Database(new[] { noIcon, noVisual, chest, sword }));
                }
                finally
                {
                    WeaponCrateConfig.ShieldsAreWeapons.Value = true;
                    WeaponCrateConfig.RequireAttachChild.Value = false;
                }
                Assert.Equal(Launch.ArmorCategory, Prefab("ShieldWood").GetComponent<Piece>().m_category);
                Assert.Contains("ModSword", Names());
                Assert.DoesNotContain("ModChest", Names());
                Assert.DoesNotContain(Names(), n => n.StartsWith("ModSwordNo"));
                Assert.Contains(World.Log, l => l.Contains("Skipped(NoIcon)=1 Skipped(NoVisual)=1"));
            });
        }

        /// <summary>
        /// When FierySvinstew is missing, display pieces take wood_wall's place effect.
        /// </summary>
        [Fact]
        public void WithoutTheTemplateTheFirstFallbackServes()
        {
            World.Restoring(() =>
            {
                ZNetScene.instance.m_namedPrefabs.Remove("FierySvinstew".GetStableHashCode());
                ObjectDB.instance.CopyOtherDB(World.Database(new GameObject[0]));
                Assert.Same(ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>().m_placeEffect,
                    Prefab("SwordBronze").GetComponent<Piece>().m_placeEffect);
            });
        }
    }
}
