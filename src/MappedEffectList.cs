/*
 * Describes effects as plain serializable EffectInfo records grouped into named lists, and
 * converts a list into the game's EffectList when it is used. Each enabled record becomes one
 * EffectData whose prefab is looked up by name in the live network scene, so conversion works only
 * once that scene exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraviNia
{
    [Serializable]
    public class MappedEffectList
    {
        /// <summary>
        /// Each of these lists is a separate slot that is converted on its own; the conversion
        /// method takes its list as an argument and reads none of them directly.
        /// </summary>
        public List<EffectInfo> pieceEffect;

        public List<EffectInfo> destroyedEffects;

        public List<EffectInfo> hitEffects;

        public List<EffectInfo> switchEffect;

        public List<EffectInfo> blockEffect;

        public List<EffectInfo> equipEffect;

        public List<EffectInfo> hitEffect;

        public List<EffectInfo> hitTerrainEffect;

        public List<EffectInfo> holdStartEffect;

        public List<EffectInfo> startEffect;

        public List<EffectInfo> trailStartEffect;

        public List<EffectInfo> triggerEffect;

        public List<EffectInfo> unequipEffect;

        /// <summary>
        /// The result holds the EffectData of each enabled entry of the list, in list order.
        /// </summary>
        public EffectList createEffectListFromInfo(List<EffectInfo> list)
        {
            var effectList = new EffectList();
           
            var selectedEffects = new List<EffectList.EffectData>();
            // Example: three records with the middle one disabled give a two-element array, and a
            // null list throws in the foreach.
            foreach (EffectInfo info in list) if (info.enabled) selectedEffects.Add(createEffectData(info));
            effectList.m_effectPrefabs = selectedEffects.ToArray();
            return effectList;
        }

        private EffectList.EffectData createEffectData(EffectInfo info)
        {
            var data = new EffectList.EffectData();
            data.m_inheritParentRotation = info.inheritRotation;
            data.m_multiplyParentVisualScale = info.multiplyScale;
            data.m_childTransform = info.childName;
            data.m_inheritParentScale = info.inheritScale;
            data.m_variant = info.variant;
            data.m_scale = info.scale;
            data.m_attach = info.attach;
            data.m_follow = info.follow;
            // The prefab is matched by exact name. With no match m_prefab stays null, and a
            // missing ZNetScene.instance throws.
            data.m_prefab = ZNetScene.instance.m_prefabs.Find(x => x.name == info.name);

            return data;
        }
    }

    [Serializable]
    public struct EffectInfo
    {
        public string name;

        public bool enabled;

        /// <summary>
        /// Copied straight into EffectData.m_variant; the constructor default is -1.
        /// </summary>
        public int variant;

        public bool attach;

        public bool follow;

        public bool inheritRotation;

        public bool inheritScale;

        public bool multiplyScale;

        public bool radnomRotation;

        public bool scale;

        public string childName;

        /// <summary>
        /// Only name is required. The defaults give an enabled record with variant -1, every other
        /// flag off and no child name.
        /// </summary>
        public EffectInfo(string name, bool enabled = true, int variant = -1, bool attach = false, bool follow = false, bool inheritRotation = false, bool inheritScale = false, bool multiplyScale = false, bool radnomRotation = false, bool scale = false, string childName = null)
        {
            this.name = name;
            this.enabled = enabled;
            this.variant = variant;
            this.attach = attach;
            this.follow = follow;
            this.inheritRotation = inheritRotation;
            this.inheritScale = inheritScale;
            this.multiplyScale = multiplyScale;
            this.radnomRotation = radnomRotation;
            this.scale = scale;
            this.childName = childName;
        }
    }
}
