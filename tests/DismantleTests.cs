/*
 * Tests what a placed weapon display gives back when it is dismantled or taken by hand. PlaceSword
 * resets the world, fills the inventory with sword copies and places one display, whose ZDO counts
 * the stored copies. Dropped captures the drops an action creates by counting ItemDrop.s_instances
 * beforehand.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("World")]
    public class DismantleTests
    {
        /// <summary>
        /// Relies on new drops being appended to s_instances, so everything past the old count came
        /// from act.
        /// </summary>
        private static List<ItemDrop> Dropped(System.Action act)
        {
            int before = ItemDrop.s_instances.Count;
            act();
            return ItemDrop.s_instances.Skip(before).ToList();
        }

        private static ItemDrop PlaceSword(params (int quality, string name)[] copies)
        {
            GameHost.EnterWorld();
            Inventory inv = World.HoldCrate().GetInventory();
            foreach ((int quality, string name) in copies)
                if (name != null) inv.AddItem("SwordBronze", 1, quality).m_customData["name"] = name;
                else inv.AddItem("SwordBronze", 1, quality);
            World.Aim("SwordBronze", Vector3.zero);
            return World.Place();
        }

        [Fact]
        public void DismantlingDropsEachStoredCopyInsteadOfTheRefund()
        {
            // Each stored copy drops separately with a stack of 1, its quality and its name,
            // instead of the usual refund. The stored count then goes back to 0.
            ItemDrop display = PlaceSword((1, null), (2, "Biter"));
            Piece piece = display.GetComponent<Piece>();
            List<ItemDrop> drops = Dropped(piece.DropResources);
            Assert.Equal(new[] { (1, 1, ""), (2, 1, "Biter") }, drops.Select(d =>
                (d.m_itemData.m_quality, d.m_itemData.m_stack, d.m_itemData.m_customData.GetValueOrDefault("name", ""))));
            Assert.Equal(0, display.m_nview.GetZDO().GetInt("BraviNia_storedCount"));

            display = PlaceSword((1, null), (1, null));
            // While another peer owns the ZDO, dismantling drops nothing.
            display.m_nview.GetZDO().SetOwner(99L);
            Assert.Empty(Dropped(display.GetComponent<Piece>().DropResources));

            display = PlaceSword((1, null), (1, null));
            // An empty byte array under BraviNia_extra0 also blocks the drop, and the stored count
            // stays at 2.
            display.m_nview.GetZDO().Set("BraviNia_extra0".GetStableHashCode(), new byte[0]);
            Assert.Empty(Dropped(display.GetComponent<Piece>().DropResources));
            Assert.Equal(2, display.m_nview.GetZDO().GetInt("BraviNia_storedCount"));

            // With no placement cost, the axe display has no stored copies and drops a single
            // stack of 2 axes.
            Player.m_localPlayer.m_noPlacementCost = true;
            World.Aim("AxeBronze", Vector3.zero);
            display = World.Place();
            drops = Dropped(display.GetComponent<Piece>().DropResources);
            Assert.Equal("AxeBronze", Utils.GetPrefabName(drops.Single().gameObject));
            Assert.Equal(2, drops.Single().m_itemData.m_stack);
        }

        [Fact]
        public void TakingADisplayRespectsWardsAndItsStoredCopies()
        {
            ItemDrop display = PlaceSword((1, null), (1, null));
            Player player = Player.m_localPlayer;
            MessageHud.instance.m_shown.Clear();
            // The sword display built from stored copies cannot be picked up by hand. The player
            // is told to remove it with the crate.
            Assert.False(display.Interact(player, false, false));
            Assert.Equal("Remove it with the Weapon Crate", MessageHud.instance.m_shown.Last());

            player.m_noPlacementCost = true;
            World.Aim("AxeBronze", new Vector3(4f, 0f, 0f));
            ItemDrop axe = World.Place();
            GameObject ward = new GameObject("guard_stone");
            ward.transform.position = new Vector3(4f, 0f, 0f);
            ward.AddComponent<PrivateArea>();
            // The free axe display can be taken by hand, but not inside a ward.
            Assert.False(axe.Interact(player, false, false));
            Assert.Equal("$msg_privatezone", MessageHud.instance.m_shown.Last());

            Object.DestroyImmediate(ward);
            int axes = World.Count(player.GetInventory(), "$item_axe_bronze");
            Assert.True(axe.Interact(player, false, false));
            Assert.Equal(axes + 1, World.Count(player.GetInventory(), "$item_axe_bronze"));
        }
    }
}
