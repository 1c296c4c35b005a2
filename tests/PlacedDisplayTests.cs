/*
 * Tests placed displays and the crate's effect on building. A display gets a box on the piece
 * layer sized from its visual and loses another plugin's loot beam. Pieces do not highlight while
 * the crate is the build tool, and a display ghost may rest on a piece that gives no support.
 */
using BraviNia;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Another plugin's loot beam on dropped items.</summary>
    public sealed class LootBeam : MonoBehaviour
    {
        /// <summary>
        /// The placed display must end up with neither this component nor the beam child it points
        /// to.
        /// </summary>
        public GameObject _beam;
    }

    [Collection("World")]
    public class PlacedDisplayTests
    {

        [Fact]
        public void PlacedDisplaysGetAPieceLayerBoxAndLoseTheLootBeam()
        {
            World.Restoring(() =>
            {
                // This copy has no colliders, its visual renamed "blade" and an empty "attach"
                // child, so the box must be measured from the blade.
                GameObject bare = World.Copy("SwordBronze", "ModSwordBare");
                foreach (Collider c in bare.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
                bare.transform.Find("attach").name = "blade";
                new GameObject("attach").transform.SetParent(bare.transform, false);
                var beam = new GameObject("beam");
                beam.transform.SetParent(bare.transform, false);
                bare.AddComponent<LootBeam>()._beam = beam;
                GameObject meshRoot = World.Copy("SwordBronze", "ModSwordMeshRoot");
                foreach (Collider c in meshRoot.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
                // The root mesh is unreadable and only gives bounds centred at height 0.5 with
                // size 0.2 by 1 by 0.2.
                meshRoot.AddComponent<MeshCollider>().sharedMesh =
                    new Mesh { isReadable = false, bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.2f, 1f, 0.2f)) };
                meshRoot.transform.Find("attach").gameObject.AddComponent<MeshCollider>().sharedMesh = new Mesh { isReadable = false };
                ObjectDB.instance.CopyOtherDB(World.Database(new[] { bare, meshRoot }));
                Engine.StepFrame();
                // After one frame, the empty mesh collider on "attach" has been replaced by a
                // capsule.
                Assert.IsType<CapsuleCollider>(meshRoot.transform.Find("attach").GetComponent<Collider>());
                Inventory inv = World.HoldCrate().GetInventory();
                inv.AddItem("ModSwordBare", 2, 1);
                inv.AddItem("ModSwordMeshRoot", 2, 1);

                World.Aim("ModSwordBare", Vector3.zero);
                ItemDrop placed = World.Place();
                BoxCollider box = placed.transform.Find("WeaponCrateNavBox").GetComponent<BoxCollider>();
                Assert.Equal(LayerMask.NameToLayer("piece"), box.gameObject.layer);
                // The box around the blade measures 0.1 by 1 by 0.1, centred at height 0.5.
                Assert.True(World.Near(new Vector3(0f, 0.5f, 0f), box.center) && World.Near(new Vector3(0.1f, 1f, 0.1f), box.size));
                Assert.Null(placed.GetComponent("LootBeam"));
                Assert.Null(placed.transform.Find("beam"));

                World.Aim("ModSwordMeshRoot", new Vector3(5f, 0f, 0f));
                placed = World.Place();
                // This display stays on the item layer, and its box copies the root mesh bounds
                // unchanged.
                Assert.Equal(LayerMask.NameToLayer("item"), placed.gameObject.layer);
                box = placed.transform.Find("WeaponCrateNavBox").GetComponent<BoxCollider>();
                Assert.True(World.Near(new Vector3(0f, 0.5f, 0f), box.center) && World.Near(new Vector3(0.2f, 1f, 0.2f), box.size));
            });
        }

        [Fact]
        public void PiecesAreNotHighlightedWhileTheCrateIsTheBuildTool()
        {
            GameHost.EnterWorld();
            WearNTear wall = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall")).GetComponent<WearNTear>();
            World.HoldCrate();
            wall.Highlight();
            // A frame of -1 means the highlight was skipped while the crate is held.
            Assert.Equal(-1, wall.m_highlightFrame);
            Player.m_localPlayer.EquipItem(Player.m_localPlayer.GetInventory().AddItem("Hammer", 1, 1));
            wall.Highlight();
            // With the hammer equipped, the highlight is recorded for the current frame.
            Assert.Equal(Time.frameCount, wall.m_highlightFrame);
        }

        [Fact]
        public void ADisplayGhostMayRestOnAPieceThatGivesNoSupport()
        {
            GameHost.EnterWorld();
            Player player = World.HoldCrate();
            player.GetInventory().AddItem("SwordBronze", 2, 1);
            player.GetInventory().AddItem("AxeBronze", 2, 1);
            World.Aim("SwordBronze", Vector3.zero);
            ItemDrop below = World.Place();
            World.Aim("AxeBronze", Vector3.up);
            // The ray hit is forced onto the placed sword, which gives no support, and the axe
            // ghost is still valid.
            player.m_rayHit.piece = below.GetComponent<Piece>();
            Engine.StepFrame();
            Assert.Equal(Player.PlacementStatus.Valid, player.m_placementStatus);
            Assert.False(below.GetComponent<WearNTear>().m_supports);

            player.EquipItem(player.GetInventory().AddItem("Hammer", 1, 1));
            player.m_buildPieces.SetSelected(ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>());
            Engine.StepFrame();
            Engine.StepFrame();
            // The hammer's wall on the same spot is invalid, so the exception holds only for
            // display ghosts.
            Assert.Equal(Player.PlacementStatus.Invalid, player.m_placementStatus);
        }
    }
}
