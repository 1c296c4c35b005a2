/*
 * Drives weapon display placement from the crate through simulated input and frame steps, then
 * checks the placement ghost, the messages shown and the item data the placed display stores. Each
 * test enters the world again and gives the player the crate before aiming at an item prefab. This
 * resets state from earlier tests, except the static pose, which the first test resets itself.
 * Wheel holds a modifier through two frames: one frame reads the scroll and the next returns it to
 * zero. Tests in the shared "World" collection run in sequence against the same game objects.
 */
using System.Linq;
using BraviNia;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("World")]
    public class PlacementTests
    {
        /// <summary>
        /// Read on every access, so after a new Aim it returns whatever ghost the local player
        /// holds at that moment.
        /// </summary>
        private static GameObject Ghost => Player.m_localPlayer.m_placementGhost;
        /// <summary>
        /// Compares rotations by angle with a 0.1 degree tolerance, because rotations built from
        /// Euler angles are seldom equal bit for bit.
        /// </summary>
        private static bool Near(Quaternion a, Quaternion b) => Quaternion.Angle(a, b) < 0.1f;

        /// <summary>
        /// Holds the modifier across both frames, so the scroll is never seen without it.
        /// KeyCode.None gives a plain scroll with no modifier held.
        /// </summary>
        private static void Wheel(KeyCode modifier, float delta)
        {
            ZInput.SetKey(modifier, true);
            ZInput.SetMouseScrollWheel(delta);
            Engine.StepFrame();
            ZInput.SetMouseScrollWheel(0f);
            Engine.StepFrame();
            ZInput.SetKey(modifier, false);
        }

        [Fact]
        public void TiltOffsetAndPoseKeysMoveTheMarkedGhost()
        {
            GameHost.EnterWorld();
            Player player = World.HoldCrate();
            World.Aim("SwordBronze", Vector3.zero);
            // LeftControl with a 0.2 scroll tilts 15 degrees about X. The game's own rotation step
            // and scroll amount stay at zero, which shows the modifier took the wheel.
            Wheel(KeyCode.LeftControl, 0.2f);
            Assert.True(Near(Quaternion.Euler(15f, 0f, 0f), Ghost.transform.rotation));
            Assert.Equal((0, 0f), (player.m_placeRotation, player.m_scrollCurrAmount));
            // RightAlt with a negative scroll rolls about Z. The -15 degrees reads as 345, and the
            // earlier X tilt is kept.
            Wheel(KeyCode.RightAlt, -0.2f);
            Assert.True(Near(Quaternion.Euler(15f, 0f, 345f), Ghost.transform.rotation));
            // Two negative LeftControl steps take the X tilt from 15 to -15, which reads as 345.
            Wheel(KeyCode.LeftControl, -0.2f);
            Wheel(KeyCode.LeftControl, -0.2f);
            Assert.True(Near(Quaternion.Euler(345f, 0f, 345f), Ghost.transform.rotation));

            // A newly aimed item starts from identity, so tilt does not carry over from one item
            // to the next.
            World.Aim("AxeBronze", Vector3.zero);
            Assert.True(Near(Quaternion.identity, Ghost.transform.rotation));
            ZInput.SetKey(KeyCode.RightArrow, true);
            // Five one-second frames with RightArrow held end with the ghost two units along x.
            for (int i = 0; i < 5; i++) Engine.StepFrame(1f);
            ZInput.SetKey(KeyCode.RightArrow, false);
            Assert.True(World.Near(new Vector3(2f, 0f, 0f), Ghost.transform.position));
            // One frame of AltPlace lowers the ghost by 0.4 and keeps the sideways offset.
            ZInput.SetButton("AltPlace", true);
            Engine.StepFrame();
            ZInput.SetButton("AltPlace", false);
            Assert.True(World.Near(new Vector3(2f, -0.4f, 0f), Ghost.transform.position));

            // Cleared so the next assertions see only the messages raised by the pose keys.
            MessageHud.instance.m_shown.Clear();
            // Keypad9 advances the static pose to 1 even while a sword is aimed, but no message is
            // shown for it.
            World.Press(KeyCode.Keypad9);
            Assert.Equal(1, WeaponCrateRotatePatch.CurrentPose);
            Assert.Empty(MessageHud.instance.m_shown);
            World.Aim("HelmetBronze", Vector3.zero);
            // With the helmet aimed, Keypad9 and then End show a T-Pose message and then an A-Pose
            // message. After that, the rig animator's Pose integer is 0.
            World.Press(KeyCode.Keypad9);
            World.Press(KeyCode.End);
            Assert.Equal(new[] { "Pose: T-Pose", "Pose: A-Pose" }, MessageHud.instance.m_shown);
            Assert.Equal(0, Ghost.transform.Find(ArmorRig.RigName).GetComponentInChildren<Animator>().GetInteger("Pose"));
            // CurrentPose is static and outlives this test, so it is reset for the tests that
            // follow.
            WeaponCrateRotatePatch.CurrentPose = 0;
        }

        [Fact]
        public void WithoutTheModifiersTheWheelTurnsTheGameRotation()
        {
            GameHost.EnterWorld();
            Player player = World.HoldCrate();
            World.Aim("SwordBronze", Vector3.zero);
            // With no modifier held, the wheel goes to the game's own rotation: one step of 22.5
            // degrees about Y.
            Wheel(KeyCode.None, 0.2f);
            Assert.Equal(1, player.m_placeRotation);
            Assert.True(Near(Quaternion.Euler(0f, 22.5f, 0f), Ghost.transform.rotation));
        }

        [Fact]
        public void DisplaysArePaidWithTheExactUnequippedCopiesAndStoreThem()
        {
            GameHost.EnterWorld();
            Player player = World.HoldCrate();
            Inventory inv = player.GetInventory();
            ItemDrop.ItemData plain = inv.AddItem("SwordBronze", 1, 1);
            World.Aim("SwordBronze", Vector3.zero);
            // With one copy in hand and a cost of two, placement is invalid. Place returns null
            // and shows the carry message.
            Assert.Equal(Player.PlacementStatus.Invalid, player.m_placementStatus);
            Assert.Null(World.Place());
            Assert.Contains("Carry an unequipped Bronze sword to place it", MessageHud.instance.m_shown);

            MessageHud.instance.m_shown.Clear();
            // Without a ray hit, the generic invalid placement message is shown in place of the
            // carry message.
            player.m_rayHit = null;
            Assert.Null(World.Place());
            Assert.Equal(new[] { "$msg_invalidplacement" }, MessageHud.instance.m_shown);

            // Adds a better copy, a named copy and an equipped copy. Payment takes the plain and
            // named copies and leaves the better and equipped ones.
            ItemDrop.ItemData better = inv.AddItem("SwordBronze", 1, 2);
            ItemDrop.ItemData named = inv.AddItem("SwordBronze", 1, 1);
            named.m_customData["name"] = "Biter";
            inv.AddItem("SwordBronze", 1, 1).m_equipped = true;
            World.Aim("SwordBronze", Vector3.zero);
            ItemDrop display = World.Place();

            Assert.DoesNotContain(plain, inv.GetAllItems());
            Assert.DoesNotContain(named, inv.GetAllItems());
            Assert.Contains(better, inv.GetAllItems());
            Assert.Equal(2, World.Count(inv, "$item_sword_bronze"));
            // The display records two stored copies. The named copy keeps its custom data in an
            // extra slot, which is read back by its leading version byte.
            ZDO zdo = display.m_nview.GetZDO();
            Assert.Equal(2, zdo.GetInt("BraviNia_storedCount"));
            Assert.Equal(1, display.m_itemData.m_quality);
            var pkg = new ZPackage(zdo.GetByteArray("BraviNia_extra0".GetStableHashCode()));
            ItemDrop.ItemData extra = new ItemDrop.ItemData();
            ItemDrop.ItemData.Load(pkg, extra, (Version.Item)pkg.ReadByte());
            Assert.Equal("Biter", extra.m_customData["name"]);
            // The sword's piece cost is a single requirement of two.
            Assert.Equal(2, ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<Piece>().m_resources.Single().m_amount);
        }

        [Fact]
        public void StackUnitsCountAndFreeBuildingSkipsThePayment()
        {
            GameHost.EnterWorld();
            Inventory inv = World.HoldCrate().GetInventory();
            // One stack of three counts as three units: two are paid into the display and one
            // stays in the stack.
            ItemDrop.ItemData stack = inv.AddItem("SwordBronze", 3, 1);
            World.Aim("SwordBronze", Vector3.zero);
            Assert.Equal(2, World.Place().m_nview.GetZDO().GetInt("BraviNia_storedCount"));
            Assert.Equal(1, stack.m_stack);

            // With the player's no-cost flag, and then with the global nobuildcost key, the
            // display stores nothing and the stack is left untouched.
            Player.m_localPlayer.m_noPlacementCost = true;
            World.Aim("AxeBronze", Vector3.zero);
            Assert.Equal(0, World.Place().m_nview.GetZDO().GetInt("BraviNia_storedCount"));
            Player.m_localPlayer.m_noPlacementCost = false;
            ZoneSystem.instance.SetGlobalKey("nobuildcost");
            World.Aim("Bow", Vector3.zero);
            Assert.Equal(0, World.Place().m_nview.GetZDO().GetInt("BraviNia_storedCount"));
            Assert.Equal(1, stack.m_stack);
        }
    }
}
