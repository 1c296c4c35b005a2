/*
 * Harmony patches on Player's placement methods let the local player tilt, nudge and pose a marked
 * placement ghost. While Ctrl or Alt is held, the UpdatePlacement prefix turns accumulated mouse
 * wheel input into 15 degree tilt steps and passes the vanilla rotation and scroll amount to the
 * postfix. The postfix writes those values back, so the wheel doesn't also turn the piece. For
 * marked ghosts, the UpdatePlacementGhost postfix reads the pose and offset keys once per frame.
 * It then applies the tilt, rests the tilted bounds on the placement marker and adds the offset.
 * Tilt, offset and a cached renderer list live in a per-player State that resets whenever the
 * ghost's instance id changes.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BraviNia
{
    /// <summary>
    /// Placement controls for marked ghosts:
    ///   Ctrl + mouse wheel tilts the preview about its x axis, in 15 degree steps
    ///   Alt  + mouse wheel tilts the preview about its z axis, in 15 degree steps
    /// While Ctrl or Alt is held the vanilla placement rotation is saved before UpdatePlacement and restored after it.
    /// The tilt and offset are kept per player and reset when the ghost changes.
    /// </summary>
    [HarmonyPatch]
    public static class WeaponCrateRotatePatch
    {
        /// <summary>
        /// Degrees per wheel step; 24 steps make a full turn, and Mathf.Repeat keeps angles in [0,
        /// 360).
        /// </summary>
        private const float TiltStep = 15f;
        /// <summary>
        /// Holding one offset key for one second moves 0.5 m, so reaching the 2 m clamp on
        /// MaxOffset along a single axis takes 4 seconds.
        /// </summary>
        private const float MetresPerSecond = 0.5f;
        /// <summary>
        /// Limit on the length of the whole offset vector, not on each axis.
        /// </summary>
        private const float MaxOffset = 2f;

        // the armor rig pose shown by the preview
        public static int CurrentPose;

        /// <summary>
        /// GhostId -1 means no ghost has been seen yet. LastFrame guards the once-per-frame key
        /// handling, TiltScroll collects wheel input between steps, and Renderers is a cache
        /// stamped with RenderersTime.
        /// </summary>
        private sealed class State
        {
            public int GhostId = -1;
            public float XAngle;
            public float ZAngle;

            public Vector3 Offset = Vector3.zero;
            public int LastFrame = -1;

            public float TiltScroll;
            public Renderer[] Renderers;
            public float RenderersTime = -1f;
        }

        /// <summary>
        /// Carries the vanilla rotation and scroll amount from the prefix to the postfix; null
        /// means the prefix did not take over the wheel.
        /// </summary>
        private sealed class WheelState
        {
            public int Rotation;
            public float Scroll;
        }

        /// <summary>Marks placement ghosts that take the tilt and offset controls.</summary>
        public sealed class WeaponCratePieceMarker : MonoBehaviour { }

        /// <summary>
        /// Keyed by Player reference without keeping the player alive; GetOrCreateValue makes a
        /// fresh State on first lookup.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, State> s_state = new ConditionalWeakTable<Player, State>();
        /// <summary>
        /// Scratch list reused by LocalBounds; its contents are copied into a State each time, so
        /// it holds nothing between calls.
        /// </summary>
        private static readonly List<Renderer> s_renderers = new List<Renderer>();

        private static State Get(Player p)
        {
            return s_state.GetOrCreateValue(p);
        }

        private static bool AltDown()
        {
            return ZInput.GetKey(KeyCode.RightAlt, true) || ZInput.GetKey(KeyCode.LeftAlt, true);
        }

        private static bool CtrlDown()
        {
            return ZInput.GetKey(KeyCode.RightControl, true) || ZInput.GetKey(KeyCode.LeftControl, true);
        }

        public static bool KeyDown(ConfigEntry<KeyCode> key)
        {
            // A null entry or KeyCode.None counts as not pressed, so an unbound key adds nothing
            // to a direction.
            return key != null && key.Value != KeyCode.None && ZInput.GetKey(key.Value, true);
        }

        private static float Axis(ConfigEntry<KeyCode> plus, ConfigEntry<KeyCode> minus)
        {
            // Gives +1 or -1, or 0 when both keys or neither are held.
            return (KeyDown(plus) ? 1f : 0f) - (KeyDown(minus) ? 1f : 0f);
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // Removes the vertical part so camera-relative moves stay horizontal; when the camera
            // looks straight up or down the flattened vector is near zero and gives no movement.
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.zero;
        }

        // saves the vanilla rotation while Ctrl or Alt is held and turns the wheel into a tilt
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        [HarmonyPrefix]
        private static void UpdatePlacement_TiltPrefix(Player __instance, bool takeInput, out WheelState __state)
        {
            __state = null;
            // Only the local player's own input in place mode counts, and never while the piece
            // selection panel is open.
            if (!takeInput || __instance == null || __instance != Player.m_localPlayer || !__instance.InPlaceMode())
                return;
            if (Hud.IsPieceSelectionVisible()) return;

            var ghost = __instance.m_placementGhost;
            if (ghost == null || !ghost.activeInHierarchy || ghost.GetComponent<WeaponCratePieceMarker>() == null)
                return;

            bool ctrl = CtrlDown();
            bool alt = AltDown();
            if (!ctrl && !alt) return;

            // Setting __state is what makes the postfix restore; every earlier return leaves it
            // null, so vanilla rotation proceeds normally.
            __state = new WheelState { Rotation = __instance.m_placeRotation, Scroll = __instance.m_scrollCurrAmount };

            var st = Get(__instance);
            // Example: if the threshold were 0.1 and the wheel gave 0.06 per frame, the second
            // frame would reach 0.12, fire one step and reset to 0.
            st.TiltScroll += ZInput.GetMouseScrollWheel();
            float thr = __instance.m_scrollAmountThreshold;
            int dir = 0;
            if (st.TiltScroll > thr) { st.TiltScroll = 0f; dir = 1; }
            else if (st.TiltScroll < -thr) { st.TiltScroll = 0f; dir = -1; }
            if (dir == 0) return;

            // Ctrl tilts about the x axis, Alt about the z axis
            if (ctrl) st.XAngle = Mathf.Repeat(st.XAngle + dir * TiltStep, 360f);
            // With both keys held, both axes tilt by the same step.
            if (alt) st.ZAngle = Mathf.Repeat(st.ZAngle + dir * TiltStep, 360f);
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        [HarmonyPostfix]
        private static void UpdatePlacement_TiltPostfix(Player __instance, WheelState __state)
        {
            if (__state == null || __instance == null) return;
            // Undoes whatever vanilla UpdatePlacement did to rotation and scroll amount this
            // frame.
            __instance.m_placeRotation = __state.Rotation;
            __instance.m_scrollCurrAmount = __state.Scroll;
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void UpdatePlacementGhost_Postfix(Player __instance, bool flashGuardStone)
        {
            if (__instance == null || __instance != Player.m_localPlayer || !__instance.InPlaceMode()) return;

            var ghost = __instance.m_placementGhost;
            if (ghost == null || !ghost.activeSelf) return;
            // only marked ghosts take the tilt and offset
            if (ghost.GetComponent<WeaponCratePieceMarker>() == null) return;

            var st = Get(__instance);
            int id = ghost.GetInstanceID();
            // A new ghost instance resets tilt, offset and the renderer cache, but the static
            // CurrentPose carries over.
            if (st.GhostId != id)
            {
                st.GhostId = id;
                st.XAngle = 0f;
                st.ZAngle = 0f;
                st.Offset = Vector3.zero;
                st.Renderers = null;
            }

            // The frame check keeps the GetKeyDown handling and the offset movement from applying
            // twice if this postfix runs more than once in a frame.
            if (st.LastFrame != Time.frameCount)
            {
                st.LastFrame = Time.frameCount;

                // once per frame: the pose keys, then the offset keys
                int pose = CurrentPose;
                if (WeaponCrateConfig.NextPoseKey != null && WeaponCrateConfig.NextPoseKey.Value != KeyCode.None
                    && ZInput.GetKeyDown(WeaponCrateConfig.NextPoseKey.Value, true))
                    pose = (pose + 1) % ArmorRig.Poses.Length;
                if (WeaponCrateConfig.PrevPoseKey != null && WeaponCrateConfig.PrevPoseKey.Value != KeyCode.None
                    && ZInput.GetKeyDown(WeaponCrateConfig.PrevPoseKey.Value, true))
                    pose = (pose + ArmorRig.Poses.Length - 1) % ArmorRig.Poses.Length;
                if (pose != CurrentPose)
                {
                    CurrentPose = pose;
                    var item = ghost.GetComponent<ItemDrop>();
                    // Only worn item types show the pose name and are rebuilt; the renderer cache
                    // is dropped so it is gathered again.
                    if (item != null && ArmorRig.IsWornType(item.m_itemData.m_shared.m_itemType))
                    {
                        __instance.Message(MessageHud.MessageType.Center, ArmorRig.PoseName(pose));
                        ArmorRig.Rebuild(item);
                        st.Renderers = null;
                    }
                }

                // Movement follows the camera's horizontal right and forward, falling back to the
                // player's transform.
                var cam = GameCamera.instance != null ? GameCamera.instance.transform : __instance.transform;
                Vector3 move = Flat(cam.right) * Axis(WeaponCrateConfig.RightKey, WeaponCrateConfig.LeftKey)
                    + Vector3.up * Axis(WeaponCrateConfig.RaiseKey, WeaponCrateConfig.LowerKey)
                    + Flat(cam.forward) * Axis(WeaponCrateConfig.AwayKey, WeaponCrateConfig.CloserKey);
                // Scaled by frame time: at 50 fps one key moves 0.5 × 0.02 = 0.01 m per frame.
                if (move != Vector3.zero)
                    st.Offset = Vector3.ClampMagnitude(
                        st.Offset + move * (MetresPerSecond * Time.deltaTime), MaxOffset);
            }

            // The tilt is applied on top of the rotation vanilla set in this call, about the
            // ghost's own axes, so it is reapplied on every call.
            var rot = ghost.transform.rotation * Quaternion.Euler(st.XAngle, 0f, st.ZAngle);
            ghost.transform.rotation = rot;

            // without a placement marker only the offset applies
            var marker = __instance.m_placementMarkerInstance;
            // Without an active marker, the offset is added to the position vanilla chose.
            if (marker == null || !marker.activeSelf)
            {
                ghost.transform.position += st.Offset;
                return;
            }

            Vector3 p = marker.transform.position;
            Vector3 n = marker.transform.forward;
            Vector3 target = p;
            if (LocalBounds(ghost.transform, st, out var local))
            {
                // keep the rotated bounds centred on the marker
                target = p - rot * local.center;
                bool free = ZInput.GetButton("AltPlace"); // alt-place keeps the bounds centred on the marker
                if (!free)
                {
                    // half-extent of the rotated bounds along the surface normal
                    Vector3 e = local.extents;
                    // Half-extent of an oriented box along n: the sum of |n·axis| × extent. When n
                    // lines up with the ghost's up axis, h is just extents.y, which lifts the
                    // centre so the bounds rest on the marker.
                    float h = Mathf.Abs(Vector3.Dot(n, rot * Vector3.right)) * e.x
                            + Mathf.Abs(Vector3.Dot(n, rot * Vector3.up)) * e.y
                            + Mathf.Abs(Vector3.Dot(n, rot * Vector3.forward)) * e.z;
                    target += n * h;
                }
            }
            // The offset is added last, moving the ghost from its rested position.
            ghost.transform.position = target + st.Offset;
        }

        // Local-space bounds of the ghost: the armor rig's recorded bounds or its dressed measurement,
        // otherwise the union of its enabled renderers.
        private static bool LocalBounds(Transform ghost, State state, out Bounds local)
        {
            // Empty bounds are returned when nothing can be measured.
            local = new Bounds();

            // For an armor rig, recorded bounds take priority, then a dressed measurement; the
            // renderer cache isn't used on this path.
            var rig = ghost.Find(ArmorRig.RigName);
            if (rig != null)
            {
                var rb = rig.GetComponent<ArmorRigBounds>();
                if (rb != null)
                {
                    local = rb.Local;
                    return true;
                }
                var vis = rig.GetComponentInChildren<VisEquipment>(true);
                return ArmorRig.MeasureDressed(ghost, rig.gameObject, vis != null ? vis.m_bodyModel : null, false, false, out local, null);
            }

            // the renderer list is refreshed at most every half second
            if (state.Renderers == null || Time.time - state.RenderersTime > 0.5f)
            {
                s_renderers.Clear();
                ghost.GetComponentsInChildren<Renderer>(s_renderers);
                // Particle renderers and disabled renderers are left out of the bounds.
                s_renderers.RemoveAll(r => r is ParticleSystemRenderer || !r.enabled);
                state.Renderers = s_renderers.ToArray();
                state.RenderersTime = Time.time;
            }

            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            foreach (var r in state.Renderers)
            {
                // Each renderer is rechecked because the cached list can be up to half a second
                // stale.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                Bounds b = r.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // the eight corners of the world bounds
                    Vector3 w = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                    // Transforming the corners of each world-aligned box into ghost space gives a
                    // box on the ghost's axes that encloses them, which can be looser than the
                    // meshes.
                    Vector3 l = ghost.InverseTransformPoint(w);
                    if (!any) { min = max = l; any = true; }
                    else
                    {
                        min = Vector3.Min(min, l);
                        max = Vector3.Max(max, l);
                    }
                }
            }
            // Bounds takes centre and size, so size is max - min, not the extents.
            if (any) local = new Bounds((min + max) * 0.5f, max - min);
            return any;
        }
    }
}
