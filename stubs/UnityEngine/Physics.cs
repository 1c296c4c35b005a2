// Stand-in for Unity's colliders and layers: shapes are held, nothing is simulated.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    public static class LayerMask
    {
        /// <summary>
        /// The layer names are a fixed table here, not read from the project's layer settings as in
        /// Unity.
        /// </summary>
        private static readonly string[] Names =
            { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }
}
