using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// Another plugin, as the game would run beside ZBraviNia: it ships a weapon in a bundle
    /// embedded in its assembly, one in a bundle file in its folder, and one in a bundle that
    /// nobody ships.
    /// </summary>
    [BepInPlugin(Guid, "OtherMod", "1.0.0")]
    public sealed class OtherModPlugin : BaseUnityPlugin
    {
        public const string Guid = "test.othermod";
        public static readonly List<GameObject> Items = new List<GameObject>();

        public static string Bundle(string bundle, string prefab, string skill) => $$$$"""
            {"name": "{{{{bundle}}}}", "assets": [{"path": "Assets/Mod/{{{{prefab}}}}.prefab", "name": "{{{{prefab}}}}",
              "components": [{"type": "ZNetView"}, {"type": "ItemDrop", "m_itemData": {"m_shared": {"m_name": "$item_{{{{prefab}}}}",
                "m_itemType": "OneHandedWeapon", "m_skillType": "{{{{skill}}}}", "m_icons": [{"type": "Sprite"}]}}}],
              "children": [{"name": "attach", "components": [{"type": "MeshRenderer"},
                {"type": "MeshFilter", "sharedMesh": {"type": "Mesh", "bounds": {"center": [0, 0.5, 0], "size": [0.1, 1, 0.1]}}}]}]}]}
            """;

        private static GameObject Load(AssetBundle bundle, string prefab) => bundle.LoadAsset<GameObject>(prefab);

        private void Awake()
        {
            string folder = Path.GetDirectoryName(Chainloader.PluginInfos[Guid].Location);
            using (Stream s = GetType().Assembly.GetManifestResourceStream("Tests.othermod_items"))
                Items.Add(Load(AssetBundle.LoadFromStream(s), "OtherSword"));
            Items.Add(Load(AssetBundle.LoadFromFile(Path.Combine(folder, "othermod_loose")), "LooseMace"));
            Items.Add(Load(AssetBundle.LoadFromStream(new MemoryStream(Encoding.UTF8.GetBytes(Bundle("orphan_bundle", "OrphanKnife", "Knives")))), "OrphanKnife"));
        }
    }
}
