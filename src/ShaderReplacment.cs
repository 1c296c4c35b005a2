/*
 * Repoints materials of loaded prefabs from shaders named with "Brivovel" to shaders of matching
 * names found at runtime. Replace records a prefab and queues every material of its renderers in a
 * static list. runMaterialFix, called later, gathers shaders from all loaded asset bundles into a
 * cache and adds them to the lookup list. For each queued material whose shader name contains
 * "Brivovel", it then swaps in the shader matched by the rewritten name. All state is static and
 * shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BraviNia
{
    public class ShaderReplacment
    {
        public static Shader findShader(string name)
        {
            // Searches every loaded shader object, not the cached list; an empty result or no
            // exact match gives null.
            Shader[] array = Resources.FindObjectsOfTypeAll<Shader>();
            if (array.Length == 0)
            {
                Debug.LogWarning("SHADER LIST IS EMPTY!");
                return null;
            }

            return Array.Find(array, x => x.name == name);
        }

        public static Shader GetShaderByName(string name)
        {
            // The argument is trimmed, but list entries are compared as they are, by exact name;
            // shaders stays empty until runMaterialFix fills it.
            return shaders.Find(x => x.name == name.Trim());
        }

        public static void debugShaderList(List<Shader> shadersRes)
        {
            foreach (Shader shader in shadersRes)
            {
                Debug.LogWarning("SHADER NAME IS: " + shader.name);
            }

            // Turns off the static debug flag after one dump.
            debug = false;
        }

        public static void Replace(GameObject gameObject)
        {
            prefabsToReplaceShader.Add(gameObject);
            ShaderReplacment.GetMaterialsInPrefab(gameObject);
        }

        public static void GetMaterialsInPrefab(GameObject gameObject)
        {
            // Includes inactive children. sharedMaterials are the material assets themselves, so
            // later shader changes reach every renderer that uses them.
            Renderer[] childRenderers = gameObject.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in childRenderers)
            {
                Material[] materials = renderer.sharedMaterials;               
                if (materials == null || materials.Length == 0)
                {
                    continue;
                }

                foreach (Material mat in materials)
                {
                    if (mat != null)
                    {
                        // Duplicates are not filtered, so a material shared by several renderers
                        // is queued once per occurrence.
                        materialsInPrefabs.Add(mat);
                    }
                }
            }
        }

        /// <summary>
        /// A HashSet, so a shader found in several bundles is cached only once.
        /// </summary>
        private static readonly HashSet<Shader> CachedShaders = new HashSet<Shader>();
        public static List<GameObject> prefabsToReplaceShader = new List<GameObject>();

        public static List<Material> materialsInPrefabs = new List<Material>();

        public static List<Shader> shaders = new List<Shader>();

        public string[] shaderlist = new string[]
        {
            "Custom/AlphaParticle",
            "Custom/Blob",
            "Custom/Bonemass",
            "Custom/Clouds",
            "Custom/Creature",
            "Custom/Decal",
            "Custom/Distortion",
            "Custom/Flow",
            "Custom/FlowOpaque",
            "Custom/Grass",
            "Custom/GuiScroll",
            "Custom/Heightmap",
            "Custom/icon",
            "Custom/InteriorSide",
            "Custom/LitGui",
            "Custom/LitParticles",
            "Custom/mapshader",
            "Custom/ParticleDecal",
            "Custom/Piece",
            "Custom/Player",
            "Custom/Rug",
            "Custom/ShadowBlob",
            "Custom/SkyboxProcedural",
            "Custom/SkyObject",
            "Custom/StaticRock",
            "Custom/Tar",
            "Custom/Trilinearmap",
            "Custom/UI/BGBlur",
            "Custom/Vegetation",
            "Custom/Water",
            "Custom/WaterBottom",
            "Custom/WaterMask",
            "Custom/Yggdrasil",
            "Custom/Yggdrasil/root",
            "Hidden/BlitCopyHDRTonemap",
            "Hidden/Dof/DepthOfFieldHdr",
            "Hidden/Dof/DX11Dof",
            "Hidden/Internal-Loading",
            "Hidden/Internal-UIRDefaultWorld",
            "Hidden/SimpleClear",
            "Hidden/SunShaftsComposite",
            "Lux Lit Particles/ Bumped",
            "Lux Lit Particles/ Tess Bumped",
            "Particles/Standard Surface2",
            "Particles/Standard Unlit2",
            "Standard TwoSided",
            "ToonDeferredShading2017",
            "Unlit/DepthWrite",
            "Unlit/Lighting"
        };

        /// <summary>
        /// Starts true; only debugShaderList sets it false.
        /// </summary>
        public static bool debug = true;

        public static void getMeShaders()
        {
            AssetBundle[] bundles = Resources.FindObjectsOfTypeAll<AssetBundle>();
            foreach (AssetBundle bundle in bundles)
            {
                IEnumerable<Shader> enumerable;
                try
                {
                    // Ordinary bundles hand back all their shaders at once. Streamed-scene bundles
                    // instead load each asset name as a Shader and keep the non-null results. A
                    // bundle that throws here is skipped.
                    enumerable = ((!bundle.isStreamedSceneAssetBundle || !bundle) ? bundle.LoadAllAssets<Shader>() : (from shader in bundle.GetAllAssetNames().Select(bundle.LoadAsset<Shader>)
                                                                                                                      where shader != null
                                                                                                                      select shader));
                }
                catch (Exception)
                {
                    continue;
                }
                if (enumerable == null)
                {
                    continue;
                }
                foreach (Shader shader in enumerable)
                {
                    CachedShaders.Add(shader);
                }
            }
        }

        public static void runMaterialFix()
        {
            getMeShaders();
            // Appends the whole cache to the lookup list that GetShaderByName searches.
            shaders.AddRange(CachedShaders);
            foreach (Material mat in materialsInPrefabs)
            {
                Shader shader = mat.shader;
                if (shader == null)
                {
                    continue;
                }
                string shaderName = shader.name;
                // Standard and ScrollingTex shaders are kept; only names containing "Brivovel" are
                // remapped.
                if(shaderName== "Standard")
                {
                    continue;
                }

                if (shaderName.Contains("ScrollingTex"))
                {
                    continue;
                }

                if (shaderName.Contains("Brivovel"))
                {

                    setProperValue(mat, shaderName);
                }

            }
        }

        private static void setProperValue(Material material, string shaderName)
        {
            // "Brivovel/X" becomes "Custom/X" before the special-case renames.
            string name = shaderName.Replace("Brivovel", "Custom");
            name = checkNaming(name);
            // A name with no match only logs a warning and leaves the material's shader unchanged.
            Shader shaderByName = GetShaderByName(name);
            if (shaderByName == null)
            {
                Debug.LogWarning("Shader not found " + name);
                return;
            }
            material.shader = shaderByName;
        }

        /// <summary>
        /// Renames follow the names in the shader list: bumped particle shaders move under "Lux Lit
        /// Particles", and standard particle shaders move under "Particles" with a "2" suffix.
        /// Example: "Custom/Standard Surface" becomes "Particles/Standard Surface2".
        /// </summary>
        private static string checkNaming(string name)
        {
            string result = name;
            if (name.Contains("Bumped"))
            {
                // Example: "Custom/ Bumped" becomes "Lux Lit Particles/ Bumped".
                result = name.Replace("Custom", "Lux Lit Particles");
            }
            if (name.Contains("Tess Bumped"))
            {
                result = name.Replace("Custom", "Lux Lit Particles");
            }
            // Each check starts again from name, not from result, so a later matching branch
            // overwrites an earlier one.
            if (name.Contains("Standard Surface"))
            {
                result = name.Replace("Custom", "Particles");
                result = result.Replace("Standard Surface", "Standard Surface2");
                // Guards against doubling: an input already named "Standard Surface2" first
                // becomes "Standard Surface22", and this line turns it back into "Standard
                // Surface2".
                result = result.Replace("Standard Surface22", "Standard Surface2");
            }
            if (name.Contains("Standard Unlit"))
            {
                result = name.Replace("Custom", "Particles");
                result = result.Replace("Standard Unlit", "Standard Unlit2");
                // Same guard for the Unlit variant: "Custom/Standard Unlit2" ends as
                // "Particles/Standard Unlit2".
                result = result.Replace("Standard Unlit22", "Standard Unlit2");
            }
            return result;
        }
    }
}
