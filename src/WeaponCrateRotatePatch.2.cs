using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BraviNia
{
    /// <summary>
    /// Lets the player spin the crate ghost 30° per press while placing.
    /// ALT rotates Z, CTRL rotates X. Each press advances by one step; 12 steps wrap a full revolution.
    /// State resets automatically when the placement ghost changes.
    /// </summary>
    [HarmonyPatch]
    public static class WeaponCrateRotatePatch
    {
        /// <summary>
        /// This empty component only tags prefabs made by WeaponCrateBuilder. The postfix checks
        /// for it to decide whether to rotate a ghost.
        /// </summary>
        public sealed class WeaponCratePieceMarker : MonoBehaviour
        {
        }

        private const float StepDegrees = 30f;
        // 12 steps per full revolution.
        private static readonly int StepCount = Mathf.RoundToInt(360f / StepDegrees);

        /// <summary>
        /// A weak table lets a player's state be collected together with the Player object, so
        /// nothing has to be removed by hand.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, State> s_state = new ConditionalWeakTable<Player, State>();

        private sealed class State
        {
            public int GhostId = -1;
            public int XStep = 0;
            public int ZStep = 0;
            /// <summary>
            /// The was-down flags give edge detection, so holding a key counts as one press, not
            /// one step per frame.
            /// </summary>
            public bool AltWasDown = false;
            public bool CtrlWasDown = false;
        }

        private static State Get(Player p) => s_state.GetOrCreateValue(p);

        private static bool AltDown() => ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true);
        private static bool CtrlDown() => ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true);

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        [HarmonyPostfix]
        private static void UpdatePlacementGhost_Postfix(Player __instance, bool flashGuardStone)
        {
            if (__instance == null) return;
            if (!__instance.InPlaceMode()) return;

            GameObject ghost = __instance.m_placementGhost;
            if (ghost == null) return;

            // Only rotate on our piece so other pieces keep their normal placement rotation.
            if (ghost.GetComponent<WeaponCratePieceMarker>() == null) return;

            State st = Get(__instance);

            // A new ghost instance means a different piece or a fresh ghost, so the steps and key
            // edges reset to zero.
            int ghostId = ghost.GetInstanceID();
            if (st.GhostId != ghostId)
            {
                st.GhostId = ghostId;
                st.XStep = 0;
                st.ZStep = 0;
                st.AltWasDown = false;
                st.CtrlWasDown = false;
            }

            bool altDown = AltDown();
            if (altDown && !st.AltWasDown)
            {
                // The modulo keeps the step in 0..11. For example, step 11 plus one press wraps to
                // 0, which is 360°, the same as no tilt.
                st.ZStep = (st.ZStep + 1) % StepCount; // Z = rotate left or right
            }
            st.AltWasDown = altDown;

            bool ctrlDown = CtrlDown();
            if (ctrlDown && !st.CtrlWasDown)
            {
                st.XStep = (st.XStep + 1) % StepCount; // X = tilt forward or backward
            }
            st.CtrlWasDown = ctrlDown;

            float xDeg = st.XStep * StepDegrees;
            float zDeg = st.ZStep * StepDegrees;

            // Post-apply: vanilla already set ghost.transform.rotation, we just multiply our tilt on top.
            if (st.XStep != 0 || st.ZStep != 0)
            {
                // Multiplying on the right applies the tilt in the ghost's local axes, after the
                // game's own yaw. Zero steps skip this so the game's rotation stays as it is.
                ghost.transform.rotation = ghost.transform.rotation * Quaternion.Euler(xDeg, 0f, zDeg);
            }
        }
    }
}
