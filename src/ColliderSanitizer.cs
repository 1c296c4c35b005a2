/*
 * Prepares a visual object for use as a build piece by stripping mesh colliders and, when no
 * collider of any kind remains, adding one box or capsule sized from a renderer's bounds.
 * SanitizeForBuildPiece runs the removal first and the fallback second, so the fallback sees the
 * state the removal left.
 */
using UnityEngine;

namespace BraviNia
{
    public static class ColliderSanitizer
    {
        /// <summary>
        /// With removeAllMeshColliders false, only mesh colliders with no mesh or an unreadable
        /// mesh are removed; readable ones stay, and then no fallback is added.
        /// </summary>
        public static void SanitizeForBuildPiece(GameObject visualRoot, bool removeAllMeshColliders, bool debugLog = false, string debugPrefix = null)
        {
            if (visualRoot == null) return;

            RemoveMeshColliders(visualRoot, removeAllMeshColliders, debugLog, debugPrefix);

            // If we have no collider after removing mesh colliders, add a primitive so the Pickable / build-piece interaction is valid.
            if (visualRoot.GetComponentInChildren<Collider>(true) != null)
                return;

            // Only the first renderer found, inactive children included, sizes the fallback; other
            // renderers' bounds are not merged in.
            Renderer r = visualRoot.GetComponentInChildren<Renderer>(true);
            if (r == null) return;

            AddPrimitiveColliderFromBounds(visualRoot, r.bounds, debugLog, debugPrefix);
        }

        private static void RemoveMeshColliders(GameObject root, bool removeAll, bool debugLog, string debugPrefix)
        {
            MeshCollider[] mcs = root.GetComponentsInChildren<MeshCollider>(true);
            for (int i = 0; i < mcs.Length; i++)
            {
                MeshCollider mc = mcs[i];
                if (mc == null) continue;

                Mesh m = mc.sharedMesh;
                bool shouldRemove = removeAll || m == null || !m.isReadable;

                if (!shouldRemove)
                    continue;

                // Destroyed at once, so the collider check below no longer finds it.
                Object.DestroyImmediate(mc);

                if (debugLog)
                {
                    string meshName = (m != null) ? m.name : "null";
                    UnityEngine.Debug.Log(debugPrefix + " Removed MeshCollider on " + root.name + " (mesh=" + meshName + ", removeAll=" + removeAll + ")");
                }
            }
        }

        private static void AddPrimitiveColliderFromBounds(GameObject root, Bounds worldBounds, bool debugLog, string debugPrefix)
        {
            // World bounds are turned into root-local space: the centre goes through the full
            // inverse transform, and the size is divided per axis by the lossy scale.
            Vector3 localCenter = root.transform.InverseTransformPoint(worldBounds.center);
            Vector3 scale = root.transform.lossyScale;

            Vector3 localSize = new Vector3(
                SafeDiv(worldBounds.size.x, scale.x),
                SafeDiv(worldBounds.size.y, scale.y),
                SafeDiv(worldBounds.size.z, scale.z));

            // If it's tall and thin, capsule is a decent default for Hoe/Club/Halberd/Spear-like models.
            float horiz = Mathf.Max(localSize.x, localSize.z);
            // Example: local size (0.2, 1.5, 0.1) gives horiz 0.2, and 1.5 exceeds 0.32, so a
            // capsule of radius 0.1 and height 1.5 is built; a 1 x 1 x 1 object gets a box.
            bool preferCapsule = localSize.y > (horiz * 1.6f);

            if (preferCapsule)
            {
                CapsuleCollider cap = root.AddComponent<CapsuleCollider>();
                cap.center = localCenter;
                float radius = horiz * 0.5f;
                cap.radius = Mathf.Max(0.01f, radius);
                // The height is never below the diameter, so the capsule is at least a sphere.
                cap.height = Mathf.Max(cap.radius * 2f, localSize.y);
                cap.direction = 1; // Y
                if (debugLog)
                    UnityEngine.Debug.Log(debugPrefix + " Added CapsuleCollider fallback on " + root.name);
            }
            else
            {
                BoxCollider box = root.AddComponent<BoxCollider>();
                box.center = localCenter;
                box.size = localSize;
                if (debugLog)
                    UnityEngine.Debug.Log(debugPrefix + " Added BoxCollider fallback on " + root.name);
            }
        }

        private static float SafeDiv(float a, float b)
        {
            // A near-zero scale axis leaves that size undivided instead of dividing by almost
            // nothing.
            if (Mathf.Abs(b) < 0.0001f) return a;
            return a / b;
        }
    }
}
