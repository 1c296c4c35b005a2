/*
 * Loads the mod's prefabs from an asset bundle embedded in the assembly and later registers them
 * with the network scene. loadAssets fills the two prefab lists and passes each prefab to
 * ShaderReplacment, so its materials are queued for shader remapping. AddPrefabsToZnetScene must
 * run afterwards, since it only appends what those lists already hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BraviNia
{
   
	public sealed class ModResourceLoader
    {
        public AssetBundle assetBundle;
       
        /// <summary>
        /// Filled by loadAssets; nothing in this class removes entries.
        /// </summary>
        public readonly List<GameObject> itemPrefabs = new List<GameObject>();
        public readonly List<GameObject> otherPrefabs = new List<GameObject>();
        public void loadAssets()
        {
            // Takes the first embedded resource whose name ends with "bravinia", ignoring case.
            assetBundle = GetAssetBundleFromResources("bravinia");

            if (assetBundle == null)
            {
                Debug.LogWarning(Launch.projectName + " AssetBundle not found (embedded resource endswith 'bravinia').");
                return;
            }

            string mainPath = "Assets/Custom/BraviNia/";
            // Prefab paths are built as mainPath plus name plus ".prefab", so items sit directly
            // under this folder and others under its Other subfolder.
            loadItems(mainPath);
            loadOther(mainPath);
        }

        public void AddPrefabsToZnetScene(ZNetScene zNetScene)
        {
            if (zNetScene == null) return;

            // Items go in before other prefabs, and each list keeps its order.
            validateAddedPrefabs(itemPrefabs, zNetScene);
            validateAddedPrefabs(otherPrefabs, zNetScene);

            // cleanup in case duplicates got nulled or something odd
            zNetScene.m_prefabs.RemoveAll(x => x == null);
        }

        private void loadItems(string basePath)
        {
            string itempath = basePath;
            string[] itemNameList = new string[] {Launch.WeaponCratePrefabName};

            addNewPrefabToCollection(itemNameList, itempath, itemPrefabs, "item", false);
        }

        private void loadOther(string basePath)
        {
            string otherPath = basePath + "Other/";
            // The list is empty, so addNewPrefabToCollection returns at once and otherPrefabs
            // stays empty.
            string[] otherNameList = new string[] { };

            addNewPrefabToCollection(otherNameList, otherPath, otherPrefabs, "other", false);
        }

        private void validateAddedPrefabs(List<GameObject> list, ZNetScene zNetScene)
        {
            if (list == null || zNetScene == null) return;

            for (int i = 0; i < list.Count; i++)
            {
                GameObject prefab = list[i];
                if (prefab == null) continue;

                // A prefab whose name hash is already a key of m_namedPrefabs is skipped with a
                // warning; all others are appended to m_prefabs only.
                int hash = StringExtensionMethods.GetStableHashCode(prefab.name);
                if (zNetScene.m_namedPrefabs.ContainsKey(hash))
                {
                    Debug.LogWarning("DUPLICATE: " + prefab.name);
                    continue;
                }

                zNetScene.m_prefabs.Add(prefab);
            }
        }

        /// <summary>
        /// Empty names, assets not in the bundle and, when requireZNetView is set, prefabs without
        /// a ZNetView are skipped with a warning. Both callers shown pass false, so the ZNetView
        /// check never applies here.
        /// </summary>
        private void addNewPrefabToCollection(string[] nameList, string mainPath, List<GameObject> prefabList, string typeName, bool requireZNetView)
        {
            if (assetBundle == null) return;
            if (nameList == null || nameList.Length == 0) return;

            for (int i = 0; i < nameList.Length; i++)
            {
                string name = nameList[i];
                if (string.IsNullOrEmpty(name)) continue;

                GameObject prefab = assetBundle.LoadAsset<GameObject>(mainPath + name + ".prefab");
                if (prefab == null)
                {
                    Debug.LogWarning("Could not find " + typeName + " with name: " + name + " at " + mainPath);
                    continue;
                }

                if (requireZNetView && prefab.GetComponent<ZNetView>() == null)
                {
                    Debug.LogWarning("Prefab has no ZNetView (skipped): " + name);
                    continue;
                }

                // This runs before the prefab joins the list, so every listed prefab has its
                // materials queued for the later shader fix.
                ShaderReplacment.Replace(prefab);
                prefabList.Add(prefab);

                if (Launch.DebugLog)
                    Debug.Log(Launch.projectName + " Loaded " + typeName + ": " + name);
            }
        }

        /// <summary>
        /// Returns null when no resource name ends with the suffix or its stream cannot be opened;
        /// the first match in manifest order wins.
        /// </summary>
        private static AssetBundle GetAssetBundleFromResources(string filenameSuffix)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string resourceName = null;

            string[] names = asm.GetManifestResourceNames();
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i];
                if (n.EndsWith(filenameSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    resourceName = n;
                    break;
                }
            }

            if (resourceName == null)
            {
                // With debug logging on, every embedded resource name is logged to show why none
                // matched.
                if (Launch.DebugLog)
                    Debug.LogWarning(Launch.projectName + " Embedded resources: " + string.Join(", ", names));
                return null;
            }

            // The stream stays open: the bundle reads its assets from it for as long as it is loaded.
            Stream s = asm.GetManifestResourceStream(resourceName);
            if (s == null) return null;
            return AssetBundle.LoadFromStream(s);
        }
    }
}
