/*
 * Tests armour in the crate build tool inside one shared game world. They cover placing armour as
 * a standalone display that carries a posed, dressed character rig, and aiming a display ghost at
 * an existing armor stand to put an item on it or swap one. Each test resets the world with
 * GameHost.EnterWorld, gives the player the crate with World.HoldCrate, aims a ghost with
 * World.Aim and commits it with World.Place. Engine.StepFrame then lets delayed work run, such as
 * measuring bounds or taking over ownership. Static state such as
 * WeaponCrateRotatePatch.CurrentPose is put back in finally blocks so later tests start from
 * defaults.
 */
using System.Linq;
using BraviNia;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Every class in the World collection drives the same game world, and xUnit never runs tests
    /// of one collection in parallel.
    /// </summary>
    [Collection("World")]
    public class ArmorTests
    {

        [Fact]
        public void WornArmourDisplaysShowADressedRigThatSettlesAndCollides()
        {
            GameHost.EnterWorld();
            World.HoldCrate().GetInventory().AddItem("ArmorBronzeChest", 2, 1);
            // The pose chosen here is saved on the placed display's ZDO as 2, while the rig's
            // animator receives Pose 1, as asserted below.
            WeaponCrateRotatePatch.CurrentPose = 2;
            try
            {
                World.Aim("ArmorBronzeChest", Vector3.zero);
                // The ghost already carries the rig, so the dressed preview shows before anything
                // is placed.
                Assert.NotNull(Player.m_localPlayer.m_placementGhost.transform.Find(ArmorRig.RigName));
                ItemDrop display = World.Place();
                Transform rig = display.transform.Find(ArmorRig.RigName);
                Assert.Equal(2, display.m_nview.GetZDO().GetInt("BraviNia_standPose"));
                Animator animator = rig.GetComponentInChildren<Animator>();
                Assert.Equal(1, animator.GetInteger("Pose"));
                VisEquipment vis = rig.GetComponentInChildren<VisEquipment>();
                Assert.Equal("ArmorBronzeChest".GetStableHashCode(), vis.m_currentChestItemHash);
                Assert.Single(vis.m_chestItemInstances);
                // The item's own model renderer is switched off so that only the dressed rig is
                // seen.
                Assert.False(display.transform.Find("model").GetComponent<MeshRenderer>().enabled);

                // Three quarter-second steps are not enough. ArmorRigBounds only appears after the
                // fourth step, one second in total.
                for (int i = 0; i < 3; i++) Engine.StepFrame(0.25f);
                Assert.Null(rig.GetComponent<ArmorRigBounds>());
                Engine.StepFrame(0.25f);
                Bounds local = rig.GetComponent<ArmorRigBounds>().Local;
                // The measured local bounds are centred at height 1.3 with size 0.6 by 0.7 by 0.4.
                Assert.True(World.Near(new Vector3(0f, 1.3f, 0f), local.center) && World.Near(new Vector3(0.6f, 0.7f, 0.4f), local.size));
                BoxCollider box = display.transform.Find("WeaponCrateArmorCollider").GetComponent<BoxCollider>();
                // The armour collider takes its centre and size straight from the measured bounds.
                Assert.True(World.Near(local.center, box.center) && World.Near(local.size, box.size));
                // When measuring is done the animator is disabled, which freezes the pose.
                Assert.False(animator.enabled);

                // With pose 0 the legs ghost's rig uses the player's animator controller and
                // reports onGround, so it stands as a player would.
                WeaponCrateRotatePatch.CurrentPose = 0;
                World.Aim("ArmorBronzeLegs", Vector3.zero);
                Animator ghost = Player.m_localPlayer.m_placementGhost.transform.Find(ArmorRig.RigName).GetComponentInChildren<Animator>();
                Assert.Same(ArmorRig.PlayerController(), ghost.runtimeAnimatorController);
                Assert.True(ghost.GetBool("onGround"));

                // Weapons get no rig at all.
                World.Aim("SwordBronze", Vector3.zero);
                Assert.Null(Player.m_localPlayer.m_placementGhost.transform.Find(ArmorRig.RigName));
                // On a dedicated host no rig is built, even for armour.
                GameHost.EnterWorld(dedicated: true);
                World.HoldCrate();
                World.Aim("ArmorBronzeChest", Vector3.zero);
                Assert.Null(Player.m_localPlayer.m_placementGhost.transform.Find(ArmorRig.RigName));
            }
            finally
            {
                WeaponCrateRotatePatch.CurrentPose = 0;
                GameHost.EnterWorld();
            }
        }

        [Fact]
        public void WithoutTheArmorStandTheMaleStandServesWithItsBodyHidden()
        {
            GameHost.EnterWorld();
            try
            {
                // ArmorStand is removed and a copy is registered as ArmorStand_Male, so the rig
                // has to fall back to the male stand.
                ZNetScene.instance.m_namedPrefabs.Remove("ArmorStand".GetStableHashCode());
                ZNetScene.instance.m_namedPrefabs["ArmorStand_Male".GetStableHashCode()] = World.Copy("ArmorStand", "ArmorStand_Male");
                World.HoldCrate();
                World.Aim("ArmorBronzeChest", Vector3.zero);
                Transform rig = Player.m_localPlayer.m_placementGhost.transform.Find(ArmorRig.RigName);
                // The fallback stand's body model is disabled, so only the worn item shows.
                Assert.False(rig.GetComponentInChildren<VisEquipment>().m_bodyModel.enabled);
            }
            finally
            {
                GameHost.EnterWorld();
            }
        }

        [Theory]
        [InlineData(14, 9)]
        [InlineData(7, 0)]
        public void SavedPoseValuesMapToTheirIndex(int value, int index)
        {
            Assert.Equal(index, ArmorRig.PoseIndexOf(value));
        }

        /// <summary>
        /// A nonzero owner gives the stand's ZDO to another peer, so putting an item on it has to
        /// wait until ownership reaches the local player.
        /// </summary>
        private static ArmorStand Stand(Vector3 at, long owner = 0)
        {
            ArmorStand stand = Object.Instantiate(ZNetScene.instance.GetPrefab("ArmorStand"), at, Quaternion.identity).GetComponent<ArmorStand>();
            if (owner != 0) stand.m_nview.GetZDO().SetOwner(owner);
            return stand;
        }

        /// <summary>
        /// The ray hit is forced onto the stand's Piece so the ghost counts as aimed at the stand.
        /// The frame step then updates the preview and the hint message.
        /// </summary>
        private static void AimAt(ArmorStand stand, string prefab)
        {
            World.Aim(prefab, stand.transform.position);
            Player.m_localPlayer.m_rayHit.piece = stand.GetComponent<Piece>();
            Engine.StepFrame();
        }

        [Fact]
        public void ADisplayGhostAimedAtAStandPreviewsAndPutsTheExactItemOn()
        {
            GameHost.EnterWorld();
            Inventory inv = World.HoldCrate().GetInventory();
            ArmorStand stand = Stand(new Vector3(3f, 0f, 0f));
            ItemDrop.ItemData chest = inv.AddItem("ArmorBronzeChest", 1, 1);
            // The message list is cleared so that Last() below reads the message from this aim.
            MessageHud.instance.m_shown.Clear();
            AimAt(stand, "ArmorBronzeChest");
            Assert.Equal("Put on: Bronze plate cuirass", MessageHud.instance.m_shown.Last());
            Assert.NotNull(stand.m_visEquipment.transform.parent.Find("WeaponCrateStandPreview"));
            Material body = stand.m_visEquipment.m_bodyModel.material;
            int chestTex = Shader.PropertyToID("_ChestTex");
            // During the preview the stand's body material shows the chest's own texture.
            Assert.Equal("BronzeChestTex", body.GetTexture(chestTex).name);
            // Every renderer of the ghost is forced off while it previews on the stand.
            Assert.All(Player.m_localPlayer.m_placementGhost.GetComponentsInChildren<Renderer>(), r => Assert.True(r.forceRenderingOff));

            World.Place();
            // Placing clears the preview straight away. The attachment itself only shows after the
            // next frame.
            Assert.Equal("EmptyBody", body.GetTexture(chestTex).name);
            Engine.StepFrame();
            Assert.Equal("ArmorBronzeChest".GetStableHashCode(), stand.GetAttachedItem(3));
            Assert.Equal("ArmorBronzeChest".GetStableHashCode(), stand.m_visEquipment.m_currentChestItemHash);
            // The exact ItemData that was aimed is taken from the inventory, not just any chest.
            Assert.DoesNotContain(chest, inv.GetAllItems());

            // The sword has quality 3 and a custom name so the swap below can show that both
            // survive.
            inv.AddItem("SwordBronze", 1, 3).m_customData["name"] = "Biter";
            inv.AddItem("AxeBronze", 1, 1);
            inv.AddItem("Bow", 1, 1);
            AimAt(stand, "SwordBronze");
            World.Place();
            AimAt(stand, "AxeBronze");
            // Aiming the axe at the stand that holds the sword names both items in a swap message.
            Assert.Equal("Swap: Bronze sword > Bronze axe", MessageHud.instance.m_shown.Last());
            World.Place();
            AimAt(stand, "Bow");
            World.Place();
            Engine.StepFrame();
            // The axe took the sword's slot 0 and the bow went to slot 1. The sword came back to
            // the inventory with its quality and name, and it is not equipped.
            Assert.Equal("AxeBronze".GetStableHashCode(), stand.GetAttachedItem(0));
            Assert.Equal("Bow".GetStableHashCode(), stand.GetAttachedItem(1));
            ItemDrop.ItemData back = inv.GetAllItems().Single(i => i.m_shared.m_name == "$item_sword_bronze");
            Assert.Equal((3, "Biter", false), (back.m_quality, back.m_customData["name"], back.m_equipped));
        }

        [Fact]
        public void PuttingOnAStandWaitsForOwnershipAndIsRefusedWhenItMay()
        {
            GameHost.EnterWorld();
            Inventory inv = World.HoldCrate().GetInventory();
            // Peer 7 is registered as online, and a stand owned by it hands ownership over within
            // one frame.
            ZNet.m_onlinePeers.Add(7L);
            ArmorStand owned = Stand(new Vector3(3f, 0f, 0f), owner: 7L);
            inv.AddItem("HelmetBronze", 3, 1);
            AimAt(owned, "HelmetBronze");
            World.Place();
            Engine.StepFrame();
            Assert.True(owned.m_nview.IsOwner());
            Assert.Equal("HelmetBronze".GetStableHashCode(), owned.GetAttachedItem(2));

            // Peer 8 is never added to the online peers.
            ArmorStand away = Stand(new Vector3(-3f, 0f, 0f), owner: 8L);
            AimAt(away, "HelmetBronze");
            World.Place();
            // A second Place while the first request is still waiting is refused as busy.
            World.Place();
            Assert.Equal("Armor stand is busy", MessageHud.instance.m_shown.Last());
            // Four one-second steps let the waiting StandPut give up without attaching anything.
            for (int i = 0; i < 4; i++) Engine.StepFrame(1f);
            Assert.Null(away.GetComponent<StandPut>());
            Assert.False(away.HaveAttachment(2));

            // A new request starts. Slot 2 then receives a sword from elsewhere before ownership
            // arrives, so the helmet is not put over it. The count stays at 2 of the 3 helmets,
            // one having gone to the first stand.
            World.Place();
            away.m_nview.GetZDO().Set("2_item", "SwordBronze".GetStableHashCode());
            away.m_nview.GetZDO().SetOwner(ZNet.GetUID());
            Engine.StepFrame();
            Assert.Equal("SwordBronze".GetStableHashCode(), away.GetAttachedItem(2));
            Assert.Equal(2, World.Count(inv, "$item_helmet_bronze"));

            // A ward at the stand's position makes the game's private-zone message refuse the put.
            GameObject ward = new GameObject("guard_stone");
            ward.transform.position = away.transform.position;
            ward.AddComponent<PrivateArea>();
            World.Place();
            Assert.Equal("$msg_privatezone", MessageHud.instance.m_shown.Last());
            Object.DestroyImmediate(ward);

            // With no helmet left, Place tells the player to carry one that is not equipped.
            inv.RemoveItem("$item_helmet_bronze", 2);
            World.Place();
            Assert.Equal("Carry an unequipped Bronze helmet to place it", MessageHud.instance.m_shown.Last());
        }
    }
}
